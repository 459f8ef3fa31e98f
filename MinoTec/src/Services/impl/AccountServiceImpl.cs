/*
 * Builds pjsua2 account configurations and registers SIP accounts. ConnectAccount builds an
 * AccountConfig through CreateAccountConfig, attaches the given credentials, creates the account
 * and then asks for registration as a separate step. CreateAccountConfig turns a user name and
 * server into an identity URI through the ISipUriCoder taken from the Splat locator when the
 * instance is built. It also fills in the NAT, SIP, registration, call and IP-change settings, and
 * the AccountModel overload only forwards that model's fields. CreateAccountFromDto maps a stored
 * DTO onto a new AccountModel.
 */
namespace MinoTec.Services.impl
{
    using System;
    using Splat;

    using MinoTec.Models;
    using MinoTec.PjsuaClasses;

    /// <inheritdoc />
    public class AccountServiceImpl : IAccountService
    {
        /// <summary>
        /// The sip uri coder.
        /// </summary>
        private readonly ISipUriCoder _sipUriCoder = Locator.Current.GetService<ISipUriCoder>();

        /// <summary>
        /// If creating the account fails, the error is logged and rethrown. If registration fails,
        /// it is only logged, so the caller can get back a created account that is not registered
        /// yet.
        /// </summary>
        public void ConnectAccount(SipAccount sipAccount, string server, AuthCredInfo authCredInfo, int transportId,
            int defaultVideoCapture, int defaultVideoRender, bool isUsingStun = false)
        {
            // The transport type is always TCP here, so the proxy, contact and registrar URIs all
            // carry ;transport=tcp, whatever transport id is passed.
            var cfg = this.CreateAccountConfig(
                authCredInfo.username,
                server,
                isUsingStun,
                transportId,
                defaultVideoCapture,
                defaultVideoRender,
                "PJSIP_TRANSPORT_TCP");

            // The credentials must be on the config before create is called, because create
            // receives the config at that point.
            cfg.sipConfig.authCreds.Add(authCredInfo);
            try
            {
                sipAccount.create(cfg);
            }
            catch (Exception e)
            {
                Endpoint.instance()
                    ?.utilLogWrite(
                        (int) util.LogLevelEnum.Error,
                        "AccountModel",
                        "Account creation error: " + e.Message);
                throw;
            }

            // registerOnAdd is false in the config, so this explicit call is the one that starts
            // registration.
            try
            {
                // Perform registration
                sipAccount.setRegistration(true);
            }
            catch (Exception e)
            {
                Endpoint.instance()
                    ?.utilLogWrite(
                        (int)util.LogLevelEnum.Error,
                        "AccountModel",
                        "Cant perform registration, try later " + e.Message);
            }
        }

        /// <inheritdoc />
        public AccountModel CreateAccountFromDto(
            EndpointModel endpoint,
            dto.AccountDto dto,
            ISipUriCoder sipUriCoder = null,
            IPersistenceService persistenceService = null,
            IMessageService messageService = null)
        {
            // IsPersistent is not a constructor argument, so it is set through the object
            // initializer right after construction.
            var account = new AccountModel(
                endpoint,
                dto.Username,
                dto.Server,
                dto.Password,
                dto.Transport,
                dto.Notename,
                dto.Uid,
                -1,
                -1,
                dto.LastPulledMessagesDateTime,
                dto.IsUsingStun,
                sipUriCoder,
                persistenceService,
                messageService)
            { IsPersistent = dto.IsPersistent };

            return account;
        }

