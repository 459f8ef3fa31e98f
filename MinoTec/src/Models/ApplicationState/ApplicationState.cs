/*
 * Holds the application-wide state of a SIP phone and links the tray menu and main window to the
 * SIP endpoint. The constructor creates the EndpointModel and the call, account, contact, history
 * and chat managers, passing each of them this object. It then derives read-only properties from
 * the endpoint's current account, so other code reads CurrentAccount, CallState and the like here.
 * Tray menu items for accounts sit at the top of the menu and are matched to accounts by SIP user
 * name when they are added, checked or removed. Account changes also start an update check, which
 * saves an update manifest to disk and passes it to AutoUpdater.NET.
 */
using DynamicData;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Forms;
using System.Xml;
using MinoTec.Localization;
using MinoTec.Models.ApplicationState.UtilServices;
using MinoTec.Services;
using MinoTec.util;
using MinoTec.util.AppSettingsEnums;
using MinoTec.util.Windows;

namespace MinoTec.Models.ApplicationState
{
    public class ApplicationState : ReactiveObject, IApplicationState
    {
        /// <summary>
        /// Can be set only once, through MainWindowViewModel; the browser-call and second-instance
        /// callbacks use it to show the window.
        /// </summary>
        private MainWindowViewModel _mainWindowViewModel;
        private readonly ObservableAsPropertyHelper<AccountModel> _currentAccount;
        private readonly ObservableAsPropertyHelper<CallStateEnum> _callState;
        private readonly ObservableAsPropertyHelper<AccountConnectionStatusEnum> _accountState;
        private readonly ObservableAsPropertyHelper<bool> _isCallIncoming;
        private readonly ObservableAsPropertyHelper<bool> _isDtmfEnabled;
        private bool _isLogFileEnabled;
        private readonly string CURRENT_VERSION_TYPE;
        private bool _isChangingNetwork;
        private string _outgoingNumber;
        private bool _isLoading;
        private string _telBrowserNumber;
        private System.Version _newestAppVersion;
        private int _missedCallsCount;
        private int _missedMsgCount;
        private bool _isProcessDuplicated;
        private ObservableAsPropertyHelper<bool> _isCameraPresent;
        private ObservableAsPropertyHelper<string> _currentAccountBalance;

