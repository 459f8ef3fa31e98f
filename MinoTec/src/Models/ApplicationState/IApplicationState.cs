/*
 * Holds the application-wide state that views, view models and the endpoint share. It exposes the
 * endpoint, the current account, call and registration status, the services and the call, account,
 * contact, history and chat managers, audio volumes and the tray icon. It also offers operations
 * for volume, settings, toolbar accounts, startup and updates. It extends IReactiveObject, so an
 * implementation can raise property-change notifications that bound views follow.
 */
using System.Threading.Tasks;
using System.Windows.Forms;
using DynamicData;
using ReactiveUI;
using MinoTec.Models.ApplicationState.UtilServices;
using MinoTec.Services;
using MinoTec.util;

namespace MinoTec.Models.ApplicationState
{
    /// <summary>
    /// What the views, view models and the endpoint use of the application state.
    /// </summary>
    public interface IApplicationState : IReactiveObject
    {
        EndpointModel ApplicationEndpoint { get; }
        MainWindowViewModel MainWindowViewModel { get; set; }
        AccountModel CurrentAccount { get; }
        CallStateEnum CallState { get; }
        AccountConnectionStatusEnum AccountState { get; }
        bool IsCallIncoming { get; }
        bool IsDtmfEnabled { get; }
        bool IsSoundEffectsEnabled { get; set; }
        bool IsTransferWindowOpened { get; set; }
        bool IsConferenceWindowOpened { get; set; }
        bool IsNewMessageWindowOpened { get; set; }
        System.Timers.Timer ReregistrationTimer { get; }
        IAccountService AccountService { get; }
        IPersistenceService PersistenceService { get; }
        ISipUriCoder SipUriCoder { get; }
        IHttpService HttpService { get; }
        IFileService FileService { get; }
        bool IsCameraPresent { get; }
        ToolStripItemCollection NotifyIconList { get; }
        int CurrentAudioVolume { get; }
        int CurrentMicroVolume { get; }
        ApplicationCallManager CallManager { get; }
        ApplicationAccountManager AccountManager { get; }
        ApplicationContactManager ContactManager { get; }
        ApplicationHistoryManager HistoryManager { get; }
        ApplicationChatManager ChatManager { get; }
        string OutgoingNumber { get; set; }
        string IncomingCallSound { get; }
        bool IsAnswerWindowRandomPos { get; }
        /// <summary>
        /// A DynamicData source list, so subscribers can observe numbers being added and removed
        /// through its Connect stream instead of reading its items again.
        /// </summary>
        SourceList<string> EnteredNumbers { get; }
        bool IsLogFileEnabled { get; set; }
        NotifyIcon AppNotifyIcon { get; }
        BalloonTipType LastBalloonTipType { get; set; }
        string CurrentAccountBalance { get; }
        bool IsLoading { get; set; }
        string TelBrowserNumber { get; set; }
        System.Version NewestAppVersion { get; }
        bool IsAutoAnswerActive { get; }
        /// <summary>
        /// Missed calls and missed messages are counted separately, and callers can set each count
        /// directly.
        /// </summary>
        int MissedCallsCount { get; set; }
        int MissedMsgCount { get; set; }
        bool IsSecondAppStarted { get; set; }
        ExtraAudioDevice CallingDevice { get; }
        bool RestrictedIncoming { get; }

        void ChangeMicroVolume(int newVolume);
        void MuteAudioVolume();
        void MuteMicroVolume();
        void UnmuteAudioVolume();
        void UnmuteMicroVolume();
        void ChangeAudioVolume(int newVolume);
        /// <summary>
        /// Takes the single record the settings window stores, in which each audio device is named
        /// by both its device name and its driver name.
        /// </summary>
        void ApplySettings(ApplicationSettingsModel settings);
        void RestoreToolbarAccounts();
        void AddNewAccountToToolbar(AccountModel account);
        Task CheckAndInstallUpdates();
        void DeleteAccountFromToolbar(AccountModel account);
        /// <summary>
        /// Asynchronous, unlike ApplySettings; the settings argument defaults to null, so callers
        /// may invoke it without passing any record.
        /// </summary>
        Task RestoreSettings(ApplicationSettingsModel settings = null);
        bool CheckIfStartupActive();
        void ActivateStartup();
        void DeactivateStartup();
        void StopConnection();
        void DeleteOldestSavedCall();
        void RefreshAllDevs();
        void RestoreAudio();
    }
}
