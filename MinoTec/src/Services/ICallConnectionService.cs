using System.Collections.Generic;
using MinoTec.Models;
using MinoTec.util.AppSettingsEnums;

namespace MinoTec.Services
{
    /// <summary>
    /// Creates, initialises and stops the SIP stack's endpoint.
    /// </summary>
    public interface ICallConnectionService
    {
        /// <summary>
        /// Creates the endpoint and initialises it with the stored settings; the ids of the
        /// transports it creates are added to transportsMapping by transport name.
        /// </summary>
        Endpoint CreateAndInitEndpoint(TransportClassEnum transportClass, IDictionary<string, int> transportsMapping);

        /// <summary>
        /// Initialises and starts a created endpoint: config, DNS servers, UDP and TCP transports
        /// (added to transportsMapping), codec priorities.
        /// </summary>
        void InitEndpoint(Endpoint endpoint, IDictionary<string, int> transportsMapping, ApplicationSettingsModel settings,
            bool isLogOn, bool useSrv = true);

        /// <summary>
        /// Destroys the library and releases the endpoint.
        /// </summary>
        void PjsipStop(Endpoint endpoint);

        /// <summary>
        /// The endpoint config for the settings, with the system's DNS servers.
        /// </summary>
        EpConfig GetEndpointConfig(ApplicationSettingsModel settings, bool isLogOn);
    }
}