        /// <summary>
        /// Builds the endpoint and the five managers, and follows the endpoint's current account
        /// for the account, call and balance states. Services that are not passed in come from the
        /// locator.
        /// </summary>
        public ApplicationState(ToolStripItemCollection notifyIconList, IPersistenceService persistenceService = null,
            ISipUriCoder sipUriCoder = null, IAccountService accountService = null, IHttpService httpService = null,
            IFileService fileService = null, NotifyIcon notifyIcon = null)
        {
            NotifyIconList = notifyIconList;
            AppNotifyIcon = notifyIcon;
            // An explicit argument wins; a null argument falls back to the service registered in
            // the Splat locator, which returns null if nothing is registered.
            PersistenceService = persistenceService ?? Locator.Current.GetService<IPersistenceService>();
            SipUriCoder = sipUriCoder ?? Locator.Current.GetService<ISipUriCoder>();
            AccountService = accountService ?? Locator.Current.GetService<IAccountService>();
            HttpService = httpService ?? Locator.Current.GetService<IHttpService>();
            FileService = fileService ?? Locator.Current.GetService<IFileService>();
            EnteredNumbers = new SourceList<string>();
            ReregistrationTimer = new System.Timers.Timer();

            // The endpoint must exist before the WhenAnyValue chains below, because they observe
            // ApplicationEndpoint.CurrentAccount; every manager reaches shared state through the
            // instance it is given.
            ApplicationEndpoint = new EndpointModel(this, AccountService, PersistenceService);
            CallManager = new ApplicationCallManager(this, SipUriCoder);
            AccountManager = new ApplicationAccountManager(this, PersistenceService);
            ContactManager = new ApplicationContactManager(this, PersistenceService);
            HistoryManager = new ApplicationHistoryManager(this, PersistenceService);
            ChatManager = new ApplicationChatManager(this, SipUriCoder, PersistenceService);

            // The helpers follow the endpoint's account rather than this object's own notifications,
            // so a change raised here on one thread never waits for one raised on another.
            var currentAccount = this.WhenAnyValue(x => x.ApplicationEndpoint.CurrentAccount);
            _currentAccount = currentAccount.ToProperty(this, x => x.CurrentAccount);
            // There are two Switch stages, one for the account and one for the call. When the
            // account changes, the old account's CurrentCall subscription is dropped, and when the
            // call changes, the old call's state stream is dropped. A null account and a null call
            // both yield CallEnded, which is also the initial value.
            _callState = currentAccount
                .Select(acc => acc == null
                    ? Observable.Return<CallModel>(null)
                    : acc.WhenAnyValue(x => x.CurrentCall))
                .Switch()
                .Select(call => call == null
                    ? Observable.Return(CallStateEnum.CallEnded)
                    : call.WhenAnyValue(x => x.CallState))
                .Switch()
                .ToProperty(this, x => x.CallState, CallStateEnum.CallEnded);
            // Switch drops the previous account's status stream, so a replaced account can no
            // longer overwrite the status; with no account the status reads AccountUnknown.
            _accountState = currentAccount
                .Select(acc => acc == null
                    ? Observable.Return(AccountConnectionStatusEnum.AccountUnknown)
                    : acc.WhenAnyValue(x => x.AccountConnectionStatus))
                .Switch()
                .ToProperty(this, x => x.AccountState);
            // With no account, no call counts as incoming.
            _isCallIncoming = currentAccount
                .Select(acc => acc == null ? Observable.Return(false) : acc.WhenAnyValue(x => x.IsCallIncoming))
                .Switch()
                .ToProperty(this, x => x.IsCallIncoming);
            // With no account selected, the balance and CurrentAccountBalance are null.
            _currentAccountBalance = currentAccount
                .Select(acc => acc == null ? Observable.Return<string>(null) : acc.WhenAnyValue(x => x.CurrentBalance))
                .Switch()
                .ToProperty(this, x => x.CurrentAccountBalance);
            _isDtmfEnabled = this.WhenAnyValue(x => x.ApplicationEndpoint.IsDtmfEnabled)
                .ToProperty(this, x => x.IsDtmfEnabled);
            // A negative camera index counts as no camera, e.g. -1 gives false and 0 gives true.
            _isCameraPresent = this.WhenAnyValue(x => x.ApplicationEndpoint.CurrentCameraIndex)
                .Select(index => index >= 0)
                .ToProperty(this, x => x.IsCameraPresent);

            // Every address change reported by the OS reapplies DNS servers and may re-register
            // the account; see OnNetWorkAddressChanged.
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetWorkAddressChanged;
            // WhenAnyValue emits the current value on subscribe, so this runs once during
            // construction and again on every account switch. Each run refreshes the tray check
            // marks and checks for updates.
            currentAccount.Subscribe(acc =>
            {
                CheckCurrentAccountInTray(acc);
                OnAccountChangedCheckUpdates(acc);
            });
            // Setting TelBrowserNumber to a non-blank value places a call. OnCallBrowserWithParams
            // clears it afterwards, and this filter drops the resulting empty value.
            this.WhenAnyValue(x => x.TelBrowserNumber)
                .Where(number => !string.IsNullOrWhiteSpace(number))
                .Subscribe(OnCallBrowserWithParams);
            // Each time the state becomes CallEnded, the outgoing number is cleared. This includes
            // the initial CallEnded emitted on subscribe.
            this.WhenAnyValue(x => x.CallState)
                .Where(state => state == CallStateEnum.CallEnded)
                .Subscribe(OnCallEnded);
            // The initial false reaches OnSecondAppStarted too, which ignores it; only true has an
            // effect.
            this.WhenAnyValue(x => x.IsSecondAppStarted).Subscribe(OnSecondAppStarted);
        }

