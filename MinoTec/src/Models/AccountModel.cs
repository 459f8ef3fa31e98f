/*
 * Holds the state of one SIP account and ties together its pjsua account, its calls, its chats and
 * the HTTP API. The constructor builds the account config with digest credentials and restores
 * saved chats. It also starts the cancelled-call cleanup timer and fetches an API token, then
 * balance, verified numbers, caller ID and redirection data. ConnectAccount must create the pjsua
 * account before any registration, call or SIP message can use it. Pulled API messages, restored
 * history and sent messages all end up in Chat objects, held in a cache keyed by contact number.
 * Registration runs on a pool thread gated by RegistrationWaitHandle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Threading;
using DynamicData;
using DynamicData.Binding;
using Newtonsoft.Json;
using Splat;
using MinoTec.Localization;
using MinoTec.PjsuaClasses;
using MinoTec.Services;
using MinoTec.util;
using MinoTec.util.MessageReponses;
using Timer = System.Timers.Timer;

namespace MinoTec.Models
{
    /// <summary>
    /// Properties marked [Reactive] raise change notifications when set, so views bound to this
    /// model see status, call, balance and loading changes.
    /// </summary>
    public class AccountModel: ReactiveUI.ReactiveObject, IDisposable
    {
        /// <summary>
        /// Уид аккаунта. Уникальный идентификатор для отслеживания аккаунтов.
        /// </summary>
        public string Uid { get; }
        
        /// <summary>
        /// Имя примечания аккаунта.
        /// </summary>
        [ReactiveUI.Fody.Helpers.Reactive] public string NoteName { get; set; }
        
        /// <summary>
        /// Имя пользователя.
        /// </summary>
        [ReactiveUI.Fody.Helpers.Reactive] public string SipUserName { get; set; }
        
        /// <summary>
        /// Имя сервера.
        /// </summary>
        [ReactiveUI.Fody.Helpers.Reactive] public string ServerName { get; set; }
        
        /// <summary>
        /// Built in the constructor by plain concatenation as "sip:" + user + "@" + server, and
        /// rebuilt by the URI coder in UpdateCreds.
        /// </summary>
        public string SipUri { get; private set; }
        /// <summary>
        /// When true, ConnectAccount creates the pjsua account but neither registers it nor starts
        /// message pulling; GoOffline and GoOnline flip it.
        /// </summary>
        public bool IsOfflineMode { get; set; }
        /// <summary>
        /// The wrapper exists from construction, but it is only usable for SIP once ConnectAccount
        /// calls create on it; IsCreated records that.
        /// </summary>
        public SipAccount LinkedAccount { get; private set; }       // Реализация класса SipAccount, для реализации SIP REGISTER. 
        public EndpointModel Connection { get; }                    // Реализация PJSUA2.
        [ReactiveUI.Fody.Helpers.Reactive] public AccountConnectionStatusEnum AccountConnectionStatus { get; set; } // Статус соединения аккаунта.
        [ReactiveUI.Fody.Helpers.Reactive] public bool IsDefaultAccount { get; set; } // Если это дефолт аккаунт.
        [ReactiveUI.Fody.Helpers.Reactive] public bool IsCallIncoming { get; set; } // Если входящий вызов.
        [ReactiveUI.Fody.Helpers.Reactive] public CallModel CurrentCall { get; set; } // Текущий вызов.
        [ReactiveUI.Fody.Helpers.Reactive] public CallModel IncomingCall { get; set; } // Входящий вызов.
        // Статус акаунта, если удален или нет.
        [ReactiveUI.Fody.Helpers.Reactive] public DisposeStatusEnum DisposeStatus { get; private set; } 
        /// <summary>
        /// Only used to build the pjsua AccountConfig, in the constructor and in UpdateCreds.
        /// </summary>
        private readonly IAccountService _accountService;
        private readonly IHttpService _httpService;
        public bool IsUsingStun = false;
        [ReactiveUI.Fody.Helpers.Reactive] public string Transport { get; set; }
        public bool IsPersistent = false;
        public bool IsChangingStun;

        [ReactiveUI.Fody.Helpers.Reactive] public string CurrentBalance { get; set; }

        //  Не тормозит приложение - подгружает список провереных номеров, входящий CallerId, сумма на аккаунте.
        private SourceList<string> _provedNumbers = new SourceList<string>();
        /// <summary>
        /// GetProvedNumbers clears and refills this list, so subscribers see a clear followed by
        /// the new numbers.
        /// </summary>
        public SourceList<string> ProvedNumbers => _provedNumbers;
        /// <summary>
        /// Keyed by ContactNumber, so one account holds at most one chat per number, and
        /// AddOrUpdate with an existing number replaces that chat.
        /// </summary>
        private SourceCache<Chat, string> _accountChats = new SourceCache<Chat, string>(x => x.ContactNumber);
        /// <summary>
        /// Each subscriber first receives the chats already cached and then every later add, update
        /// or removal.
        /// </summary>
        public IObservable<IChangeSet<Chat, string>> ConnectToAccountChats()
        {
            return _accountChats.Connect();
        }

        [ReactiveUI.Fody.Helpers.Reactive] public string CallerId { get; set; } // CallerID

        [ReactiveUI.Fody.Helpers.Reactive] public string RedirectionNumber { get; set; }

        [ReactiveUI.Fody.Helpers.Reactive] public RedirectionStatus RedirectionState { get; set; }

        [ReactiveUI.Fody.Helpers.Reactive] public bool IsPbx { get; set; }

        /// <summary>
        /// One-shot timer (AutoReset is false in StartMessagePulling); PullMessages re-arms it with
        /// a fresh random interval after each tick.
        /// </summary>
        private readonly Timer _messagePullingTimer = new Timer();
        
        private IDisposable retryTimer;
        private readonly Random _randomGenerator = new Random();
        
        /// <summary>
        /// Calls that were marked ended locally after a hangup timeout; the clearing timer drops
        /// disposed ones. Every access goes through a lock on this list, because the timer
        /// callbacks run on other threads.
        /// </summary>
        private List<CallModel> _listOfCanceledCalls = new List<CallModel>();
        public List<CallModel> ListOfCanceledCalls => _listOfCanceledCalls;
        private readonly ISipUriCoder _sipUriCoder;
        private readonly IPersistenceService _persistenceService;
        private readonly IMessageService _messageService;
        /// <summary>
        /// Set while a pull request is in flight, so overlapping timer ticks or manual pulls do not
        /// start a second request for the same time window.
        /// </summary>
        private bool _isMessagePullingBlocked;
        /// <summary>
        /// Empty until GetAuthTokenForAccount succeeds; most API methods below return early or do
        /// nothing while it is blank.
        /// </summary>
        private string _authToken;
        /// <summary>
        /// Computed from SipUserName and sent with every API call alongside the token.
        /// </summary>
        private string _sign;
        /// <summary>
        /// Started in the constructor and again in ConnectAccount, stopped in Dispose; its Elapsed
        /// handler is attached once, in StartClearListOfCanceledCalls.
        /// </summary>
        private System.Timers.Timer ClearingListOfCancelledCallsTimer = new System.Timers.Timer();
        /// <summary>
        /// Starts signaled and auto-resets, so the first SetRegistration passes straight through
        /// and resets it; each later SetRegistration blocks its pool thread until the handle is set
        /// again.
        /// </summary>
        public EventWaitHandle RegistrationWaitHandle = new EventWaitHandle(true, EventResetMode.AutoReset);

        private int _defaultVideoCapture;

        public int DefaultVideoCapture
        {
            get => _defaultVideoCapture;
            set => _defaultVideoCapture = value;
        }

        public int DefaultVideoRender { get; set; }

        /// <summary>
        /// Reads from CurrentCall, so it needs a current call to exist.
        /// </summary>
        public int CurrentCallDuration => CurrentCall.CallDuration;

        /// <summary>
        /// Start of the next message pull window; it only moves forward after a pull that returned
        /// messages and processed them.
        /// </summary>
        public DateTime LastPulledMessagesDateTime { get; private set; }
        
        /// <summary>
        /// True while SendMessageToChatThroughApi restores a chat's saved history before adding a
        /// message.
        /// </summary>
        [ReactiveUI.Fody.Helpers.Reactive] public bool IsLoading { get; set; }

        /// <summary>
        /// Reads the first auth credential, so it depends on the credential being added right after
        /// the config is created, as the constructor and UpdateCreds do.
        /// </summary>
        public string Password => _accountConfig.sipConfig.authCreds[0].data;

        /// <summary>
        /// Owned by this object; UpdateCreds disposes it and replaces it, while ChangeTransport
        /// edits it in place.
        /// </summary>
        private AccountConfig _accountConfig = null;

		/// <summary>
		/// The order matters: the services and the connection must be set before the config is
		/// built, and the config needs its credential before Password or the token request can read
		/// it.
		/// </summary>
		public AccountModel(EndpointModel connection, string username, string servername, string password, string transportName = "PJSIP_TRANSPORT_UDP", string notename = "", string uid = "",
            int defaultVideoCapture = -1, int defaultVideoRender = -1, 
            DateTime lastPulledMessagesDateTime = new DateTime(), bool isStunEnabled = false, ISipUriCoder sipUriCoder = null, 
            IPersistenceService persistenceService = null, IMessageService messageService = null)
        {
            // A supplied uid keeps a restored account's identity; null or empty gets a new GUID.
            Uid = string.IsNullOrEmpty(uid) ? Guid.NewGuid().ToString() : uid;
            LinkedAccount = new SipAccount(this);
            // Unlike the other services, the account and HTTP services come only from the Splat
            // locator; only a missing HTTP service is rejected here.
            _accountService = Locator.Current.GetService<IAccountService>();
            _sipUriCoder = sipUriCoder ?? Locator.Current.GetService<ISipUriCoder>();
            _persistenceService = persistenceService ?? Locator.Current.GetService<IPersistenceService>();
            _messageService = messageService ?? Locator.Current.GetService<IMessageService>();
            Transport = transportName;
            _httpService = Locator.Current.GetService<IHttpService>();
            if (_httpService == null)
            {
                throw new NotSupportedException("Cannot find service");
            }
            SipUserName = username;
            ServerName = servername;
            // Example: user "100" on server "host" gives "sip:100@host".
            SipUri = "sip:" + SipUserName + "@" + ServerName;
            NoteName = notename;
            IsUsingStun = isStunEnabled;
            // The account counts as a PBX account only when its server name equals the
            // connection's PBX host name exactly; this switches GetPbxNumber and the self-call
            // check in MakeCall.
            IsPbx = ServerName == connection.PbxHostName;
            Connection = connection;
            IsDefaultAccount = true;

            // An unknown transport name leaves the id at pjsua2.INVALID_ID for the config.
            int transportId = pjsua2.INVALID_ID;

            if (Connection.TransportsNamesToIds.ContainsKey(Transport))
            {
                transportId = Connection.TransportsNamesToIds[Transport];
            }

            _accountConfig = _accountService.CreateAccountConfig(this,
                transportId, _defaultVideoCapture, DefaultVideoRender, transportName:transportName);
            // Digest credential with realm "*" so it answers challenges from any realm; this
            // becomes authCreds[0], which Password reads.
            _accountConfig.sipConfig.authCreds.Add(new AuthCredInfo("digest", "*", SipUserName, 0, password));

            // A blank note name falls back to the SIP user name.
            if (string.IsNullOrWhiteSpace(notename))
            {
                NoteName = username;
            }

            // Saved chats load in the background and merge into the cache whenever they arrive; a
            // null result leaves the cache as it is.
            _persistenceService.RestoreChatsAsync(this).ContinueWith(
                completedTask =>
                {
                    var chats = completedTask.Result;
                    if (chats != null)
                    {
                        _accountChats.AddOrUpdate(chats);
                    }
                });
            
            // Cleanup starts here even before ConnectAccount, so timed-out calls are purged every
            // 20 seconds for the whole life of the object.
            StartClearListOfCanceledCalls();
            
            // The remote details wait for the token request, so they run with whatever token and
            // sign that request left behind, even if it failed.
            GetAuthTokenForAccount().ContinueWith(async _ => { await GetAllApiInfo();});
            
            // A default DateTime means no earlier pull, so the first pull window starts now
            // instead of at year 1.
            LastPulledMessagesDateTime = lastPulledMessagesDateTime == default(DateTime) ? DateTime.Now : lastPulledMessagesDateTime;

        }

        #region Account event rise methods

        /// <summary>
        /// Creates the pjsua account from the prepared config and, unless offline, registers it and
        /// starts pulling messages. Any failure is logged and reported through
        /// AccountConnectionStatus instead of being thrown.
        /// </summary>
        public void ConnectAccount()
        {
            try
            {
                // The thread is registered with the library before any pjsua call, under a name
                // that includes the account Uid.
                Connection.LibRegisterThread("ConnectAccount_" + Uid);
                LinkedAccount.create(_accountConfig);
                LinkedAccount.IsCreated = true;
                DisposeStatus = DisposeStatusEnum.NotDisposed;
                // Restarts the cleanup timer that Dispose may have stopped.
                ClearingListOfCancelledCallsTimer.Start();
            
                if (!IsOfflineMode)
                {
                    SetRegistration(true);
                    StartMessagePulling();
                }

            }
            catch (Exception e)
            {
                // A failure in create leaves IsCreated false and DisposeStatus unchanged.
                AccountConnectionStatus = AccountConnectionStatusEnum.AccountConnectionError;
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "AccountModel:ConnectAccount", $"Error while creating account: {e.Message}");
            }
        }

        /// <summary>
        /// Replaces the wrapper with a new one that is not yet created in pjsua; ConnectAccount
        /// must run before it is used.
        /// </summary>
        public void CreateSipAccount()
        {
            LinkedAccount = new SipAccount(this);
        }

        /// <summary>
        /// Throttles manual pulls: if the last successful pull was 0.7 s ago nothing happens, and
        /// if it was 1.5 s ago a pull starts. The null sender tells PullMessages that this is not a
        /// timer tick.
        /// </summary>
        public void ConnectionPullMessages()
        {
            if ((DateTime.Now - LastPulledMessagesDateTime).TotalSeconds > 1)
            {
                PullMessages(null, null);
            }
        }

        
        /// <summary>
        /// Обновляет информацию об аккаунте.
        /// Баланс, владение номерами, CallerId, информация о переадресации.
        /// </summary>
        public async Task UpdateAccountRemoteDetails()
        {
            // The four requests run one after another, so the first one that throws skips the
            // rest; for example, a failing balance request leaves verified numbers, caller ID and
            // redirection as they were.
            try
            {
                await GetCurrentBalance();
                await GetProvedNumbers();
                await GetCallerId();
                await UpdateRedirectionInfo();
            }
            catch (Exception e)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "AccountModel", $"Problem occured when trying to receive remote data:\r\n{e.Message}\r\nInner exception: {e.InnerException?.Message}");
            }
        }

        /// <summary>
        /// Обновить учетные данные.
        /// </summary>
        /// <param name="password"></param>
        public void UpdateCreds(string password)
        {
            // Перегенерировать SIP URI
            SipUri = _sipUriCoder.EncodeSipUri(SipUserName, ServerName);
            // Конфиг

            int transportId = 0; // стандартный UDP Transport в Solnemex.

            // Starts at 0 here, not INVALID_ID as in the constructor, when the transport name is
            // not registered with the connection.
            if (Connection.TransportsNamesToIds.ContainsKey(Transport))
            {
                transportId = Connection.TransportsNamesToIds[Transport];
            }

            // Read before the old config is disposed, because Password comes from that config; a
            // blank new password then reuses it.
            var oldPassword = Password;
            _accountConfig?.Dispose();
            // Video devices and transport come from the current property values, so earlier
            // ChangeTransport edits to the old config are rebuilt from Transport.
            _accountConfig = _accountService.CreateAccountConfig(this,
                transportId, DefaultVideoCapture, DefaultVideoRender, transportName:Transport);
            _accountConfig.sipConfig.authCreds.Add(new AuthCredInfo("digest", "*", SipUserName, 0,
                    string.IsNullOrWhiteSpace(password) ? oldPassword : password));

            // Only the connection's current account pushes the new config into the live pjsua
            // account; other accounts keep it until they are created.
            if (Connection.CurrentAccount == this)
            {
                try
                {
                    Connection.LibRegisterThread("UpdateCreds_" + Uid);
                    LinkedAccount.modify(_accountConfig);
                }
                catch (Exception e)
                {
                    Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "AccountModel", $"Something went wrong when changing account config: {e.Message}, inner: {e.InnerException?.Message}");
                }
            }
            
            //receive new token if needed (when password was changed)
            GetAuthTokenForAccount().ContinueWith(async _ => { await GetAllApiInfo();});
        }

        /// <summary>
        /// Ignores a request for the current transport or for a name the connection has no
        /// transport for, so Transport always names a known transport after a change.
        /// </summary>
        public void ChangeTransport(string transport)
        {
            if (transport == Transport)
            {
                return;
            }

            if (!Connection.TransportsNamesToIds.ContainsKey(transport))
            {
                return;
            }

            Transport = transport;

            // The TCP check uses the enum name, which is the same text as the string literal
            // below; any other transport clears the contact parameter.
            _accountConfig.sipConfig.contactUriParams = transport == pjsip_transport_type_e.PJSIP_TRANSPORT_TCP.ToString() ? ";transport=tcp" : "";
            // Assumes the config already has at least one proxy. Example: server "host" with TCP
            // gives "sip:host;transport=tcp", and with UDP gives "sip:host".
            _accountConfig.sipConfig.proxies[0] = "sip:" + ServerName + (Transport == "PJSIP_TRANSPORT_TCP" ? ";transport=tcp" : "");
            _accountConfig.regConfig.registrarUri = "sip:" + ServerName + (Transport == "PJSIP_TRANSPORT_TCP" ? ";transport=tcp" : "");
            _accountConfig.sipConfig.transportId = Connection.TransportsNamesToIds[transport];
            
            // For the current account, the pjsua account is shut down and created again with the
            // edited config, then registered again; other accounts only keep the edited config.
            if (Connection.CurrentAccount == this)
            {
                Connection.LibRegisterThread("ChangeTransport_" + Uid);
                LinkedAccount.shutdown();
                LinkedAccount.create(_accountConfig);
                SetRegistration(true);
            }
        }
        /// <summary>
        /// Renews registration, then fetches a token only if none is held, and refreshes the remote
        /// details unless that token step faulted.
        /// </summary>
        public void Reregister()
        {
            try
            {
                Connection.LibRegisterThread("Reregister_" + Uid);
                SetRegistration(true);
                GetAuthTokenIfNotPresent().ContinueWith(async task =>
                {
                    if(task.IsFaulted){return;}
                    //receive new data
                    await UpdateAccountRemoteDetails();
                });
            }
            catch (Exception e)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "AccountModel", $"Cannot perform reregistration: {e.Message}");
            }
        }

        /// <summary>
        /// The flag is set before the try, so the account counts as offline even if unregistering
        /// throws. The balance is cleared so the view shows no stale amount.
        /// </summary>
        public void GoOffline()
        {
            IsOfflineMode = true;
            try
            {
                Connection.LibRegisterThread("");
                CurrentBalance = String.Empty;
                SetRegistration(false);
                StopPullingMessages();
            }
            catch (Exception e)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "AccountModel", $"Cannot go offline: {e.Message}, inner: {e.InnerException?.Message}");
            }
        }

        /// <summary>
        /// Reregister catches its own errors, so a failure there does not stop message pulling from
        /// starting.
        /// </summary>
        public void GoOnline()
        {
            IsOfflineMode = false;
            try
            {
                Reregister();
                StartMessagePulling();
            }
            catch (Exception e)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "AccountModel", $"Cannot go online: {e.Message}, inner: {e.InnerException?.Message}");
            }
        }

        /// <summary>
        /// Marks the account as being disposed and tears down its current and incoming calls before
        /// DestroyAccount runs.
        /// </summary>
        public void PrepareToDispose()
        {
            DisposeStatus = DisposeStatusEnum.InDisposeProcess;
            CurrentCall?.DestroyCall();
            IncomingCall?.DestroyCall();
        }

        /// <summary>
        /// Уничтожить аккаунт.
        /// </summary>
        public void DestroyAccount(bool shutdownAccount=false)
        {
            // Only when asked does it shut down the pjsua account here; Dispose still releases it
            // for the current account.
            if (shutdownAccount)
            {
                Connection.LibRegisterThread("");
                LinkedAccount.IsCreated = false;
                LinkedAccount.shutdown();
            }

            // DisposeStatus becomes Disposed only after Dispose returns without throwing.
            Dispose();
            DisposeStatus = DisposeStatusEnum.Disposed;
        }
        #endregion
        #region IDisposable Support

        public void Dispose()
        {
            // Every account stops pulling messages and clearing cancelled calls; ConnectAccount
            // starts both again. Only the connection's current account releases its SIP account
            // and calls here.
            StopPullingMessages();
            ClearingListOfCancelledCallsTimer.Stop();
            if (Connection.CurrentAccount == this)
            {
                LinkedAccount.IsCreated = false;
                LinkedAccount.Dispose();
                CurrentCall?.DestroyCall();
                IncomingCall?.DestroyCall();
            }
        }

        #endregion
        #region Call Methods

        /// <summary>
        /// Получить локальный номер в АТС.
        /// </summary>
        /// <returns></returns>
        public string GetPbxNumber()
        {
            // For a non-PBX account the SIP user name is already the number; for a PBX account the
            // coder extracts the inner number from it.
            if (!IsPbx)
            {
                return SipUserName;
            }
            return _sipUriCoder.GetInnerNumberFromPbx(SipUserName);
        }

        /// <summary>
        /// Calls to the account's own number are ignored: the inner PBX number on a PBX account,
        /// and the SIP user name in every case.
        /// </summary>
        public void MakeCall(string number, bool isVideo = false, string calledDid = "")
        {
            if (IsPbx && number == _sipUriCoder.GetInnerNumberFromPbx(SipUserName))
            {
                return;
            }

            if (number == SipUserName)
            {
                return;
            }

            Connection.LibRegisterThread("");
            // The new call becomes CurrentCall at once, before it is placed, so views see it while
            // it is set up.
            CurrentCall = new CallModel(this);
            // INVALID_ID asks pjsua for a new outgoing call rather than attaching to an existing
            // one.
            CurrentCall.CreateCall(LinkedAccount, pjsua2.INVALID_ID);
            if (isVideo)
            {
                CurrentCall.MakeVideoCall(number, ServerName);
            }
            else
            {
                CurrentCall.MakeCall(number, ServerName, calledDid);
            }
        }

        /// <summary>
        /// Does nothing unless a call is flagged as incoming.
        /// </summary>
        public void AnswerIncomingCall(bool isVideo = false)
        {
            if (!IsCallIncoming)
            {
                return;
            }

            Connection.LibRegisterThread("");

            // Any call still active is hung up first, so the answered call is the only current
            // call.
            HangupCurrentCall();

            // The incoming call moves to CurrentCall, and both incoming fields are cleared after
            // answering.
            CurrentCall = IncomingCall;
            CurrentCall.IsVideoEnabled = isVideo;
            if (isVideo)
            {
                CurrentCall.AnswerCallWithVideo();
            }
            else
            {
                CurrentCall.AnswerCall();
            }

            IncomingCall = null;
            IsCallIncoming = false;
        }

        /// <summary>
        /// Requires both an IncomingCall object and the incoming flag; either missing makes this a
        /// no-op.
        /// </summary>
        public void DeclineIncomingCall()
        {
            if (IncomingCall == default(CallModel) || !IsCallIncoming)
            {
                return;
            }

            Connection.LibRegisterThread("");
            IncomingCall.DeclineCall();
            IsCallIncoming = false;
            IncomingCall = null;
        }

        /// <summary>
        /// Returns early when there is no call, when it was already hung up, or when the library
        /// already reported it ended.
        /// </summary>
        public void HangupCurrentCall()
        {
            if (CurrentCall == null)
            {
                return;
            }
            // Сброшен ли завершающий звонок.
            if (CurrentCall.IsCallHangUp)
            {
                return;
            }
            if (CurrentCall.CallState != CallStateEnum.CallEnded)
            {
                Connection.LibRegisterThread("");
                var call = CurrentCall;
                call.HangupCall();
                // If the library has not reported the end within 3 s, the call is marked ended
                // locally and queued for cleanup. The call hung up here is the one checked, even
                // if another has become current by then.
                call.CallEndTimerCancellation = Observable.Timer(TimeSpan.FromSeconds(3))
                    .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler).Subscribe(src =>
                    {
                        if (call.CallState != CallStateEnum.CallEnded)
                        {
                            call.CallState = CallStateEnum.CallEnded;
                            // Same lock as the 20-second cleanup timer, which removes disposed
                            // calls from this list on another thread.
                            lock (_listOfCanceledCalls)
                            {
                                _listOfCanceledCalls.Add(call);
                            }
                        }
                    });
            }
        }

        public void SetCurrentCallHold()
        {
            CurrentCall?.SetCallHold();
        }

        public void TransferCallTo(string number)
        {
            CurrentCall?.BlindTransferCallTo(number);
        }

        /// <summary>
        /// Replaces any earlier incoming call and starts its ringing state.
        /// </summary>
        public void SetCallIncoming(CallModel incomingCall)
        {
            IncomingCall = incomingCall;
            IsCallIncoming = true;
            IncomingCall.RingingCall();
        }

        public void SendDialDtmfToCurrentCall(string sequence)
        {
            CurrentCall?.SendDialDtmf(sequence);
        }

        #endregion
        
        #region SIP messaging

        /// <summary>
        /// Sends one SIP MESSAGE through a temporary buddy created without a presence subscription.
        /// The buddy is disposed in the finally block whether sending succeeds or throws, and a
        /// failure is logged and returns false.
        /// </summary>
        public bool SendMessage(string toSipUri, ChatMessage message)
        {
            var buddy = new Buddy();
            var buddyConfig = new BuddyConfig{subscribe = false, uri = toSipUri};
            try
            {
                buddy.create(LinkedAccount, buddyConfig);
                var messageParams = new SendInstantMessageParam {content = message.Message};
                buddy.sendInstantMessage(messageParams);
                return true;
            }
            catch (Exception e)
            {
                Endpoint.instance()?.utilLogWrite(3, "AccountModel",
                    $"Something went wrong while sending message {e.Message}");
                return false;
            }
            finally
            {
                buddy.Dispose();
            }
        }

        /// <summary>
        /// Outgoing messages are sent over SIP and enter the chat history only if sending
        /// succeeded; incoming ones are added to history, counted as one new message and always
        /// return true. Any exception returns false.
        /// </summary>
        public bool SendMessageToChat(Chat chat, ChatMessage message)
        {
            try
            {
                var player = new SoundPlayer();
                if (!message.IsIncoming)
                {
                    var isSuccessful = SendMessage(chat.ContactSipUri, message);
                    if (isSuccessful)
                    {
                        chat.AddMessageToHistory(message);
                        if (Connection.AppState.IsSoundEffectsEnabled)
                        {
                            player.PlaySoundOnce("messageout.wav");
                        }
                    }

                    return isSuccessful;
                }

                chat.AddMessageToHistory(message);
                Connection.AppState.ChatManager.NotifyAboutMessages(1);
                if (Connection.AppState.IsSoundEffectsEnabled)
                {
                    player.PlaySoundOnce("messagein.wav");
                }
                return true;
            }
            catch (Exception e)
            {
                Endpoint.instance()?.utilLogWrite(3, "AccountModel",
                    $"Something went wrong while sending message to chat {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Uses the sign and token held at call time, so messages sent before the first token
        /// arrives go out without a valid token.
        /// </summary>
        public async Task<MessageSendingResponse> SendMessageThroughApi(string number, ChatMessage message)
        {
            return await _messageService.SendMessage(this, message, _sign, _authToken, number);
        }

        /// <summary>
        /// For an outgoing message it returns the API response; for an incoming one it only adds
        /// the message and plays the sound.
        /// </summary>
        public async Task<MessageSendingResponse> SendMessageToChatThroughApi(Chat chat, ChatMessage message)
        {
            IsLoading = true;

            // An empty chat restores its saved history first, so the new message lands after the
            // older ones instead of alone.
            if (!chat.Messages.Any())
            {
                await TryRestoreChat(chat);
            }
            
            IsLoading = false;
            var player = new SoundPlayer();
            // The message is added to the chat before the API call, so the view shows it while the
            // send is pending; its status is updated later from the response.
            chat.AddNewMessage(message);
            if (!message.IsIncoming)
            {
                if (Connection.AppState.IsSoundEffectsEnabled)
                {
                    player.PlaySoundOnce("messageout.wav");
                }
                return await SendMessageThroughApi(chat.ContactNumber, message);
            }

            if (Connection.AppState.IsSoundEffectsEnabled)
            {
                player.PlaySoundOnce("messagein.wav");
            }
            
            // Incoming messages return null. GenerateAndSendMessageToChatThroughApi treats null as
            // "no delivery status to apply".
            return null;
        }
        
        /// <summary>
        /// A running timer means pulling is already active; returning here also keeps the Elapsed
        /// handler from being attached twice.
        /// </summary>
        public void StartMessagePulling()
        {
            if (_messagePullingTimer.Enabled)
            {
                return;
            }
            _messagePullingTimer.Interval = GetNewRandomMinuteInterval();
            // One-shot: each PullMessages call schedules the next tick itself with a new random
            // interval.
            _messagePullingTimer.AutoReset = false;
            _messagePullingTimer.Elapsed += PullMessages;
            _messagePullingTimer.Start();

            // Pulls once right away instead of waiting 60 to 120 seconds for the first tick.
            PullMessages(null, null);
        }

        /// <summary>
        /// Removing the handler pairs with StartMessagePulling adding it, so a later restart
        /// attaches exactly one handler.
        /// </summary>
        public void StopPullingMessages()
        {
            _messagePullingTimer.Stop();
            _messagePullingTimer.Elapsed -= PullMessages;
        }

        /// <summary>
        /// A non-null sender means a timer tick; a null sender means a direct call from
        /// StartMessagePulling or ConnectionPullMessages.
        /// </summary>
        public void PullMessages(object sender, EventArgs args)
        {
            // Stops pulling when it's not needed.
            if (_isMessagePullingBlocked)
            {
                // Only a timer tick re-arms the timer while a pull is running; a direct call that
                // finds a pull in progress returns without scheduling anything.
                if (sender != null)
                {
                    _messagePullingTimer.Interval = GetNewRandomMinuteInterval();
                    _messagePullingTimer.Start();
                }

                return;
            }

            // Cleared on every exit of the continuation below: fault, empty response, failed
            // status or normal finish.
            _isMessagePullingBlocked = true;

            // The end time is taken before the request, so the next window starts exactly where
            // this one ended and messages arriving during the request fall into the next pull.
            DateTime pullEndTime = DateTime.Now;
            // The continuation is async, so the timer below is re-armed as soon as the request
            // starts, not after the messages are processed.
            GetMessages(pullEndTime).ContinueWith(async task =>
            {
                if (task.IsFaulted)
                {
                    _isMessagePullingBlocked = false;
                    Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "GetMessagesCallback", $"Something went wrong with messages {task.Exception?.Message}");
                    return;
                }

                GetMessagesResponse messagesResponse = task.Result;
                // An empty or missing list returns without moving LastPulledMessagesDateTime, so the
                // next pull asks for the same window again.
                if (messagesResponse?.Messages == null || (messagesResponse != null && messagesResponse.Messages.Count == 0))
                {
                    _isMessagePullingBlocked = false;
                    return;
                }

                if (!_messageService.IsRequestSucceed(messagesResponse))
                {
                    _isMessagePullingBlocked = false;
                    Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "GetMessagesCallback", $"Unsuccessful pull messages request, status: {messagesResponse.Status}");
                    return;
                }

                // Only incoming messages are taken, oldest server timestamp first, and each is
                // added after the one before it, so each chat receives them in the order they
                // were sent and restores its saved history once.
                foreach (var message in messagesResponse.Messages.Where(message => message.Incoming)
                    .OrderBy(message => message.ServerTimestamp)
                    .ToList())
                {
                    if (message == null)
                    {
                        continue;
                    }
                    var parsedMessage = _messageService.ParseServerMessage(message);
                    // The contact URI is number@server with no "sip:" prefix; the number is passed
                    // too, so no parsing is needed to find the chat.
                    var chat = GetOrCreateChat(message.Number + "@" + ServerName, message.Number);
                    if (chat == null)
                    {
                        continue;
                    }
                    // Counted per message before it is added, so a chat receiving three messages
                    // in one pull gets three unread.
                    chat.NewMessagesCount += 1;
                    try
                    {
                        // The message is incoming, so this only appends it to the chat (restoring
                        // history first if the chat is empty) and plays the sound; nothing is sent
                        // to the API.
                        await SendMessageToChatThroughApi(chat, parsedMessage);
                    }
                    catch (Exception e)
                    {
                        Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "GetMessagesCallback", $"Cannot add a pulled message: {e.Message}");
                    }
                }
                // Counts every incoming message in the response, including ones skipped because no
                // chat could be made; for example, 3 incoming and 2 outgoing messages notify 3.
                var newMessagesCount = messagesResponse.Messages.Count(message => message.Incoming);
                if (newMessagesCount > 0)
                {
                    Connection.AppState.ChatManager.NotifyAboutMessages(newMessagesCount);
                }

                // The window moves only here, after every message was handled, so a pull that
                // faulted or returned nothing is asked for again next time.
                LastPulledMessagesDateTime = pullEndTime;
                // Unblocked before persisting, so a slow or failing save does not hold up the next
                // pull.
                _isMessagePullingBlocked = false;
                
                try
                {
                    // Saves the account with the advanced pull time and current password.
                    Connection.PersistAccountState(this, Password);
                }
                catch (Exception e)
                {
                    _isMessagePullingBlocked = false;
                    Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "AccountModel", $"Error saving account after pulling messages: {e.Message}");
                }
            });
            // Re-arms the timer for both timer ticks and direct calls, with a new random interval
            // each time.
            _messagePullingTimer.Interval = GetNewRandomMinuteInterval();
            _messagePullingTimer.Start();
        }

        private async Task<GetMessagesResponse> GetMessages(DateTime endTime)
        {
            // With no token, the full token and remote data refresh in GetAllApiInfo runs before
            // the request; GetAllApiInfo does not request a token unless its 10 s balance retry
            // fires.
            if (string.IsNullOrWhiteSpace(_authToken))
            {
                await GetAllApiInfo();
            }
            return await _messageService.GetAllMessages(LastPulledMessagesDateTime, this, _sign, _authToken, endTime);
        }

        /// <summary>
        /// A failed restore is logged and leaves the chat as it was, so the new message is added
        /// without the older history.
        /// </summary>
        private async Task TryRestoreChat(Chat chat)
        {
            try
            {
                var savedMessages = await _persistenceService.RestoreMessagesForChat(chat);
                chat.AddMessageToHistory(savedMessages);
            }
            catch (Exception e)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "AccountModel", $"Error while restoring messages for chat {e.Message}\r\ninner: {e.InnerException?.Message}");
            }
        }

        public bool GenerateAndSendMessageToChat(string text, Chat chat, bool isIncoming = false)
        {
            var message = ChatMessage.CreateFromString(text, isIncoming);
            return SendMessageToChat(chat, message);
        }

        public async Task<MessageSendingResponse> GenerateAndSendMessageToChatThroughApi(string text, Chat chat, bool isIncoming = false)
        {
            var message = ChatMessage.CreateFromString(text, isIncoming);
            var result = await SendMessageToChatThroughApi(chat, message);
            // A null result means an incoming message with no delivery status, so the chat is left
            // untouched.
            if (result == null)
            {
                return null;
            }
            chat.UpdateMessageStatus(result);
            return result;
        }
        
        /// <summary>
        /// The chat is tied to this account by Uid and stored by contact number, replacing any chat
        /// already held for that number.
        /// </summary>
        public Chat CreateNewChat(string sipUri, string contactName, string contactNumber)
        {
            var chat = Chat.Create(sipUri, contactName, contactNumber, Uid);
            _accountChats.AddOrUpdate(chat);
            return chat;
        }

        public Chat GetOrCreateChat(string contactUri, string contactNumber = "")
        {
            try
            {
                // A blank number is taken from the URI through the coder; otherwise the given
                // number is the cache key.
                contactNumber = string.IsNullOrWhiteSpace(contactNumber) ? 
                    _sipUriCoder.GetNumberFromSipUri(contactUri) : 
                    contactNumber;
                var optionalChatValue = _accountChats.Lookup(contactNumber);
                // A new chat gets the URI without braces and the contact's name, or the number
                // when no contact matches.
                return optionalChatValue.HasValue ? optionalChatValue.Value : 
                    CreateNewChat(_sipUriCoder.GetUriWithoutBraces(contactUri), Connection.GetContactNameOrNumberByNumber(contactNumber), contactNumber);
            }
            catch (Exception e)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "AccountModel", 
                    $"Get or create chat exception: {e.Message}, inner message (if exists): {e.InnerException?.Message}");
                // Any failure in parsing, lookup or creation returns null, which callers such as
                // PullMessages skip.
                return null;
            }
        }

        /// <summary>
        /// Removes the chat from the cache before deleting its saved copy, so the view drops it
        /// even if deleting from storage fails; that failure is only logged.
        /// </summary>
        public IObservable<Unit> DeleteChat(Chat chat)
        {
            return Observable.StartAsync(async () =>
            {
                _accountChats.Remove(chat);
                chat.IsChatDeleted = true;
                try
                {
                    await _persistenceService.DeleteChatAsync(chat);
                }
                catch (Exception e)
                {
                    Endpoint.instance()?.utilLogWrite(3, "AccountModel", $"Cannot delete chat {chat.ContactNumber}: {e.Message}");
                }
            });
        }

        public void UpdateChats(ContactModel newContact)
        {
            // Inside one Edit, every chat is removed and added back after renaming the matching
            // ones, so subscribers get a single change set in which each chat is re-added with its
            // current name.
            _accountChats.Edit(chats =>
            {
                var chatsCopy = chats.Items.ToList();
                chats.Clear();
                chatsCopy.AsParallel().Where(chatModel => chatModel.ContactNumber == newContact.ContactNumber)
                    .ForAll(chatModel => chatModel.ContactName = newContact.ContactName);
                chats.AddOrUpdate(chatsCopy);
            });
            // Saves all chats with the new names; the returned task is not awaited.
            _persistenceService.PersistChatsStateAsync(_accountChats.Items);
        }
        
        /// <summary>
        /// Same pass as UpdateChats, but matching chats fall back to showing their number as the
        /// name.
        /// </summary>
        public void UpdateChatsForDeletedContact(ContactModel contact)
        {
            _accountChats.Edit(chats =>
            {
                var chatsCopy = chats.Items.ToList();
                chats.Clear();
                chatsCopy.AsParallel().Where(chatModel => chatModel.ContactNumber == contact.ContactNumber)
                    .ForAll(chatModel => chatModel.ContactName = chatModel.ContactNumber);
                chats.AddOrUpdate(chatsCopy);
            });
            _persistenceService.PersistChatsStateAsync(_accountChats.Items);
        }

        #endregion

        #region API Methods

        /// <summary>
        /// The sign is computed from the user name alone; the token request also sends Password. A
        /// failed token request is logged and leaves the previous token in place.
        /// </summary>
        private async Task GetAuthTokenForAccount()
        {
            _sign = _httpService.GetSign(SipUserName);
            try
            {
                _authToken = await _httpService.GetParsedTokenAsync(_sign, SipUserName, Password);
            }
            catch (Exception e)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "AccountModel", $"Cant receive auth token: {e.Message}, inner: {e.InnerException?.Message}");
            }
        }

        /// <summary>
        /// Asks for a token only when none is held; with a token already present nothing is
        /// requested.
        /// </summary>
        public async Task GetAuthTokenIfNotPresent()
        {
            if (string.IsNullOrWhiteSpace(this._authToken))
            {
                try
                {
                    await GetAuthTokenForAccount();
                }
                catch (Exception e)
                {
                    Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "AccountModel", $"Error getting auth token: {e.Message}\r\nInner exception (if exists): {e.InnerException?.Message}");
                }
            }
        }

        // Actually this method is useful when Balance changes after a call.
        private async Task GetCurrentBalance()
        {
            // Runs without a token check, so callers such as UpdateBalance check first; exceptions
            // propagate to the caller.
            var balanceData = await _httpService.GetParsedBalanceAsync(_sign, _authToken, SipUserName);
            // Example: value 10 and currency EUR give "10 EUR".
            CurrentBalance = balanceData.Value + " " + balanceData.Currency;
        }

        /// <summary>
        /// Without a token the displayed balance stays as it is.
        /// </summary>
        public async Task UpdateBalance()
        {
            if (string.IsNullOrWhiteSpace(_authToken))
            {
                return;
            }
            await GetCurrentBalance();
        }
        public async Task GetProvedNumbers()
        {
            // Cleared before the token check, so without a token the list ends up empty instead of
            // stale.
            ProvedNumbers.Clear();
            if (string.IsNullOrWhiteSpace(_authToken))
            {
                return;
            }
            var numbers = await _httpService.GetParsedProvedNumbers(_sign, _authToken, SipUserName);
            ProvedNumbers.AddRange(numbers);
        }
        
        /// <summary>
        /// Without a token CallerId keeps its last value.
        /// </summary>
        public async Task GetCallerId()
        {
            if (string.IsNullOrWhiteSpace(_authToken))
            {
                return;
            }
            CallerId = await _httpService.GetParsedCallerIdAsync(_sign, _authToken, SipUserName);
        }

        public async Task SetCallerId(string callerId)
        {
            if (string.IsNullOrWhiteSpace(_authToken))
            {
                return;
            }

            var isSetSuccessfully = await _httpService.SetCallerIdAsync(_sign, _authToken, SipUserName, callerId);
            // CallerId changes locally only after the server confirms the change.
            if (isSetSuccessfully)
            {
                CallerId = callerId;
            }
        }

        /// <summary>
        /// Returns an empty string when no token is held, which callers get instead of a rate.
        /// </summary>
        public async Task<string> GetCallRate(string number)
        {
            if (string.IsNullOrEmpty(_authToken))
            {
                return "";
            }

            return await _httpService.GetParsedCallRateAsync(_sign, _authToken, SipUserName, number);
        }

        public async Task UpdateRedirectionInfo()
        {
            if (string.IsNullOrEmpty(_authToken))
            {
                return;
            }

            var redirectionInfo = await _httpService.GetParsedRedirectionNumberAsync(_sign, _authToken, SipUserName);
            RedirectionNumber = redirectionInfo.Number;
            // The server's state value is mapped through ToRedirectionStatus.
            RedirectionState = redirectionInfo.State.ToRedirectionStatus();
        }
        
        /// <summary>
        /// Sends nothing without a token or without a redirection number, even if the state
        /// changed.
        /// </summary>
        public async Task SendRedirectionStatus()
        {
            if (string.IsNullOrEmpty(_authToken))
            {
                return;
            }

            if (string.IsNullOrEmpty(RedirectionNumber))
            {
                return;
            }

            await _httpService.SetRedirectionStatusAsync(_sign, _authToken, SipUserName, RedirectionState);
        }
        
        /// <summary>
        /// Same guards as SendRedirectionStatus: a token and a non-empty number are both required.
        /// </summary>
        public async Task SendRedirectionNumber()
        {
            if (string.IsNullOrEmpty(_authToken))
            {
                return;
            }

            if (string.IsNullOrEmpty(RedirectionNumber))
            {
                return;
            }
            await _httpService.SetRedirectionNumberAsync(_sign, _authToken, SipUserName, RedirectionNumber);
        }

        /// <summary>
        /// Called once from the constructor, so the handler is attached once; AutoReset keeps its
        /// default of true, so the timer repeats every 20 seconds.
        /// </summary>
        private void StartClearListOfCanceledCalls()
        {
            ClearingListOfCancelledCallsTimer.Interval = TimeSpan.FromSeconds(20).TotalMilliseconds;
            // Runs on a timer thread; only calls already disposed are removed, and others stay
            // until a later tick.
            ClearingListOfCancelledCallsTimer.Elapsed += (src, e) =>
            {
                lock (_listOfCanceledCalls)
                {
                    _listOfCanceledCalls.RemoveAll(call => call.IsCallDisposed);
                }
            };
            ClearingListOfCancelledCallsTimer.Start();
        }

        /// <summary>
        /// Next(0, 60000) excludes its upper bound, so the result runs from 60000 up to 119999 ms;
        /// for example, a draw of 15000 gives 75000 ms.
        /// </summary>
        private double GetNewRandomMinuteInterval()
        {
            // интервал от 60 до 120 секунд
            return TimeSpan.FromMinutes(1).TotalMilliseconds + _randomGenerator.Next(0, 60000);
        }

        #endregion

        /// <summary>
        /// Tries once more after 10 s if no balance arrived, fetching a token first when none is
        /// held. If the balance is still blank after that retry, it shows the localized "unknown"
        /// text.
        /// </summary>
        private async Task GetAllApiInfo()
        {
            try
            {
                // First attempt, using whatever token and sign are held at this point.
                await UpdateAccountRemoteDetails();

                // A missing balance is the only trigger for the retry; other failed details are
                // not retried on their own.
                if (string.IsNullOrWhiteSpace(CurrentBalance))
                {
                    Observable.Timer(TimeSpan.FromSeconds(10)).Subscribe(async b =>
                    {
                        if (string.IsNullOrEmpty(_authToken))
                        {
                            await GetAuthTokenForAccount();
                        }

                        await UpdateAccountRemoteDetails();
                        
                        if (string.IsNullOrWhiteSpace(CurrentBalance))
                        {
                            CurrentBalance = Localization.Localization.Unknown;
                        }
                    });
                }
            }
            catch (Exception e)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "AccountModel", $"Error while receive remote data: {e.Message}, inner: {e.InnerException?.Message}");
            }
            
        }
        
        /// <summary>
        /// An empty response throws; anything else is parsed as a JSON object into a string-keyed
        /// dictionary.
        /// </summary>
        private async Task<Dictionary<string, object>> GetUpdateInfoFromApi()
        {
            var updateResponse = await _httpService.GetXmlUpdateDataAsync(SipUserName, _authToken, _sign);
            if (string.IsNullOrEmpty(updateResponse))
            {
                throw new Exception("Empty update response from API");
            }
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(updateResponse);
        }
        
        /// <summary>
        /// Returns an empty string when no token or sign can be had, when both requests fail, or
        /// when the response has no "data" entry.
        /// </summary>
        public async Task<string> GetUpdateInfoWithAccountData()
        {
            await GetAuthTokenIfNotPresent();
        
            if (string.IsNullOrEmpty(_authToken) || string.IsNullOrEmpty(_sign))
            {
                return String.Empty;
            }
        
            try
            {
                var updateInfo = await GetUpdateInfoFromApi();
                // A "status" other than "200" triggers exactly one more request; a response
                // without "status" is used as it is.
                if (updateInfo.ContainsKey("status") && updateInfo["status"].ToString() != "200")
                {
                    updateInfo = await GetUpdateInfoFromApi();
                }
        
                if (!updateInfo.ContainsKey("data"))
                {
                    return string.Empty;
                }
            
                // Line breaks are removed from the data; for example, "a\r\nb" becomes "ab".
                return updateInfo["data"].ToString().Replace("\r\n", String.Empty);
            }
            catch (Exception e)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "AccountModel", $"Error receiving update info from API: {e.Message}, inner: {e.InnerException?.Message}");
                return String.Empty;
            }
        }
        
        /// <summary>
        /// Returns at once; the pjsua call runs later on a pool thread. In pjsua2, true sends a
        /// REGISTER and false unregisters.
        /// </summary>
        public void SetRegistration(bool renew)
        {
            Task.Run(() =>
            {
                // Waits on the shared handle so registration calls run one at a time.
                RegistrationWaitHandle.WaitOne();
                // The pool thread must be registered with the library before it calls into pjsua.
                Connection.LibRegisterThread("");
                LinkedAccount.setRegistration(renew);
            });
        }
    }
}
