using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using MinoTec.util;
using MinoTec.ViewModels;

namespace MinoTec.Models.ApplicationState
{
    /// <summary>
    /// The pages of the main window, in the order the window shows them.
    /// </summary>
    public enum MainWindowPage
    {
        Dialpad,
        Contacts,
        History,
        Chats,
        Accounts,
        Help
    }

    /// <summary>
    /// State of the main window without any WPF type: the page shown, the dialpad commands and the
    /// requests the window carries out (show itself, open a chat, open the contact creation view).
    /// The window creates the WPF-bound child views itself.
    /// </summary>
    public class MainWindowViewModel : ReactiveObject
    {
        private readonly Subject<bool> _showWindowRequests = new Subject<bool>();
        private readonly Subject<Chat> _chatOpenRequests = new Subject<Chat>();
        private readonly Subject<string> _contactCreationRequests = new Subject<string>();

        public MainWindowViewModel(IApplicationState applicationState)
        {
            AppState = applicationState;
            History = new HistoryViewModel(applicationState, this);
            Help = new HelpViewModel(applicationState);
            Accounts = new AccountListViewModel(applicationState);
            Chats = new ChatListViewModel(applicationState);
            SecondNumber = string.Empty;

            SetHistoryViewCommand = ReactiveCommand.Create(() => { CurrentPage = MainWindowPage.History; });
            SetChatsViewCommand = ReactiveCommand.Create(() => { CurrentPage = MainWindowPage.Chats; });
            SetAccountsViewCommand = ReactiveCommand.Create(() => { CurrentPage = MainWindowPage.Accounts; });

            // Opening the history or the chats counts the missed calls or messages as seen.
            this.WhenAnyValue(x => x.CurrentPage).Subscribe(page =>
            {
                if (page == MainWindowPage.History)
                {
                    AppState.MissedCallsCount = 0;
                    AppState.CallManager.CheckAndCleanMissedCalls();
                }
                else if (page == MainWindowPage.Chats)
                {
                    AppState.MissedMsgCount = 0;
                }
            });

            // The call state changes on the SIP threads; the buttons follow it on the main thread.
            var isCallGoing = AppState.WhenAnyValue(x => x.CallState, state => state != CallStateEnum.CallEnded)
                .ObserveOn(RxApp.MainThreadScheduler);

            MakeCall = ReactiveCommand.Create(
                () => AppState.CallManager.MakeCall(TextFilter.FilterNonValidCharsInNumber(AppState.OutgoingNumber)),
                AppState.WhenAnyValue(x => x.OutgoingNumber, x => x.CallState,
                    (number, state) => !string.IsNullOrWhiteSpace(number) && state == CallStateEnum.CallEnded)
                    .ObserveOn(RxApp.MainThreadScheduler));
            HangupCall = ReactiveCommand.Create(() => AppState.CallManager.HangupCall(), isCallGoing);
            HoldCall = ReactiveCommand.Create(() => AppState.CallManager.SetCallHold(), isCallGoing);
            TransferCall = ReactiveCommand.Create(
                () => AppState.CallManager.TransferCallTo(TextFilter.FilterNonValidCharsInNumber(SecondNumber)),
                isCallGoing);
            AddConferenceMember = ReactiveCommand.Create(
                () => AppState.CallManager.AddConferenceMember(TextFilter.FilterNonValidCharsInNumber(SecondNumber)),
                isCallGoing);
            ConfirmConferenceMember = ReactiveCommand.Create(() => AppState.CallManager.ConfirmConferenceMember(), isCallGoing);
            DeclineConferenceMember = ReactiveCommand.Create(() => AppState.CallManager.DeclineConferenceMember(), isCallGoing);
            ChangeDtmfStatus = ReactiveCommand.Create(() => AppState.CallManager.ChangeDtmfStatus());
            PressDigit = ReactiveCommand.Create<string>(PressDigitImpl);
            ChangeConnectionMode = ReactiveCommand.Create(() => AppState.AccountManager.ChangeConnectionMode(),
                AppState.WhenAnyValue(x => x.CurrentAccount, (AccountModel account) => account != null).ObserveOn(RxApp.MainThreadScheduler));

            MuteMicro = ReactiveCommand.Create(() =>
            {
                if (IsMicroMuted)
                {
                    AppState.UnmuteMicroVolume();
                }
                else
                {
                    AppState.MuteMicroVolume();
                }
                IsMicroMuted = !IsMicroMuted;
            });
            MuteSound = ReactiveCommand.Create(() =>
            {
                if (IsSoundMuted)
                {
                    AppState.UnmuteAudioVolume();
                }
                else
                {
                    AppState.MuteAudioVolume();
                }
                IsSoundMuted = !IsSoundMuted;
            });
            // The sliders start at the levels in force. Only later moves reach the endpoint.
            SoundVolume = AppState.CurrentAudioVolume;
            MicroVolume = AppState.CurrentMicroVolume;
            this.WhenAnyValue(x => x.SoundVolume).Skip(1).Subscribe(volume => AppState.ChangeAudioVolume(volume));
            this.WhenAnyValue(x => x.MicroVolume).Skip(1).Subscribe(volume => AppState.ChangeMicroVolume(volume));
        }

