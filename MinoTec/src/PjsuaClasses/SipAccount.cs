using System;
using Splat;
using MinoTec.Models;
using MinoTec.Services;
using MinoTec.util;

namespace MinoTec.PjsuaClasses
{
    /// <summary>
    /// The SIP stack's account of an AccountModel. Its callbacks carry the registration state, incoming
    /// calls and instant messages over to the model.
    /// </summary>
    public class SipAccount : Account
    {
        private bool _isCreated;

        public SipAccount(AccountModel accountModel)
        {
            AccountModel = accountModel;
        }

        public AccountModel AccountModel { get; }

        /// <summary>
        /// True while the account exists in the SIP stack. Once it stops existing, no answer can
        /// come for a registration still waiting, so the model's registration handle is released.
        /// </summary>
        public bool IsCreated
        {
            get => _isCreated;
            set
            {
                _isCreated = value;
                if (!value)
                    AccountModel.RegistrationWaitHandle.Set();
            }
        }

        /// <summary>
        /// A 2xx answer makes the account online (offline when it answered an unregistration);
        /// 401, 403 and 407 mean wrong credentials; any other failure makes it offline, and the
        /// current account then keeps trying to register again unless it is in offline mode. The
        /// model's registration handle is released once the answer has come.
        /// </summary>
        public override void onRegState(OnRegStateParam prm)
        {
            try
            {
                var code = (int) prm.code;
                var accountManager = AccountModel.Connection?.AppState?.AccountManager;
                var isCurrentAccount = AccountModel.Connection?.CurrentAccount == AccountModel;
                if (code / 100 == 2)
                {
                    AccountModel.AccountConnectionStatus = prm.expiration > 0
                        ? AccountConnectionStatusEnum.AccountOnline
                        : AccountConnectionStatusEnum.AccountOffline;
                    if (isCurrentAccount)
                        accountManager?.StopTryingReregister();
                }
                else if (code == 401 || code == 403 || code == 407)
                {
                    AccountModel.AccountConnectionStatus = AccountConnectionStatusEnum.AccountWrongCredentials;
                    if (isCurrentAccount)
                        accountManager?.StopTryingReregister();
                }
                else
                {
                    AccountModel.AccountConnectionStatus = AccountConnectionStatusEnum.AccountOffline;
                    if (isCurrentAccount && !AccountModel.IsOfflineMode)
                        accountManager?.StartTryingReregister(AccountModel);
                }

                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "SipAccount",
                    $"Registration of {AccountModel.SipUserName}: {code} {prm.reason}, expires {prm.expiration}");
            }
            catch (Exception e)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Error, "SipAccount", "Registration state error: " + e.Message);
            }
            finally
            {
                AccountModel.RegistrationWaitHandle.Set();
            }
        }

        /// <summary>
        /// A call is refused with 486 while incoming calls are restricted. Otherwise it becomes the
        /// account's ringing incoming call, answered at once when always-answer is on.
        /// </summary>
        public override void onIncomingCall(OnIncomingCallParam prm)
        {
            try
            {
                if (AccountModel.Connection.IsRestrictingIncomingCalls)
                {
                    var refusedCall = new SipCall(this, null, prm.callId);
                    refusedCall.hangup(new CallOpParam(true) { statusCode = pjsip_status_code.PJSIP_SC_BUSY_HERE });
                    refusedCall.Dispose();
                    return;
                }

                var incomingCall = new CallModel(AccountModel);
                incomingCall.CreateCall(this, prm.callId);
                AccountModel.SetCallIncoming(incomingCall);
                if (AccountModel.Connection.IsAlwaysAnswer)
                    AccountModel.AnswerIncomingCall();
            }
            catch (Exception e)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Error, "SipAccount", "Incoming call error: " + e.Message);
            }
        }

        /// <summary>
        /// The message goes into the account's chat with its sender, counted as unread.
        /// </summary>
        public override void onInstantMessage(OnInstantMessageParam prm)
        {
            try
            {
                var sipUriCoder = Locator.Current.GetService<ISipUriCoder>();
                var senderUri = sipUriCoder.GetUriWithoutBraces(prm.fromUri);
                var chat = AccountModel.GetOrCreateChat(senderUri, sipUriCoder.GetNumberFromSipUri(senderUri));
                if (chat == null)
                    return;
                chat.NewMessagesCount += 1;
                AccountModel.GenerateAndSendMessageToChat(prm.msgBody, chat, true);
            }
            catch (Exception e)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Error, "SipAccount", "Instant message error: " + e.Message);
            }
        }
    }
}