        public EndpointModel ApplicationEndpoint { get; private set; }
        public MainWindowViewModel MainWindowViewModel
        {
            get => _mainWindowViewModel;
            set
            {
                // Once a non-null view model is stored, later assignments are ignored.
                if (_mainWindowViewModel == null)
                {
                    _mainWindowViewModel = value;
                }
            }
        }

        public AccountModel CurrentAccount => _currentAccount.Value;
        public CallStateEnum CallState => _callState.Value;
        public AccountConnectionStatusEnum AccountState => _accountState.Value;
        public bool IsCallIncoming => _isCallIncoming.Value;
        public bool IsDtmfEnabled => _isDtmfEnabled.Value;
        public bool IsSoundEffectsEnabled { get; set; }
        public bool IsTransferWindowOpened { get; set; }
        public bool IsConferenceWindowOpened { get; set; }
        public bool IsNewMessageWindowOpened { get; set; }
        public System.Timers.Timer ReregistrationTimer { get; }
        public IAccountService AccountService { get; }
        public IPersistenceService PersistenceService { get; }
        public ISipUriCoder SipUriCoder { get; }
        public IHttpService HttpService { get; }
        public IFileService FileService { get; }

        public bool IsCameraPresent
        {
            get => _isCameraPresent?.Value ?? false;
            set => throw new Exception("Never call the setter of an ObservabeAsPropertyHelper property.");
        }

        public ToolStripItemCollection NotifyIconList { get; }

        /// <summary>
        /// Read live from the endpoint on each access; no value is cached here.
        /// </summary>
        public int CurrentAudioVolume => ApplicationEndpoint.GetOutputVolume();
        public int CurrentMicroVolume => ApplicationEndpoint.GetInputVolume();

        public ApplicationCallManager CallManager { get; }
        public ApplicationAccountManager AccountManager { get; }
        public ApplicationContactManager ContactManager { get; }
        public ApplicationHistoryManager HistoryManager { get; }
        public ApplicationChatManager ChatManager { get; }

        [Reactive]
        public string OutgoingNumber
        {
            get => _outgoingNumber;
            // RaiseAndSetIfChanged notifies only on a real change, so assigning the same number
            // twice raises one notification.
            set => this.RaiseAndSetIfChanged(ref _outgoingNumber, value);
        }

        public string IncomingCallSound { get; private set; }
        public bool IsAnswerWindowRandomPos { get; private set; }
        public SourceList<string> EnteredNumbers { get; }
        public bool IsLogFileEnabled
        {
            get => _isLogFileEnabled;
            set => _isLogFileEnabled = value;
        }
        public NotifyIcon AppNotifyIcon { get; }
        public BalloonTipType LastBalloonTipType { get; set; }

        public string CurrentAccountBalance => _currentAccountBalance?.Value;

        [Reactive]
        public bool IsLoading
        {
            get => _isLoading;
            set => this.RaiseAndSetIfChanged(ref _isLoading, value);
        }

        [Reactive]
        public string TelBrowserNumber
        {
            get => _telBrowserNumber;
            // Notification needs a change, so the same number can start a second call only after
            // OnCallBrowserWithParams has reset the property to empty.
            set => this.RaiseAndSetIfChanged(ref _telBrowserNumber, value);
        }

        [Reactive]
        public System.Version NewestAppVersion
        {
            get => _newestAppVersion;
            // Set only by CheckAndInstallUpdates, from the version field of the update reply.
            private set => this.RaiseAndSetIfChanged(ref _newestAppVersion, value);
        }

        public bool IsAutoAnswerActive => ApplicationEndpoint.IsAlwaysAnswer;

        [Reactive]
        public int MissedCallsCount
        {
            get => _missedCallsCount;
            set => this.RaiseAndSetIfChanged(ref _missedCallsCount, value);
        }