        public IApplicationState AppState { get; }
        public HistoryViewModel History { get; }
        public HelpViewModel Help { get; }
        public AccountListViewModel Accounts { get; }
        public ChatListViewModel Chats { get; }

        [Reactive] public MainWindowPage CurrentPage { get; set; }

        /// <summary>
        /// The rate of the number being called, as the web API answers it.
        /// </summary>
        [Reactive] public string CurrentRate { get; set; }

        /// <summary>
        /// The number a call is transferred to or a conference member is called at.
        /// </summary>
        [Reactive] public string SecondNumber { get; set; }

        [Reactive] public bool IsMicroMuted { get; set; }
        [Reactive] public bool IsSoundMuted { get; set; }
        [Reactive] public int SoundVolume { get; set; }
        [Reactive] public int MicroVolume { get; set; }

        /// <summary>
        /// Each value asks the window to show itself: true also switches it to the dialpad.
        /// </summary>
        public IObservable<bool> ShowWindowRequests => _showWindowRequests;

        /// <summary>
        /// Each chat asks the window to open it on the chats page.
        /// </summary>
        public IObservable<Chat> ChatOpenRequests => _chatOpenRequests;

        /// <summary>
        /// Each number asks the window to open the contact creation view with it on the contacts
        /// page.
        /// </summary>
        public IObservable<string> ContactCreationRequests => _contactCreationRequests;

        public ReactiveCommand<Unit, Unit> SetHistoryViewCommand { get; }
        public ReactiveCommand<Unit, Unit> SetChatsViewCommand { get; }
        public ReactiveCommand<Unit, Unit> SetAccountsViewCommand { get; }

        public ReactiveCommand<Unit, Unit> MakeCall { get; }
        public ReactiveCommand<Unit, Unit> HangupCall { get; }
        public ReactiveCommand<Unit, Unit> HoldCall { get; }
        public ReactiveCommand<Unit, Unit> TransferCall { get; }
        public ReactiveCommand<Unit, Unit> AddConferenceMember { get; }
        public ReactiveCommand<Unit, Unit> ConfirmConferenceMember { get; }
        public ReactiveCommand<Unit, Unit> DeclineConferenceMember { get; }
        public ReactiveCommand<Unit, Unit> ChangeDtmfStatus { get; }
        public ReactiveCommand<string, Unit> PressDigit { get; }
        public ReactiveCommand<Unit, Unit> ChangeConnectionMode { get; }
        public ReactiveCommand<Unit, Unit> MuteMicro { get; }
        public ReactiveCommand<Unit, Unit> MuteSound { get; }

        public void ShowMainWindow()
        {
            _showWindowRequests.OnNext(false);
        }

        public void ShowMainWindowWithDialpad()
        {
            _showWindowRequests.OnNext(true);
        }

        public void SelectChatViewWithChatOpened(Chat chat)
        {
            CurrentPage = MainWindowPage.Chats;
            _chatOpenRequests.OnNext(chat);
        }

        public void SelectContactViewModelWithCreationView(string number)
        {
            CurrentPage = MainWindowPage.Contacts;
            _contactCreationRequests.OnNext(number ?? string.Empty);
        }

        /// <summary>
        /// While a call goes on and DTMF is enabled, a digit goes to the call as DTMF; otherwise it
        /// is added to the number to dial.
        /// </summary>
        private void PressDigitImpl(string digit)
        {
            if (AppState.CallState != CallStateEnum.CallEnded && AppState.IsDtmfEnabled)
            {
                AppState.CallManager.SendDialDtmfToCurrentCall(digit);
                return;
            }

            AppState.OutgoingNumber += digit;
        }
    }
}
