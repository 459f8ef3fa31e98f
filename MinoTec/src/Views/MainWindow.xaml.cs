/*
 * Builds the main window's pages once, each sharing the application state; most take their view
 * model from the main window view model, while the contact list builds its own. The tab control
 * and the view model's CurrentPage are kept in step both ways: a page change selects the tab by
 * index, and a tab click writes the page back. Requests from the view model to show the window,
 * open a chat or create a contact are moved to the UI thread before they act. The state's
 * IsCallIncoming flag opens or closes one incoming call dialog, tracked in _incomingCallDialog.
 */
using System;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using MinoTec.Models.ApplicationState;

namespace MinoTec.Views
{
    /// <summary>
    /// The main window: the menu App wires, the dialpad and the pages of the main window view
    /// model, and the incoming call dialog.
    /// </summary>
    public partial class MainWindow : ReactiveWindow<MainWindowViewModel>
    {
        /// <summary>
        /// Static, so every main window draws dialog positions from one shared sequence.
        /// </summary>
        private static readonly Random DialogPositions = new Random();

        private readonly IApplicationState _applicationState;
        private readonly ContactListView _contactListView;
        /// <summary>
        /// The dialog now shown, or null; only its own Closed handler clears it.
        /// </summary>
        private CallIncomeDialogWindow _incomingCallDialog;

        public MainWindow(IApplicationState applicationState)
        {
            InitializeComponent();
            _applicationState = applicationState;
            ViewModel = new MainWindowViewModel(applicationState);
            DataContext = ViewModel;

            // The contact list builds its own view model, which holds WPF views.
            _contactListView = new ContactListView(applicationState);
            ContactsPage.Content = _contactListView;
            HistoryPage.Content = new HistoryView(applicationState, ViewModel.History);
            ChatsPage.Content = new ChatListView(applicationState, ViewModel.Chats);
            AccountsPage.Content = new AccountListView(applicationState, ViewModel.Accounts);
            HelpPage.Content = new HelpView(ViewModel.Help);

            // The tab order is the order of MainWindowPage.
            ViewModel.WhenAnyValue(x => x.CurrentPage)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(page => Pages.SelectedIndex = (int)page);
            Pages.SelectionChanged += Pages_OnSelectionChanged;

            ViewModel.ShowWindowRequests
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(ShowWindow);
            ViewModel.ChatOpenRequests
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(chat => ViewModel.Chats.OpenedChat = chat);
            ViewModel.ContactCreationRequests
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(number => _contactListView.ViewModel.OpenCreationViewWithNumber(number));

            _applicationState.WhenAnyValue(x => x.IsCallIncoming)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(isCallIncoming =>
                {
                    if (isCallIncoming)
                    {
                        ShowIncomingCallDialog();
                    }
                    else
                    {
                        // Answered elsewhere (auto-answer) or no longer ringing.
                        _incomingCallDialog?.Close();
                    }
                });
        }

        private void Pages_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Lists inside the pages raise the same routed event; only the tabs switch the page.
            if (!ReferenceEquals(e.OriginalSource, Pages) || Pages.SelectedIndex < 0)
            {
                // A SelectedIndex of -1 means no tab is selected and is never written to the view
                // model.
                return;
            }
            ViewModel.CurrentPage = (MainWindowPage)Pages.SelectedIndex;
        }

        private void ShowWindow(bool withDialpad)
        {
            if (withDialpad)
            {
                ViewModel.CurrentPage = MainWindowPage.Dialpad;
            }
            // A hidden window is shown, a minimized one restored, then it is activated.
            if (!IsVisible)
            {
                Show();
            }
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
        }

        private void ShowIncomingCallDialog()
        {
            var incomingCall = _applicationState.CurrentAccount?.IncomingCall;
            // The flag can be raised while no current account holds an incoming call; then no
            // dialog opens.
            if (incomingCall == null)
            {
                return;
            }

            // At most one dialog stays open: an earlier one is closed before the new one replaces
            // it.
            _incomingCallDialog?.Close();
            var dialog = new CallIncomeDialogWindow(_applicationState, incomingCall);
            if (_applicationState.IsAnswerWindowRandomPos)
            {
                dialog.WindowStartupLocation = WindowStartupLocation.Manual;
                var area = SystemParameters.WorkArea;
                // With a 1920 by 1040 work area, Left falls in area.Left plus 0 to 1619 and Top in
                // area.Top plus 0 to 889; Math.Max keeps the bound of Next at least 1, so a
                // smaller area gives an offset of 0 instead of an exception.
                dialog.Left = area.Left + DialogPositions.Next((int)Math.Max(1, area.Width - 300));
                dialog.Top = area.Top + DialogPositions.Next((int)Math.Max(1, area.Height - 150));
            }
            else
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            dialog.Closed += (sender, args) =>
            {
                // Only the dialog still held in the field clears it, so a late close of a replaced
                // dialog leaves the newer one tracked.
                if (_incomingCallDialog == dialog)
                {
                    _incomingCallDialog = null;
                }
            };
            _incomingCallDialog = dialog;
            dialog.Show();
        }
    }
}