        [Reactive]
        public int MissedMsgCount
        {
            get => _missedMsgCount;
            set => this.RaiseAndSetIfChanged(ref _missedMsgCount, value);
        }

        [Reactive]
        public bool IsSecondAppStarted
        {
            get => _isProcessDuplicated;
            // Setting this to true asks this instance to show its main window. OnSecondAppStarted
            // resets it to false, so the next true is again a change.
            set => this.RaiseAndSetIfChanged(ref _isProcessDuplicated, value);
        }

        public ExtraAudioDevice CallingDevice => ApplicationEndpoint.ExtraDevice;

        public void ChangeMicroVolume(int newVolume)
        {
            ApplicationEndpoint.ChangeInputVolume(newVolume);
        }

        public void MuteAudioVolume()
        {
            // Muting writes level 0; the matching unmute reads the level back from the endpoint.
            ChangeAudioVolume(0);
        }

        public void MuteMicroVolume()
        {
            ChangeMicroVolume(0);
        }

        public void UnmuteAudioVolume()
        {
            // Restores the level held by the endpoint in BeforeMuteSoundVolume; this class keeps
            // no pre-mute level of its own.
            ChangeAudioVolume(ApplicationEndpoint.BeforeMuteSoundVolume);
        }

        public void UnmuteMicroVolume()
        {
            // Restores the level held by the endpoint in BeforeMuteMicroVolume.
            ChangeMicroVolume(ApplicationEndpoint.BeforeMuteMicroVolume);
        }

        public void ChangeAudioVolume(int newVolume)
        {
            ApplicationEndpoint.ChangeOutputVolume(newVolume);
        }

        public bool RestrictedIncoming { get; private set; }

        public void ApplySettings(ApplicationSettingsModel settings)
        {
            // The endpoint applies its part first. The remaining values are copied here and read
            // later through properties such as RestrictedIncoming and IncomingCallSound.
            ApplicationEndpoint.ApplySettings(settings);
            IsAnswerWindowRandomPos = settings.IsRandomAnswerWindowPosEnabled;
            IsLogFileEnabled = settings.IsLogFileEnabled;
            IncomingCallSound = settings.SoundNamePath;
            IsSoundEffectsEnabled = settings.IsSoundEventsEnabled;
            RestrictedIncoming = settings.RestrictIncoming;
        }

        public void RestoreToolbarAccounts()
        {
            // Each account is inserted at index 0, so after a restore the tray lists the accounts
            // above all other items, in reverse GetAllAccounts order.
            foreach (var account in ApplicationEndpoint.GetAllAccounts())
            {
                AddNewAccountToToolbar(account);
            }
        }

        public void AddNewAccountToToolbar(AccountModel account)
        {
            // The item text is the SIP user name, which is also the key used later to find, check
            // and remove the item; the click handler takes the first account with a matching name.
            var newItem = new ToolStripMenuItem(account.SipUserName);
            newItem.Click += (sender, args) =>
            {
                // Clicking the already-checked item, or a sender of another type, does nothing, so
                // reselecting the current account never calls ChangeAccount.
                if (!(sender is ToolStripMenuItem currentAccountItem) || currentAccountItem.Checked)
                {
                    return;
                }

                var selectedAcc = ApplicationEndpoint.GetAllAccounts().FirstOrDefault(x => x.SipUserName == currentAccountItem.Text);
                if (selectedAcc != null)
                {
                    // Changing the account fires the CurrentAccount stream, and its subscriber
                    // re-checks the tray items, so the handler never sets Checked itself.
                    ApplicationEndpoint.ChangeAccount(selectedAcc);
                }
            };
            // Index 0 keeps account items at the top of the menu, which CheckCurrentAccountInTray
            // relies on when it scans only the first N items.
            NotifyIconList.Insert(0, newItem);
        }

