/*
 * Shows the account list and puts a new details view for the opened account into
 * AccountDetailsControl, or clears it when no account is opened. The add button opens the account
 * creation window.
 */
using System;
using System.Reactive.Linq;
using System.Windows;
using ReactiveUI;
using MinoTec.Models.ApplicationState;
using MinoTec.ViewModels;

namespace MinoTec.Views
{
    /// <summary>
    /// The accounts beside the details of the selected one.
    /// </summary>
    public partial class AccountListView : ReactiveUserControl<AccountListViewModel>
    {
        private readonly IApplicationState _applicationState;

        public AccountListView(IApplicationState applicationState, AccountListViewModel viewModel)
        {
            InitializeComponent();
            _applicationState = applicationState;
            ViewModel = viewModel;
            DataContext = ViewModel;

            // The content is set on the main thread, because WPF controls may only be changed
            // there.
            ViewModel.WhenAnyValue(x => x.OpenedDetails)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(details =>
                {
                    AccountDetailsControl.Content = details == null ? null : new AccountDetailsView(details);
                });
        }

        private void AddAccountButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Show does not block, so the list stays usable while the new window is open.
            new AccountCreationWindow(_applicationState).Show();
        }
    }
}
