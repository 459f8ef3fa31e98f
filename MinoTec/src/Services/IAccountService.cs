using MinoTec.dto;
using MinoTec.Models;
using MinoTec.PjsuaClasses;

namespace MinoTec.Services
{
    /// <summary>
    /// Builds accounts and their SIP configs.
    /// </summary>
    public interface IAccountService
    {
        /// <summary>
        /// Creates the SIP account with a config for the server and credentials, and registers it.
        /// </summary>
        void ConnectAccount(SipAccount sipAccount, string server, AuthCredInfo authCredInfo, int transportId,
            int defaultVideoCapture, int defaultVideoRender, bool isUsingStun = false);

        /// <summary>
        /// An account model for a stored account; services not passed in come from the locator.
        /// </summary>
        AccountModel CreateAccountFromDto(EndpointModel endpoint, AccountDto dto, ISipUriCoder sipUriCoder = null,
            IPersistenceService persistenceService = null, IMessageService messageService = null);

        /// <summary>
        /// A SIP account config without credentials; "PJSIP_TRANSPORT_TCP" as the transport type
        /// adds ";transport=tcp" to the proxy, registrar and contact.
        /// </summary>
        AccountConfig CreateAccountConfig(string sipUserName, string server, bool isUsingStun, int transportId,
            int defaultVideoCapture, int defaultVideoRender, string transportType);

        /// <summary>
        /// The config of an account model, by its user name, server and STUN use.
        /// </summary>
        AccountConfig CreateAccountConfig(AccountModel account, int transportId, int defaultVideoCapture,
            int defaultVideoRender, string transportName);
    }
}