        private string XmlDocumentToString(XmlDocument xml)
        {
            using (StringWriter sw = new StringWriter())
            {
                using (XmlWriter xw = XmlWriter.Create(sw))
                {
                    xml.WriteTo(xw);
                    // Flushing before reading the builder makes sure output buffered in the
                    // XmlWriter is in the returned string.
                    xw.Flush();
                    return sw.GetStringBuilder().ToString();
                }
            }
        }

        public async Task CheckAndInstallUpdates()
        {
            // With no account there is no account data to request update info with, so the check
            // is skipped; the next account change calls this again.
            if (CurrentAccount == null)
            {
                return;
            }
            try
            {
                // A null or empty reply means there is no update info, and the check ends without
                // an error.
                var stringResult = await CurrentAccount.GetUpdateInfoWithAccountData();
                if (string.IsNullOrEmpty(stringResult))
                {
                    return;
                }
                // The reply is read as a flat string map. Version.Parse throws on a malformed
                // version value, which ends the check in the catch.
                var dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(stringResult);
                if (dict.ContainsKey("version"))
                {
                    NewestAppVersion = System.Version.Parse(dict["version"]);
                }

                var xmlString = XmlDocumentToString(JsonConvert.DeserializeXmlNode(stringResult, "item"));
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Solnemex\\SolnemexUpdate.xml");
                File.WriteAllText(path, xmlString);
                AutoUpdaterDotNET.AutoUpdater.Start($"file:///{path.Replace('\\', '/')}", Assembly.GetExecutingAssembly());
            }
            catch (Exception ex)
            {
                // Any failure in the request, parsing or file write is only printed to the
                // console, so callers never see an exception.
                Console.WriteLine(ex.Message);
            }
        }

        public void DeleteAccountFromToolbar(AccountModel account)
        {
            // The loop stops right after Remove, because changing the collection would invalidate
            // the running enumerator; only the first item with matching text is removed.
            foreach (var item in NotifyIconList)
            {
                var account_item = item as ToolStripMenuItem;
                // The as cast yields null for items that are not menu items, and the
                // null-conditional skips them.
                if (account_item?.Text == account.SipUserName)
                {
                    NotifyIconList.Remove(account_item);
                    break;
                }
            }
        }

        public async Task RestoreSettings(ApplicationSettingsModel settings = null)
        {
            try
            {
                // A settings object passed in replaces the stored one, but codecs are always read
                // from persistence.
                var appSettings = settings ?? await PersistenceService.RestoreSettings();
                var codecs = await PersistenceService.RestoreCodecs();
                // Null settings skip ApplySettings, but codecs are still applied; null codecs end
                // the method.
                if (appSettings != null) ApplySettings(appSettings);
                if (codecs == null) return;
                foreach (var codec in codecs)
                {
                    ApplicationEndpoint.SetCodecPriority(codec.Id, codec.Priority);
                }
            }
            catch (Exception e)
            {
                // The failure is printed and swallowed, and any settings applied before it stay in
                // effect.
                Console.WriteLine("Error! While restoring app settings: " + e.Message);
            }
        }

        public bool CheckIfStartupActive()
        {
            return FileService.IsStartupActive();
        }

        public void ActivateStartup()
        {
            // Checking first keeps repeated calls from creating the startup entry twice.
            if (!CheckIfStartupActive()) FileService.CreateStartup("");
        }

        public void DeactivateStartup()
        {
            if (CheckIfStartupActive()) FileService.DeleteStartup();
        }

        public void StopConnection()
        {
            ApplicationEndpoint.Dispose();
        }

        public void DeleteOldestSavedCall()
        {
            // Removes the entry at index 0; an empty list is left as it is.
            if (EnteredNumbers.Count > 0)
                EnteredNumbers.RemoveAt(0);
        }

        public void RefreshAllDevs()
        {
            ApplicationEndpoint.RefreshDevicesList();
        }

        public void RestoreAudio()
        {
            ApplicationEndpoint.TryToRestoreAudio();
        }

