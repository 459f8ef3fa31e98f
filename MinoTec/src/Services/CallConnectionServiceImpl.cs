/*
 * Sets up and tears down the pjsua2 SIP endpoint. CreateAndInitEndpoint reads the stored log
 * options and settings, creates the library and hands the endpoint to InitEndpoint. InitEndpoint
 * builds an EpConfig, initializes the library, optionally pushes the system DNS servers, opens one
 * UDP and one TCP transport on ephemeral ports, records their ids in the caller's mapping, starts
 * the library and switches off two Speex codecs. When the first attempt fails with the pjlib error
 * code named in its message, the library is destroyed and rebuilt with the DNS step skipped.
 * PjsipStop ends the library, and GetEndpointConfig only builds a similar configuration without
 * touching any endpoint.
 */
namespace MinoTec.Services
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;

    using Splat;

    using MinoTec.Models;
    using MinoTec.util;
    using MinoTec.util.AppSettingsEnums;
    using MinoTec.util.Windows;

    /// <summary>
    /// The call connection service impl.
    /// </summary>
    internal class CallConnectionServiceImpl : ICallConnectionService
    {
        /// <summary>
        /// The _persistence service.
        /// </summary>
        private IPersistenceService _persistenceService = Locator.Current.GetService<IPersistenceService>();

        /// <summary>
        /// Creates and init endpoint.
        /// </summary>
        /// <param name="transportClass">
        /// The transport class.
        /// </param>
        /// <param name="transportsMapping">
        /// The transports mapping.
        /// </param>
        /// <returns>
        /// The <see cref="Endpoint"/>.
        /// </returns>
        public Endpoint CreateAndInitEndpoint(TransportClassEnum transportClass, IDictionary<string, int> transportsMapping)
        {
            var endpoint = new Endpoint();

            // Both restores are async. Each runs on the thread pool and is blocked on with Result,
            // so this method stays synchronous. A failure in either one surfaces here as an
            // AggregateException, before any library call is made.
            var logOptions = Task.Run(async () => await _persistenceService.RestoreLogOptions()).Result;

            var settings = Task.Run(async () => await _persistenceService.RestoreSettings()).Result;

            try
            {
                // libCreate must come before the libInit inside InitEndpoint, and the catch below
                // handles a failure from either step.
                endpoint.libCreate();
                this.InitEndpoint(endpoint, transportsMapping, settings, logOptions);
            }
            catch (Exception e)
            {
                // Only this one error code, matched as a substring of the message, leads to a
                // second attempt. Every other failure is logged and rethrown.
                if (e.Message.Contains("PJLIB_UTIL_EDNSINNSADDR"))
                {
                    try
                    {
                        // The failed attempt initialized the library, so it is created anew.
                        endpoint.libDestroy();
                        endpoint.libCreate();
                        // The retry passes useSrv as false, so InitEndpoint skips
                        // NetworkHelper.setDns and the system DNS list is never pushed to the
                        // library.
                        this.InitEndpoint(endpoint, transportsMapping, settings, logOptions, false);

                        return endpoint;
                    }
                    catch (Exception exception)
                    {
                        // If the retry also fails, its error is logged when a library instance
                        // exists and is then rethrown. The null-conditional call skips the logging
                        // when there is no instance.
                        Endpoint.instance()
                            ?.utilLogWrite(
                                (int)LogLevelEnum.Error,
                                "AccountModel",
                                exception.Message);
                        throw;
                    }
                }

                // Failures other than the DNS code end here. They are logged under the
                // AccountModel tag and propagate to the caller.
                Endpoint.instance()
                    ?.utilLogWrite(
                        (int)LogLevelEnum.Error,
                        "AccountModel",
                        e.Message);
                throw;
            }

            return endpoint;
        }

        /// <summary>
        /// Inits the endpoint.
        /// </summary>
        /// <param name="endpoint">
        /// The endpoint.
        /// </param>
        /// <param name="transportsMapping">
        /// The transports mapping.
        /// </param>
        /// <param name="settings">
        /// The <see cref="ApplicationSettingsModel"/>.
        /// </param>
        /// <param name="isLogOn">
        /// Is log on flag.
        /// </param>
        /// <param name="useSrv">
        /// Use DNS SRV records.
        /// </param>
        public void InitEndpoint(
            Endpoint endpoint,
            IDictionary<string, int> transportsMapping,
            ApplicationSettingsModel settings,
            bool isLogOn,
            bool useSrv = true)
        {
            // The DNS list is read before libInit but is only used after it, in the setDns call.
            var dnsIps = NetworkHelper.GetSystemDnsIps();

            // A log file under the user's local application data folder is named only when isLogOn
            // is true. An empty filename leaves file logging off.
            var epConfig = new EpConfig()
            {
                uaConfig =
                {
                    stunServer = new StringVector { "stun.solnemex.com" },
                    userAgent =
                        $"Solnemex_win/{Assembly.GetExecutingAssembly().GetName().Version}",
                    natTypeInSdp = 1,
                },
                logConfig =
                {
                    filename = isLogOn
                       ? Path.Combine(
                          Environment.GetFolderPath(
                              Environment.SpecialFolder.LocalApplicationData),
                          "solnemex_log.txt")
                    : string.Empty,
                    level = 10,
                    msgLogging = 1,
                    consoleLevel = 5,
                    fileFlags = 4096 + 256 + 8,
                },
                medConfig = { noVad = true }
            };

            // libInit must run after libCreate and before any transport is created or the library
            // is started.
            endpoint.libInit(epConfig);

            // Windows default apps supports only 14 dns ips
            if (dnsIps.Count > 14)
            {
                // Example: with 20 system DNS servers, the first 14 are kept in their original
                // order.
                dnsIps = dnsIps.Take(14).ToList();
            }

            if (useSrv)
            {
                NetworkHelper.setDns(dnsIps.ToArray(), dnsIps.Count);
            }

            // Port 0 lets the operating system pick a free local port for each transport. No
            // public address override is set.
            var udpTransportConfig = new TransportConfig { port = 0 };
            udpTransportConfig.publicAddress = string.Empty;
            var tcpTransportConfig = new TransportConfig { port = 0 };
            tcpTransportConfig.publicAddress = string.Empty;

            int transportId =
                endpoint.transportCreate(
                    pjsip_transport_type_e.PJSIP_TRANSPORT_UDP,
                    udpTransportConfig);
            // IDictionary.Add throws on an existing key, so the mapping passed in must not already
            // hold these two names.
            transportsMapping.Add("PJSIP_TRANSPORT_UDP", transportId);

            transportId =
                endpoint.transportCreate(
                    pjsip_transport_type_e.PJSIP_TRANSPORT_TCP,
                    tcpTransportConfig);
            transportsMapping.Add("PJSIP_TRANSPORT_TCP", transportId);

            // The library is started only after both transports are created, which is the order
            // pjsua2 expects.
            endpoint.libStart();

            var codecInfoVector2 = endpoint.codecEnum2();

            // In pjsua2 a codec priority of 0 disables that codec, so the two Speex rates matched
            // here are never offered. Every other codec keeps its default priority.
            for (var i = 0; i < codecInfoVector2.Count; i++)
            {
                if (codecInfoVector2[i].codecId == "speex/32000/1"
                    || codecInfoVector2[i].codecId == "speex/16000/1")
                {
                    endpoint.codecSetPriority(codecInfoVector2[i].codecId, 0);
                }
            }
        }

        /// <summary>
        /// Pjsip helper.
        /// </summary>
        public void PjsipStop(Endpoint endpoint)
        {
            // libDestroy shuts the library down before Dispose frees the wrapper. The endpoint
            // must not be used afterwards.
            endpoint.libDestroy();
            endpoint.Dispose();
        }

        /// <summary>
        /// The get endpoint configuration.
        /// </summary>
        /// <param name="settings">
        /// The settings.
        /// </param>
        /// <param name="isLogOn">
        /// The is log on.
        /// </param>
        /// <returns>
        /// The <see cref="EpConfig"/>.
        /// </returns>
        public EpConfig GetEndpointConfig(ApplicationSettingsModel settings, bool isLogOn)
        {
            // Unlike InitEndpoint, this puts the full DNS list into the config's nameserver
            // vector, with no cap of 14 and no setDns call.
            var dnsIps = NetworkHelper.GetSystemDnsIps();

            var epConfig = new EpConfig
            {
                uaConfig =
                    {
                        stunServer = new StringVector { "stun.solnemex.com" },
                        userAgent =
                            $"Solnemex_win/{Assembly.GetExecutingAssembly().GetName().Version}",
                        natTypeInSdp = 1,
                        nameserver = new StringVector(dnsIps)
                    },
                logConfig =
                    {
                        filename = isLogOn
                           ? Path.Combine(
                              Environment.GetFolderPath(
                                  Environment.SpecialFolder.LocalApplicationData),
                              "solnemex_log.txt") : string.Empty,
                        level = 10,
                        msgLogging = 1,
                        consoleLevel = 5,
                        fileFlags = 4096 + 256 + 8,
                    },
                medConfig = { noVad = true }
            };

            // Nothing is initialized here; the caller decides what to do with the returned config.
            return epConfig;
        }
    }
}
