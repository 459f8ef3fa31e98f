/*
 * Holds the SIP library endpoint together with the application's accounts, contacts and call
 * history, and acts as the hub between them. The three collections are DynamicData sources that
 * views observe through the Connect methods. One account at a time is current, and switching,
 * creating and deleting accounts all decide which account connects. Contact changes are copied
 * into history entry names and into each account's chats. Audio settings are read from and written
 * to the library's audio device manager. RestartPjsip captures those settings, destroys and
 * recreates the library, then rebuilds every account and applies the captured settings again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using DynamicData;
using DynamicData.Kernel;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using MinoTec.dto;
using MinoTec.Extensions;
using MinoTec.Factories;
using MinoTec.Models.ApplicationState;
using MinoTec.PjsuaClasses;
using MinoTec.Services;
using MinoTec.util;
using Timer = System.Timers.Timer;
using AppSettingsEnums = MinoTec.util.AppSettingsEnums;

namespace MinoTec.Models
{
    /// <summary>
    /// Because it derives from ReactiveObject, the [Reactive] properties raise change notifications
    /// that views can bind to, while the other properties stay plain.
    /// </summary>
    public class EndpointModel : ReactiveObject, IDisposable
    {
        /// <summary>
        /// Static and mutable, so any change made through this list is seen by every instance and
        /// every caller.
        /// </summary>
        public static List<string> defaultAdditionalDnsList = new List<string> { "8.8.8.8", "8.8.4.4" };
        public string PbxHostName { get; set; }
        public string SipHostName { get; set; }
        
        /// <summary>
        /// Only one account is current, and it is the only one connected by CreateAccount,
        /// ChangeAccount and RestartPjsip; it is null after the last account is deleted.
        /// </summary>
        [Reactive] public AccountModel CurrentAccount { get; private set; }
        /// <summary>
        /// Starts true, is cleared once CreateAccount adds an account, and is set again when
        /// DeleteAccount removes the last one.
        /// </summary>
        [Reactive] public bool IsEmptyEndpoint { get; set; }
        
        private const pjmedia_vid_dev_cap VideoCaps = pjmedia_vid_dev_cap.PJMEDIA_VID_DEV_CAP_INPUT_WINDOW | pjmedia_vid_dev_cap.PJMEDIA_VID_DEV_CAP_OUTPUT_WINDOW
                                                      | pjmedia_vid_dev_cap.PJMEDIA_VID_DEV_CAP_OUTPUT_POSITION | pjmedia_vid_dev_cap.PJMEDIA_VID_DEV_CAP_ORIENTATION;
        private const int ClearingTimerIntervalMins = 30;
        private readonly Endpoint _endpoint;
        /// <summary>
        /// Set to true by ChangeAccount before it unregisters an online account; it is reset only
        /// on the path where the old account was not online.
        /// </summary>
        public bool IsInUnregProcess = false;
        /// <summary>
        /// Every read asks the live endpoint, so after a restart it returns the manager of the
        /// recreated library.
        /// </summary>
        public AudDevManager AudDevManager => _endpoint.audDevManager();
        private readonly ICallConnectionService _pjsipConnectionService;
        private readonly IHistoryCallFactory _historyCallFactory;
        

        /// <summary>
        /// Filled by the connection service while it initialises the endpoint, and cleared before
        /// each new initialisation in RestartPjsip so that ids from a destroyed library do not
        /// remain.
        /// </summary>
        public Dictionary<string, int> TransportsNamesToIds;
        
        /// <summary>
        /// An ordered list of history entries with no key, so the same call can appear more than
        /// once.
        /// </summary>
        private readonly SourceList<HistoryCallModel> _historyCalls;
        /// <summary>
        /// Keyed by contact number, so adding a contact with a number that is already stored
        /// replaces the existing entry.
        /// </summary>
        private readonly SourceCache<ContactModel, string> _contactList;
        /// <summary>
        /// Keyed by account Uid; AddOrUpdate with an existing Uid replaces that account.
        /// </summary>
        private readonly SourceCache<AccountModel, string> _accountList;
        private readonly IAccountService _accountService;
        private readonly IPersistenceService _persistenceService;
        
        private VideoPreview _videoPreview;
        private IObservable<long> _historyUpdater;
        /// <summary>
        /// Subscribed in the constructor to a one minute interval that runs UpdateHistoryCalls on a
        /// timer thread.
        /// </summary>
        private readonly IDisposable _historySubscriber;
        
        private Timer _clearingTimer;
        private ToneGenerator _toneGenerator;
        private string _extraDeviceName;
        private string _extraDeviceDriver;
        
        /// <summary>
        /// True only between a successful StartGeneratorTransmit and the next
        /// StopGeneratorTransmit; it gates digit playback.
        /// </summary>
        private bool _isToneGenTransmitting;

        public IObservable<IChangeSet<HistoryCallModel>> ConnectToHistoryCalls() => _historyCalls.Connect();
        public IObservable<IChangeSet<ContactModel, string>> ConnectToContactList() => _contactList.Connect();
        public IObservable<IChangeSet<AccountModel, string>> ConnectToAccountList() => _accountList.Connect();
        
        public string CurrentCallingSound { get; private set; }
        public bool IsSoundEnabled { get; private set; } = true;
        public bool IsAlwaysAnswer { get; private set; }
        public bool IsRestrictingIncomingCalls { get; private set; }
        public AppSettingsEnums.TransportClassEnum TransportClass { get; private set; } = AppSettingsEnums.TransportClassEnum.Recomended;
        
        public SipAudioMediaPlayer MediaPlayer { get; set; } = null;
        public SipAudioMediaPlayer RingbackMediaPlayer { get; set; } = null;
        
        /// <summary>
        /// Holds the output volume read just before each ChangeOutputVolume, or 0 if that read
        /// failed.
        /// </summary>
        public int BeforeMuteSoundVolume { get; private set; }

        /// <summary>
        /// Set in the constructor to the first capture-capable video device, or -1 when no device
        /// qualifies.
        /// </summary>
        [Reactive] public int CurrentCameraIndex { get; private set; } = -1;
        /// <summary>
        /// Holds the MicroVolume value from before the latest ChangeInputVolume; it starts at 0.
        /// </summary>
        public int BeforeMuteMicroVolume { get; private set; }
        public int MicroVolume { get; private set; }

        public IApplicationState AppState { get; }
        [Reactive] public bool IsDtmfEnabled { get; private set; }
        public ToneGenerator Generator => _toneGenerator;
        [Reactive] public ExtraAudioDevice ExtraDevice { get; set; }

        /// <summary>
        /// Creates and starts the library endpoint with its transports, the tone generator and the
        /// account, contact and history lists. Services that are not passed in come from the
        /// locator.
        /// </summary>
        public EndpointModel(IApplicationState appState, IAccountService accountService = null,
            IPersistenceService persistenceService = null, IHistoryCallFactory historyCallFactory = null)
        {
            // Services are resolved before the endpoint is created, so they are available to
            // anything the endpoint setup triggers.
            AppState = appState;
            _accountService = accountService ?? Locator.Current.GetService<IAccountService>();
            _persistenceService = persistenceService ?? Locator.Current.GetService<IPersistenceService>();
            _historyCallFactory = historyCallFactory ?? new HistoryCallFactory();
            _pjsipConnectionService = new CallConnectionServiceImpl();
            PbxHostName = "pbx.win.voip-provider.example";
            SipHostName = "sip.win.voip-provider.example";

            // Each cache needs a key selector, and the key chosen here defines what counts as a
            // duplicate in that cache.
            _accountList = new SourceCache<AccountModel, string>(account => account.Uid);
            _contactList = new SourceCache<ContactModel, string>(contact => contact.ContactNumber);
            _historyCalls = new SourceList<HistoryCallModel>();
            IsEmptyEndpoint = true;

            TransportsNamesToIds = new Dictionary<string, int>();
            // Builds the library endpoint using the default transport class and fills
            // TransportsNamesToIds as the transports are created.
            _endpoint = _pjsipConnectionService.CreateAndInitEndpoint(TransportClass, TransportsNamesToIds);
            _toneGenerator = new ToneGenerator();
            // The generator is created only after the endpoint exists, since it is a library media
            // object.
            _toneGenerator.createToneGenerator();
            CurrentCameraIndex = FindVideoCaptureDeviceIndex();

            _historyUpdater = Observable.Interval(TimeSpan.FromMinutes(1));
            // The subscription fires first after one minute and then once every minute for the
            // life of the object.
            _historySubscriber = _historyUpdater.Subscribe(_ => UpdateHistoryCalls());
        }
        
        /// <summary>
        /// Releases the objects built on the endpoint, which are the current account, the extra
        /// device and the tone generator, before the endpoint itself is stopped.
        /// </summary>
        public void Dispose()
        {
            // An account whose connection ended in an error is left undisposed; any other current
            // account is disposed.
            if (CurrentAccount?.AccountConnectionStatus != AccountConnectionStatusEnum.AccountConnectionError)
                CurrentAccount?.Dispose();

            if (ExtraDevice != null)
            {
                // Closing an opened device comes before disposing it, and the same pattern is used
                // in ApplySettings.
                if (ExtraDevice.isOpened())
                    ExtraDevice.close();
                ExtraDevice.Dispose();
            }
            // Errors from stopping the generator are logged, so Dispose still goes on to dispose
            // the generator and stop the endpoint.
            TryToStopGenerator();
            _toneGenerator.Dispose();
            _pjsipConnectionService.PjsipStop(_endpoint);
        }
        
        /// <summary>
        /// Destroys and recreates the library while keeping the account, contact and history lists,
        /// then reconnects the current account and applies the device settings again.
        /// </summary>
        public void RestartPjsip()
        {
            // A live call is hung up first, because the library that carries it is about to be
            // destroyed.
            if (CurrentAccount?.CurrentCall?.CallState != CallStateEnum.CallEnded)
                CurrentAccount?.HangupCurrentCall();
            CurrentAccount?.LinkedAccount.shutdown();
            foreach (var account in _accountList.Items)
            {
                // Each account's library-side account is disposed; the AccountModel objects stay
                // in the list and are rebuilt with CreateSipAccount after the restart.
                account.LinkedAccount.Dispose();
            }
            // The settings must be captured before libDestroy, because GetCurrentSettings reads
            // device names and drivers from the live audio manager. Fields it does not set, such
            // as IsLogFileEnabled, keep the values a new ApplicationSettingsModel starts with.
            var currentSettings = GetCurrentSettings();
            _toneGenerator.Dispose();
            _endpoint.libDestroy();

            TransportsNamesToIds.Clear();
            
            // References to objects tied to the destroyed library are dropped. Clearing
            // _extraDeviceName lets ApplySettings open the calling device again at the end.
            MediaPlayer = null;
            RingbackMediaPlayer = null;
            ExtraDevice = null;
            _extraDeviceName = null;
            try
            {
                _endpoint.libCreate();
                _pjsipConnectionService.InitEndpoint(_endpoint, TransportsNamesToIds, currentSettings, currentSettings.IsLogFileEnabled,
                    true);
            }
            catch (Exception exception)
            {
                // When init fails with PJLIB_UTIL_EDNSINNSADDR, the map is cleared again and init
                // is retried once on a library created anew, without the system's name servers; a
                // second failure is logged and rethrown. Any other init failure is logged and
                // rethrown.
                if (exception.Message.Contains("PJLIB_UTIL_EDNSINNSADDR"))
                {
                    try
                    {
                        TransportsNamesToIds.Clear();
                        _endpoint.libDestroy();
                        _endpoint.libCreate();
                        _pjsipConnectionService.InitEndpoint(_endpoint, TransportsNamesToIds, currentSettings, currentSettings.IsLogFileEnabled,
                            false);
                    }
                    catch (Exception ex)
                    {
                        Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Error, "AccountModel", ex.Message);
                        throw;
                    }
                }
                else
                {
                    Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Error, "AccountModel", exception.Message);
                    throw;
                }
            }
            // In the library a codec priority of 0 disables that codec, so both speex variants are
            // switched off after every restart.
            var codecs = _endpoint.codecEnum2();
            for(var i = 0; i < codecs.Count; i++)
                if (codecs[i].codecId == "speex/32000/1" || codecs[i].codecId == "speex/16000/1")
                {
                    _endpoint.codecSetPriority(codecs[i].codecId, 0);
                }
            
            _toneGenerator = new ToneGenerator();
            _toneGenerator.createToneGenerator();

            // Every account gets a new library account, but only the current one connects; the
            // others stay offline until they are chosen.
            foreach (var account in _accountList.Items)
            {
                account.CreateSipAccount();
                if (account == CurrentAccount)
                    account.ConnectAccount();
            }
            
            // Restores the devices, VAD, echo cancellation, extra calling device and sound flags
            // captured before the restart.
            ApplySettings(currentSettings);
        }

        /// <summary>
        /// Used by Dispose, where a generator that is not transmitting must not abort the rest of
        /// the shutdown; failures are only logged at Debug level.
        /// </summary>
        private void TryToStopGenerator()
        {
            try
            {
                _toneGenerator.stop();
                _toneGenerator.stopTransmit(AudDevManager.getPlaybackDevMedia());
            }
            catch (Exception ex)
            {
                _endpoint.utilLogWrite((int) LogLevelEnum.Debug, "EndpointModel", 
                    "Error stopping tone generator: " + ex.Message + "\r\nInner: " + ex.InnerException?.Message);
            }
        }

        /// <summary>
        /// Runs every minute from the interval subscription. Doing all updates inside one Edit
        /// means observers receive a single change set for the whole pass.
        /// </summary>
        public void UpdateHistoryCalls()
        {
            _historyCalls.Edit(calls =>
            {
                // Only entries not yet marked as past recompute their displayed time span.
                foreach (var call in calls.Where(call => !call.IsInPast)) 
                    call.UpdateTimeSpan();
                
                // The account name is refreshed unless the target account was removed. An empty
                // Uid is skipped, and a Uid with no matching account sets the name to "".
                foreach(var call in calls.Where(call => !call.IsTargetAccountRemoved))
                    if (call.TargetAccountUid != "")
                        call.TargetAccountName = GetAccountByUid(call.TargetAccountUid)?.NoteName ?? "";
            });
        }

        public void AddCallToHistory(SipCall call, bool isCallIncoming, bool isMakingNotification = false)
        {
            // The factory may return null, and in that case nothing is added to the list and no
            // notification is raised.
            var historyCall = _historyCallFactory.CreateHistoryCall(call, this, isCallIncoming, CultureInfo.DefaultThreadCurrentUICulture);
            if(historyCall != null)
                _historyCalls.Add(historyCall);
            // Only entries created with isMakingNotification set are flagged as missed, and the
            // notification carries the creation time converted to local time.
            if (isMakingNotification && historyCall != null)
            {
                historyCall.MarkedAsMissed = true;
                AppState.CallManager.NotifyAboutMissedCall(historyCall.HistoryCallName,
                    historyCall.CreationDateTime.ToLocalTime());
            }
            // The returned task is not awaited, so the entry is saved in the background while the
            // method returns.
            PersistHistoryCallState(historyCall);
        }

        /// <summary>
        /// The persistence task is not awaited, so the catch sees only exceptions thrown by the
        /// list removal or thrown before DeleteCallAsync returns its task.
        /// </summary>
        public void DeleteHistoryCall(HistoryCallModel historyCall)
        {
            try
            {
                _historyCalls.Remove(historyCall);
                _persistenceService.DeleteCallAsync(historyCall);
            }
            catch (Exception exception)
            {
                _endpoint.utilLogWrite((int) LogLevelEnum.Error, "EndpointModel", "Something wrong with history call deletion " + exception.Message);
            }
        }

        /// <summary>
        /// Clears the missed flag on every history entry; other entry state is left as it is.
        /// </summary>
        public void CheckAndCleanMissedCalls()
        {
            foreach (var call in _historyCalls.Items)
                if (call.MarkedAsMissed) call.MarkedAsMissed = false;
        }

        public async Task PersistHistoryState() => await _persistenceService.PersistHistoryCallsAsync(_historyCalls.Items);
        public async Task PersistHistoryCallState(HistoryCallModel call) => await _persistenceService.PersistHistoryCallStateAsync(call);
            
        /// <summary>
        /// Appends without checking for duplicates, so calling it twice adds the same entries
        /// twice.
        /// </summary>
        public void RestoreHistoryState(IEnumerable<HistoryCallModel> calls) => _historyCalls.AddRange(calls);
        
        /// <summary>
        /// Each delete is started without being awaited, one per entry, before the in-memory list
        /// is emptied.
        /// </summary>
        public void DeleteAllHistoryCalls()
        {
            foreach (var call in _historyCalls.Items)
                _persistenceService.DeleteCallAsync(call);
            _historyCalls.Clear();
        }

        /// <summary>
        /// Stores the previous value before the new one. The 0 to 100 volume is scaled to a level
        /// factor, so 50 becomes 0.5 and 100 becomes 1.0. With no current call only the stored
        /// value changes.
        /// </summary>
        public void ChangeInputVolume(int volume)
        {
            try
            {
                BeforeMuteMicroVolume = MicroVolume;
                MicroVolume = volume;
                CurrentAccount?.CurrentCall?.RemoteAudioMedia?.adjustRxLevel( volume/100f);
            }
            catch (Exception exception)
            {
                _endpoint.utilLogWrite((int) LogLevelEnum.Error, "EndpointModel", "Error changing volume: " + exception.Message);
            }
        }

        /// <summary>
        /// The current device volume is read first and kept in BeforeMuteSoundVolume, and then the
        /// new volume is set on the device.
        /// </summary>
        public void ChangeOutputVolume(int volume)
        {
            try
            {
                BeforeMuteSoundVolume = GetOutputVolume();
                AudDevManager.setOutputVolume((uint)volume, true);   
            }
            catch (Exception exception)
            {
                _endpoint.utilLogWrite((int) LogLevelEnum.Error, "EndpointModel", "Error changing volume: " + exception.Message);
            }
        }

        /// <summary>
        /// Returns the stored value rather than asking the device, so it reflects the last
        /// ChangeInputVolume even when no call was active.
        /// </summary>
        public int GetInputVolume() => MicroVolume;

        /// <summary>
        /// A failed read is logged and reported as 0, which callers cannot tell apart from a real
        /// volume of 0.
        /// </summary>
        public int GetOutputVolume()
        {
            try
            {
                return (int) AudDevManager.getOutputVolume();
            }
            catch (Exception exception)
            {
                _endpoint.utilLogWrite((int) LogLevelEnum.Error, "EndpointModel", "Error getting volume: " + exception.Message);
                return 0;
            }
        }

        public AudioDevInfoVector2 GetAudioDevs() => _endpoint.audDevManager().enumDev2();
        public CodecInfoVector2 GetCodecs() => _endpoint.codecEnum2();

        public VideoDevInfoVector2 GetVideoDevs() => _endpoint.vidDevManager().enumDev2();
        public CodecInfoVector2 GetVideoCodecs() => _endpoint.videoCodecEnum2();

        /// <summary>
        /// The priority is cast to byte, so values outside 0 to 255 wrap. For example, 256 becomes
        /// 0, which disables the codec.
        /// </summary>
        public void SetCodecPriority(string codecId, int priority) => _endpoint.codecSetPriority(codecId, (byte) priority);


        /// <summary>
        /// For now, select first device with encoding/encoding-decoding capabilities
        /// </summary>
        public int FindVideoCaptureDeviceIndex()
        {
            return FindVideoDeviceIndex(dev => dev.dir == pjmedia_dir.PJMEDIA_DIR_ENCODING ||
                                               dev.dir == pjmedia_dir.PJMEDIA_DIR_ENCODING_DECODING);
        }
        
        /// <summary>
        /// For now, select first device with decoding/encoding-decoding capabilities
        /// </summary>
        public int FindVideoRenderDeviceIndex()
        {
            return FindVideoDeviceIndex(dev => dev.dir == pjmedia_dir.PJMEDIA_DIR_DECODING ||
                                               dev.dir == pjmedia_dir.PJMEDIA_DIR_ENCODING_DECODING);
        }

        /// <summary>
        /// Enumerates the devices again on every call and returns the index of the first device
        /// that matches, or -1 when none do or when the list is empty.
        /// </summary>
        private int FindVideoDeviceIndex(Predicate<VideoDevInfo> isCorrectDevice)
        {
            var vidDevs = _endpoint.vidDevManager().enumDev2();
            for (var i = 0; i < vidDevs.Count; i++)
            {
                if(isCorrectDevice(vidDevs[i]))
                    return i;
            }
            return -1;
        }
        
        /// <summary>
        /// Only a device index of 0 is set again; any other selected device is left unchanged.
        /// Errors are logged at Debug level and do not propagate.
        /// </summary>
        public void TryToRestoreAudio()
        {
            try
            {
                if(AudDevManager.getPlaybackDev() == 0)
                    AudDevManager.setPlaybackDev(0);
                if(AudDevManager.getCaptureDev() == 0)
                    AudDevManager.setCaptureDev(0);
            }
            catch (Exception exception)
            {
                _endpoint.utilLogWrite((int) LogLevelEnum.Debug, "EndpointModel", "Error while recapturing devices: " + exception.Message + "\r\ninner: " + exception.InnerException?.Message);
            }
        }

        public void RefreshDevicesList() => AudDevManager.refreshDevs();

        public void HandleLackOfRecordingDevices() => AppState.CallManager.NotifyAboutMicrophoneLack();

        /// <summary>
        /// An account with an existing Uid replaces the stored one. Unlike CreateAccount, this does
        /// not change IsEmptyEndpoint.
        /// </summary>
        public void AddAccountToList(AccountModel account) => _accountList.AddOrUpdate(account);
        
        /// <summary>
        /// A switch is refused while the current account has an incoming call or a call that has
        /// not ended, unless it is being deleted (its calls are already hung up), and when there
        /// is no current account or the target is already current.
        /// </summary>
        public void ChangeAccount(AccountModel account)
        {
            if (CurrentAccount == null || CurrentAccount == account)
                return;
            
            if (CurrentAccount.DisposeStatus != DisposeStatusEnum.InDisposeProcess &&
                (CurrentAccount.IsCallIncoming || (CurrentAccount.CurrentCall != null &&
                                                   CurrentAccount.CurrentCall.CallState !=
                                                   CallStateEnum.CallEnded)))
                return;
            // Registers the calling thread with the library, because this method may run on any
            // thread before it makes library calls.
            LibRegisterThread();
            var oldAccount = CurrentAccount;

            // The new account becomes current and is saved as the default before the old one is
            // unregistered, and the save is not awaited.
            CurrentAccount = account;
            _persistenceService.SetDefaultAccountUidAsync(CurrentAccount.Uid);
            IsInUnregProcess = true;
            try
            {
                // An online old account stops pulling messages and is destroyed before the new one
                // connects. An offline old account is destroyed after the new one connects, and
                // only when it is being disposed.
                if (oldAccount.AccountConnectionStatus == AccountConnectionStatusEnum.AccountOnline)
                {
                    oldAccount.StopPullingMessages();
                    oldAccount.DestroyAccount(true);
                    CurrentAccount.ConnectAccount();
                }
                else
                {
                    IsInUnregProcess = false;
                    CurrentAccount.ConnectAccount();
                    if(oldAccount.DisposeStatus == DisposeStatusEnum.InDisposeProcess)
                        oldAccount.DestroyAccount(true);
                }
            }
            catch (Exception ex)
            {
                _endpoint.utilLogWrite((int) LogLevelEnum.Error, "EndpointModel", "Cannot perform unreg " + ex.Message);
            }
        }

        /// <summary>
        /// Creates the account through the account service. When isDefault is set it becomes
        /// current and connects, and when isPersist is set it is saved with the dto password. In
        /// every case it is then added to or replaces the cache entry.
        /// </summary>
        public AccountModel CreateAccount(AccountDto dto, bool isPersist = false, bool isDefault = false)
        {
            var newAccount = _accountService.CreateAccountFromDto(this, dto, AppState.SipUriCoder,
                AppState.PersistenceService, null);
            
            if (isDefault)
            {
                // The default account is connected before it is added to the list, so observers of
                // the list see it only after the connection has started.
                CurrentAccount = newAccount;
                CurrentAccount.ConnectAccount();
            }
            if (isPersist)
            {
                newAccount.IsPersistent = true;
                PersistAccountState(newAccount, dto.Password);
                if (isDefault)
                {
                    // Saving the default Uid is not awaited, so it can finish after this method
                    // returns.
                    _persistenceService.SetDefaultAccountUidAsync(CurrentAccount.Uid);
                }
            }

            _accountList.AddOrUpdate(newAccount);
            if (_accountList.Count > 0)
                IsEmptyEndpoint = false;
            return newAccount;
        }

        /// <summary>
        /// Awaits each save in turn, so accounts are written one after another and an exception
        /// stops the remaining saves.
        /// </summary>
        public async Task PersistAllPersistentAccounts()
        {
            foreach (var account in _accountList.Items)
            {
                if(account.IsPersistent)
                    await PersistAccountState(account, account.Password);
            }
        }
        
        /// <summary>
        /// Returns false and creates nothing when the list is empty. If no dto matches
        /// activeAccountUid, the first dto becomes the active one, so when uids are unique exactly
        /// one account is created as default and connected. Accounts are created one after another,
        /// on the caller's thread.
        /// </summary>
        public bool RestoreAccountState(IEnumerable<AccountDto> accountDtos, string activeAccountUid)
        {
            var accounts = accountDtos.ToList();
            if (!accounts.Any()) return false;
            // With dto Uids A, B and C: an active Uid of "B" makes B the default, while "X"
            // matches nothing and makes A the default.
            var activeAccount = accounts.FirstOrDefault(x => x.Uid == activeAccountUid) ?? accounts.First();
            foreach (var dto in accounts)
            {
                CreateAccount(dto, true, dto.Uid == activeAccount.Uid);
            }
            return true;
        }

        public async Task PersistAccountState(AccountModel account, string password)
        {
            var dto = new AccountDto(account, password);
            await _persistenceService.PersistAccountStateAsync(dto, password);
        }

        /// <summary>
        /// Returns null when no account has that Uid.
        /// </summary>
        public AccountModel GetAccountByUid(string accountUid) => _accountList.Lookup(accountUid).ValueOrDefault();
        
        public IEnumerable<AccountModel> GetAllAccounts() => _accountList.Items;

        /// <summary>
        /// Handles three cases: the last account is destroyed and the endpoint becomes empty; a
        /// current account among several first hands over to another account; any other account is
        /// destroyed with false. In every case the account is then removed from the list and from
        /// storage.
        /// </summary>
        public void DeleteAccount(AccountModel account)
        {
            // This runs first. ChangeAccount skips its call-in-progress check only when the
            // current account's DisposeStatus is InDisposeProcess.
            account.PrepareToDispose();
            if (_accountList.Count <= 1)
            {
                account.DestroyAccount(true);
                IsEmptyEndpoint = true;
                CurrentAccount = null;
            } else if (account.Uid == CurrentAccount.Uid)
            {
                // The replacement is the first other account in cache order. If ChangeAccount
                // refuses the switch, the deleted account stays current.
                var newAccount = _accountList.Items.First(acc => acc.Uid != account.Uid);
                ChangeAccount(newAccount);
                account.DestroyAccount(true);
            }
            else {
                account.DestroyAccount(false);
            }
            RemoveAccount(account);
            try
            {
                // Not awaited, so the catch sees only exceptions thrown before the deletion task
                // is returned.
                _persistenceService.DeleteAccountAsync(account.Uid);
            }
            catch
            {
                _endpoint.utilLogWrite((int) LogLevelEnum.Error, "EndpointModel", "Account is missing" + Environment.NewLine);
            }
        }

        public void RemoveAccount(AccountModel account) => _accountList.Remove(account);

        /// <summary>
        /// Removing a contact sets the caller name of its history entries back to the bare number,
        /// updates every account's chats, and then deletes the contact from storage without
        /// awaiting.
        /// </summary>
        public void DeleteContact(ContactModel contact)
        {
            _contactList.Remove(contact);
            
            _historyCalls.Edit(calls =>
            {
                var contactCalls = calls.Where(callModel => callModel.CallerNumber == contact.ContactNumber);
                contactCalls.ForEach(historyCall => { historyCall.CallerName = historyCall.CallerNumber; });
            });
            foreach (var account in _accountList.Items)
            {
                account.UpdateChatsForDeletedContact(contact);
            }
            _persistenceService.DeleteContactAsync(contact);
        }

        /// <summary>
        /// An exact lookup by number, so a number written in another format falls back to returning
        /// the number itself.
        /// </summary>
        public string GetContactNameOrNumberByNumber(string number)
        {
            var contactSearchResult = _contactList.Lookup(number);
            if (!contactSearchResult.HasValue)
                return number;
            return contactSearchResult.Value.ContactName;
        }

        /// <summary>
        /// Pushes a new or changed contact name into matching history entries in one Edit, and then
        /// into each account's chats.
        /// </summary>
        private void RefreshContactInfo(ContactModel newContact)
        {
            _historyCalls.Edit(calls =>
            {
                var updatableCalls = calls.Where(callModel => callModel.CallerNumber == newContact.ContactNumber);
                updatableCalls.ForEach(historyCall =>
                {
                    historyCall.ChangeHistoryName(newContact.ContactName);
                });
            });
            foreach (var account in _accountList.Items)
            {
                account.UpdateChats(newContact);
            }
        }
        
        public void AddNewContact(string name, string number)
        {
            // New contacts are built with id 0; because the cache key is the number, adding an
            // existing number replaces that contact.
            var contact = new ContactModel(0, number, name, null);
            AddContact(contact);
        }
        
        /// <summary>
        /// The cache is updated first so that lookups done during the refresh already see the new
        /// name; the save is not awaited.
        /// </summary>
        public void AddContact(ContactModel contact)
        {
            _contactList.AddOrUpdate(contact);
            RefreshContactInfo(contact);
            PersistContactState(contact);
        }

        public void AddContacts(IEnumerable<ContactModel> contacts)
        {
            foreach (var contact in contacts) AddContact(contact);
        }

        /// <summary>
        /// A linear search that returns the number of the first contact with exactly that name in
        /// cache order, or the name itself when none match.
        /// </summary>
        public string GetContactNumberOrNameByName(string name)
        {
            foreach (var contact in _contactList.Items)
            {
                if (contact.ContactName == name) return contact.ContactNumber;
            }
            return name;
        }

        public IEnumerable<ContactModel> GetAllContacts() => _contactList.Items;

        public async Task PersistContactsState() => await _persistenceService.PersistContactsStateAsync(_contactList.Items);

        public async Task PersistContactState(ContactModel contact) =>
            await _persistenceService.PersistContactStateAsync(contact);
        
        /// <summary>
        /// Unlike AddContact, this neither refreshes history names or chats nor saves anything.
        /// </summary>
        public void RestoreContactsState(IEnumerable<ContactModel> contacts) => _contactList.AddOrUpdate(contacts);
        
        /// <summary>
        /// Applies the audio devices, echo cancellation, VAD and extra calling device, then the
        /// sound and answer flags, and finally restarts the audio flow of a live call so the new
        /// devices take effect.
        /// </summary>
        public void ApplySettings(ApplicationSettingsModel settings)
        {
            var audioManager = _endpoint.audDevManager();
            // The first argument is the echo canceller tail in milliseconds: 200 when enabled and
            // 0 to turn it off. GetCurrentSettings reads it back as enabled when the tail is not
            // 0.
            audioManager.setEcOptions((uint)(settings.IsEcEnabled ? 200 : 0), 0);
            

            // A device is changed only when both its name and driver are given. If the lookup
            // fails, -1 is passed on as the device index.
            if (!string.IsNullOrWhiteSpace(settings.Speaker) && !string.IsNullOrWhiteSpace(settings.SpeakerDriver))
            {
                var playbackDev = GetDeviceIndex(audioManager, settings.Speaker, settings.SpeakerDriver);
                audioManager.setPlaybackDev(playbackDev);
            }

            if (!string.IsNullOrWhiteSpace(settings.Microphone) && !string.IsNullOrWhiteSpace(settings.MicrophoneDriver))
            {
                var captureDev = GetDeviceIndex(audioManager, settings.Microphone, settings.MicrophoneDriver);
                audioManager.setCaptureDev(captureDev);
            }
            // VAD is switched once the devices are set: it is skipped while playback is the default.
            SwitchVadState(audioManager, settings.IsVadEnabled);

            // The open extra device is closed and dropped whenever the requested calling device is
            // different from the one it was opened for, including when none is requested.
            if (ExtraDevice != null && settings.CallingDevice != _extraDeviceName)
            {
                if (ExtraDevice.isOpened())
                    ExtraDevice.close();
                ExtraDevice.Dispose();
                ExtraDevice = null;
                _extraDeviceName = null;
            }

            // A separate device is opened only when the calling device differs from the speaker.
            // For example, with speaker "A" and calling device "B" it is created from B's index
            // and the current capture device. If both are "A", no extra device exists.
            if (!string.IsNullOrWhiteSpace(settings.CallingDevice) && !string.IsNullOrWhiteSpace(settings.CallingDeviceDriver)
                && settings.CallingDevice != settings.Speaker && settings.CallingDevice != _extraDeviceName)
            {
                var callingDeviceIndex = GetDeviceIndex(audioManager, settings.CallingDevice, settings.CallingDeviceDriver);
                ExtraDevice = new ExtraAudioDevice(callingDeviceIndex, audioManager.getCaptureDev());
                _extraDeviceName = settings.CallingDevice;
                _extraDeviceDriver = settings.CallingDeviceDriver;
            }
            
            CurrentCallingSound = settings.SoundNamePath;
            IsSoundEnabled = settings.IsSoundEventsEnabled;
            IsAlwaysAnswer = settings.AutoAnswer;
            IsRestrictingIncomingCalls = settings.RestrictIncoming;
            
            // With no current call, or a call that is already disposed, there is no audio flow to
            // restart.
            var currentCall = CurrentAccount?.CurrentCall;
            if (currentCall == null)
                return;
            if (currentCall.IsCallDisposed)
                return;
            CurrentAccount.CurrentCall?.TryStopAudioFlow();
            CurrentAccount.CurrentCall?.TryRestoreAudioFlow();
        }

        /// <summary>
        /// Builds the settings from the live audio manager and the stored flags; ApplySettings and
        /// RestartPjsip take them back as input.
        /// </summary>
        public ApplicationSettingsModel GetCurrentSettings()
        {
            var settings = new ApplicationSettingsModel();
            var audioManager = _endpoint.audDevManager();

            var playbackDevice = GetAudioDevInfo(audioManager, audioManager.getPlaybackDev());
            if (playbackDevice != null)
            {
                // When an extra device is open, the calling device is reported as that device;
                // otherwise it is the playback device.
                settings.CallingDevice = ExtraDevice != null ? _extraDeviceName : playbackDevice.name;
                settings.CallingDeviceDriver = ExtraDevice != null ? _extraDeviceDriver : playbackDevice.driver;
                settings.Speaker = playbackDevice.name;
                settings.SpeakerDriver = playbackDevice.driver;
                // VAD and echo state are filled in only when the playback device info could be
                // read, and otherwise keep their initial values.
                settings.IsVadEnabled = IsVadEnabled(audioManager);
                settings.IsEcEnabled = audioManager.getEcTail() != 0;
            }

            var captureDevice = GetAudioDevInfo(audioManager, audioManager.getCaptureDev());
            if (captureDevice != null)
            {
                settings.Microphone = captureDevice.name;
                settings.MicrophoneDriver = captureDevice.driver;
            }

            settings.SoundNamePath = CurrentCallingSound;
            settings.IsSoundEventsEnabled = IsSoundEnabled;
            settings.RestrictIncoming = IsRestrictingIncomingCalls;
            settings.AutoAnswer = IsAlwaysAnswer;

            return settings;
        }

        public void ChangeDtmfStatus() => IsDtmfEnabled = !IsDtmfEnabled;

        /// <summary>
        /// Starts a preview from the camera at CurrentCameraIndex, which may be -1; any failure is
        /// logged at Debug level and not raised.
        /// </summary>
        public void ShowVideo()
        {
            try
            {
                _videoPreview = new VideoPreview(CurrentCameraIndex);
                _videoPreview.start(new VideoPreviewOpParam
                {
                    windowFlags = 3
                });
            }
            catch(Exception)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "EndpointModel", "Cannot start video preview");
            }
            
        }

        /// <summary>
        /// Safe to call when no preview exists, because of the null checks; the field is cleared so
        /// a later ShowVideo starts a new preview.
        /// </summary>
        public void CloseVideo()
        {
            try
            {
                _videoPreview?.stop();
                _videoPreview?.Dispose();
                _videoPreview = null;
            }
            catch (Exception)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "EndpointModel", "Cannot stop video preview");
            }
        }

        /// <summary>
        /// Returns null on failure, and GetCurrentSettings then leaves the related fields unset.
        /// </summary>
        private AudioDevInfo GetAudioDevInfo(AudDevManager audioManager, int dev)
        {
            try
            {
                return audioManager.getDevInfo(dev);
            }
            catch (Exception exception)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Error, "EndpointModel", "Error getting info " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Reports false when the state cannot be read, the same as when VAD is off.
        /// </summary>
        private static bool IsVadEnabled(AudDevManager audioManager)
        {
            try
            {
                return audioManager.getVad();
            }
            catch (Exception exception)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "EndpointModel", "Cannot get VAD state:\r\n" + 
                                                                    exception.Source + ":" + exception.Message + "\r\n" + 
                                                                    exception.InnerException?.Source + ":" + exception.InnerException?.Message);
                return false;
            }
        }
        
        private static void SwitchVadState(AudDevManager audioManager, bool enable)
        {
            // When the playback device index is -2, the VAD state is left unchanged.
            if (audioManager.getPlaybackDev() == -2) return;
            try
            {
                audioManager.setVad(enable);
            }
            catch (Exception exception)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "EndpointModel", "Cannot change VAD state:\r\n" + 
                                                                    exception.Source + ":" + exception.Message + "\r\n" + 
                                                                    exception.InnerException?.Source + ":" + exception.InnerException?.Message);
            }
            
        }
        
        /// <summary>
        /// The library lookup takes the driver before the name; a failed lookup is logged and gives
        /// -1.
        /// </summary>
        private static int GetDeviceIndex(AudDevManager audioManager, string name, string driver)
        {
            try
            {
                return audioManager.lookupDev(driver, name);
            }
            catch (Exception exception)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Error, "EndpointModel", $"Cannot get device {driver}:{name}, thrown: " + exception.Message);
                return -1;
            }
        }
        
        /// <summary>
        /// Connects the tone generator to the playback device's media so tones are heard locally.
        /// The flag is set only when this succeeds, and a failure is logged at Debug level.
        /// </summary>
        public void StartGeneratorTransmit()
        {
            try
            {
                _toneGenerator.startTransmit(
                    AudDevManager.getPlaybackDevMedia());
                _isToneGenTransmitting = true;
            }
            catch (Exception ex)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug,
                    "CallModel",
                    "Error creating tone gen, " + ex.Message + ", inner: " + ex.InnerException?.Message);
            }
        }

        /// <summary>
        /// Does nothing unless StartGeneratorTransmit has succeeded since the last stop; each digit
        /// is queued as one tone.
        /// </summary>
        public void PlayDigitToLoopbackDevice(string digit)
        {
            if (!_isToneGenTransmitting) return;
                var tones = new ToneDescVector {GenerateToneDescFromDigit(digit)};
                _toneGenerator.play(tones);
        }
        
        /// <summary>
        /// The flag is cleared before the library calls, so if stopping throws, the generator still
        /// counts as not transmitting.
        /// </summary>
        public void StopGeneratorTransmit()
        {
            if (!_isToneGenTransmitting) return;
            _isToneGenTransmitting = false;
            _toneGenerator.stop();
            _toneGenerator.stopTransmit(AudDevManager.getPlaybackDevMedia());
        }

        /// <summary>
        /// Maps a keypad character to a low and high frequency pair from the standard dual-tone
        /// keypad grid. For example, "5" gives 770 and 1336 Hz. Any other input, including the
        /// empty string, gets the pair for "1". Each tone lasts 80 ms and is followed by 80 ms of
        /// silence.
        /// </summary>
        private static ToneDesc GenerateToneDescFromDigit(string digit)
        {
            short low;
            short high;
            switch (digit)
            {
                case "1":
                    low = 697;
                    high = 1209;
                    break;
                case "*":
                    low = 941;
                    high = 1209;
                    break;
                case "0":
                    low = 941;
                    high = 1336;
                    break;
                case "#":
                    low = 941;
                    high = 1477;
                    break;
                case "7":
                    low = 852;
                    high = 1209;
                    break;
                case "8":
                    low = 852;
                    high = 1336;
                    break;
                case "9":
                    low = 852;
                    high = 1477;
                    break;
                case "4":
                    low = 770;
                    high = 1209;
                    break;
                case "5":
                    low = 770;
                    high = 1336;
                    break;
                case "6":
                    low = 770;
                    high = 1477;
                    break;
                case "3":
                    low = 697;
                    high = 1477;
                    break;
                case "2":
                    low = 697;
                    high = 1336;
                    break;
                default:
                    low = 697;
                    high = 1209;
                    break;
            }

            return new ToneDesc
            {
                flags = 0,
                freq1 = high,
                freq2 = low,
                on_msec = 80,
                off_msec = 80,
                volume = 0
            };
        }

        /// <summary>
        /// Only the prefix is checked: "sip..." becomes SipHostName, "pbx..." becomes PbxHostName,
        /// and any other server is left unchanged. A null Server throws.
        /// </summary>
        public void CheckAndRepairServer(AccountDto accountDto)
        {
            if (accountDto.Server.StartsWith("sip"))
                accountDto.Server = SipHostName;
            else if (accountDto.Server.StartsWith("pbx"))
                accountDto.Server = PbxHostName;
        }
        
        public void HandleIpChange()
        {
            // Asks the library to restart its listener after the network address changes, using a
            // restart delay of 10.
            var ipChangeParam = new IpChangeParam { restartListener = true, restartLisDelay = 10};
            _endpoint.handleIpChange(ipChangeParam);
        }
        
        /// <summary>
        /// Does nothing when there is no endpoint or the thread is already registered. Otherwise
        /// the thread id is appended to the name, so "" on managed thread 7 becomes "thread_id_7".
        /// </summary>
        public void LibRegisterThread(string name = "")
        {
            if (_endpoint == null || _endpoint.libIsThreadRegistered())
                return;
            name += string.Format ("thread_id_{0}", Thread.CurrentThread.ManagedThreadId);
            _endpoint.libRegisterThread(name);
        }
    }
}