        private void CheckCurrentAccountInTray(AccountModel acc)
        {
            // Runs on RxApp.MainThreadScheduler, so the tray items are changed on the UI thread
            // whatever thread raised the account change.
            Observable.Start(() =>
            {
                // A null account leaves the current check marks unchanged.
                if (acc == null)
                {
                    return;
                }

                // Only the first accountsCount items are visited, because account items are
                // inserted at the top. Example: with 2 accounts and items [B, A, other, other], B
                // and A are checked or unchecked, and the loop stops before the third item.
                var accountsCount = ApplicationEndpoint.GetAllAccounts().Count();
                var iterationCount = 0;
                foreach (var item in NotifyIconList)
                {
                    if (iterationCount >= accountsCount)
                    {
                        break;
                    }
                    if (!(item is ToolStripItem toolItem))
                    {
                        continue;
                    }

                    // The item whose text equals the account's SIP user name is checked, and each
                    // other visited menu item is unchecked.
                    if (toolItem.Text == acc.SipUserName
                        && toolItem is ToolStripMenuItem toolMenuItem)
                    {
                        toolMenuItem.Checked = true;
                    }
                    else if (toolItem is ToolStripMenuItem menuItem)
                    {
                        menuItem.Checked = false;
                    }
                    iterationCount++;
                }
            }, RxApp.MainThreadScheduler);
        }

        private void OnNetWorkAddressChanged(object sender, EventArgs args)
        {
            try
            {
                // Reads the system's current DNS servers after any address change and hands them
                // to NetworkHelper.
                var dnss = NetworkHelper.GetSystemDnsIps();
                if (dnss.Count > 14)
                {
                    // 14 is a max number of DNS servers in NetworkHelper.cs library
                    dnss = dnss.Take(14).ToList();
                }
                NetworkHelper.setDns(dnss.ToArray(), dnss.Count);

                // Re-registration is skipped when there is no account or the account is in offline
                // mode.
                if (CurrentAccount != null && !CurrentAccount.IsOfflineMode)
                {
                    AccountManager.ReregisterAccount(null);
                }
            }
            catch (Exception ex)
            {
                // Errors go to the SIP library's log at debug level; if instance() returns null,
                // the error is dropped.
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "NetworkAddressChanged", "Error changing IP: " + ex.Message);
            }
        }

        /// <summary>
        /// This is async void because it runs as an Rx subscriber. CheckAndInstallUpdates catches
        /// its own errors, and it reads CurrentAccount instead of acc.
        /// </summary>
        private async void OnAccountChangedCheckUpdates(AccountModel acc)
        {
            await CheckAndInstallUpdates();
        }

        private void OnCallBrowserWithParams(string num)
        {
            // Shows the main window with the dialpad before dialing, which requires
            // MainWindowViewModel to have been set.
            _mainWindowViewModel.ShowMainWindowWithDialpad();
            string newCall = TextFilter.FilterNonValidCharsInNumber(num);
            // The SIP library needs every thread that calls into it to be registered. This
            // callback runs on whatever thread set TelBrowserNumber, so that thread is registered
            // first, under a name that includes the number.
            if (!Endpoint.instance().libIsThreadRegistered())
            {
                Endpoint.instance().libRegisterThread("Calling thread " + newCall);
            }
            CallManager.MakeCall(newCall, "", null);
            TelBrowserNumber = string.Empty;
        }

        private void OnCallEnded(CallStateEnum state)
        {
            OutgoingNumber = string.Empty;
        }

        private void OnSecondAppStarted(bool isStarted)
        {
            if (!isStarted) return;
            // The flag is reset first, so a later true is again a change. The resulting false
            // notification comes back into this method and returns at the guard.
            IsSecondAppStarted = false;
            // ShowMainWindow is queued on the UI scheduler instead of running on the thread that
            // raised the signal.
            Observable.Start(MainWindowViewModel.ShowMainWindow, RxApp.MainThreadScheduler);
        }
    }
}