        /// <inheritdoc />
        public AccountConfig CreateAccountConfig(
            string sipUserName,
            string server,
            bool isUsingStun,
            int transportId,
            int defaultVideoCapture,
            int defaultVideoRender,
            string transportType)
        {
            // One isUsingStun flag switches SIP and media STUN between default and disabled, and
            // turns the contact, Via and SDP rewrites on or off together; ICE and TURN stay off
            // either way. Only the exact string PJSIP_TRANSPORT_TCP adds ;transport=tcp. With
            // server pbx, TCP gives proxy and registrar sip:pbx;transport=tcp, while any other
            // value, UDP included, gives plain sip:pbx and empty contact parameters. Registration
            // uses a 300-second timeout, session timers are optional with 90 and 1800 seconds, and
            // an IP change keeps calls and transports and re-INVITEs to update contact, Via and
            // media.
            var cfg = new AccountConfig
            {
                idUri = this._sipUriCoder.EncodeSipUri(sipUserName, server),
                natConfig =
                    {
                        sipStunUse = isUsingStun
                            ? pjsua_stun_use.PJSUA_STUN_USE_DEFAULT
                            : pjsua_stun_use.PJSUA_STUN_USE_DISABLED,
                        mediaStunUse = isUsingStun
                            ? pjsua_stun_use.PJSUA_STUN_USE_DEFAULT
                            : pjsua_stun_use.PJSUA_STUN_USE_DISABLED,
                        contactRewriteUse = isUsingStun ? 1 : 0,
                        viaRewriteUse = isUsingStun ? 1 : 0,
                        sdpNatRewriteUse = isUsingStun ? 1 : 0,
                        iceEnabled = false,
                        iceAggressiveNomination = false,
                        iceAlwaysUpdate = false,
                        turnEnabled = false,
                        sipOutboundUse = 1,
                        sipOutboundRegId = "",
                        sipOutboundInstanceId = "",
                        udpKaIntervalSec = 0,
                        udpKaData = "",
                        nat64Opt = pjsua_nat64_opt.PJSUA_NAT64_DISABLED,
                        iceMaxHostCands = -1,
                        iceNominatedCheckDelayMsec = 400,
                        iceWaitNominationTimeoutMsec = -1,
                        iceNoRtcp = false,
                        contactUseSrcPort = 1,
                        contactRewriteMethod = 6
                    },
                sipConfig =
                    {
                        proxies =
                            {
                                "sip:" + server
                                + (transportType
                                   == "PJSIP_TRANSPORT_TCP"
                                   ? ";transport=tcp"
                                   : string.Empty)
                            },
                        contactUriParams =
                            transportType
                            == "PJSIP_TRANSPORT_TCP" ? ";transport=tcp" : string.Empty,
                        contactForced =
                            string.Empty
                    },
                regConfig =
                    {
                        registrarUri =
                            "sip:" + server
                            + (transportType == "PJSIP_TRANSPORT_TCP"
                               ? ";transport=tcp"
                               : string.Empty),
                        registerOnAdd = false,
                        proxyUse = 3,
                        timeoutSec = 300
                    },
                callConfig =
                    {
                        holdType = pjsua_call_hold_type.PJSUA_CALL_HOLD_TYPE_RFC3264,
                        prackUse = pjsua_100rel_use.PJSUA_100REL_NOT_USED,
                        timerUse = pjsua_sip_timer_use.PJSUA_SIP_TIMER_OPTIONAL,
                        timerMinSESec = 90,
                        timerSessExpiresSec = 1800
                    },
                mwiConfig = { enabled = false },
                presConfig = { publishEnabled = false, publishShutdownWaitMsec = 2000 },
                ipChangeConfig =
                    {
                        hangupCalls = false,
                        shutdownTp = false,
                        reinviteFlags = (uint)(pjsua_call_flag.PJSUA_CALL_UPDATE_CONTACT
                            | pjsua_call_flag.PJSUA_CALL_REINIT_MEDIA
                            | pjsua_call_flag.PJSUA_CALL_UPDATE_VIA)
                    }
            };
            // With INVALID_ID the transport id keeps its default, which leaves the transport
            // choice to the library.
            if (transportId != pjsua2.INVALID_ID)
            {
                cfg.sipConfig.transportId = transportId;
            }

            return cfg;
        }

        /// <inheritdoc />
        public AccountConfig CreateAccountConfig(
            AccountModel account,
            int transportId,
            int defaultVideoCapture,
            int defaultVideoRender,
            string transportType)
        {
            // Forwards the model's user name, server and STUN flag, so the result matches a direct
            // call with those same values.
            return this.CreateAccountConfig(
                account.SipUserName,
                account.ServerName,
                account.IsUsingStun,
                transportId,
                defaultVideoCapture,
                defaultVideoRender,
                transportType);
        }
    }
}
