using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using MinoTec.util;
using MinoTec.ViewModels;

namespace MinoTec.Views
{
    /// <summary>
    /// The details of one account: shown, edited and saved, or the account deleted after
    /// confirmation.
    /// </summary>
    public partial class AccountDetailsView : ReactiveUserControl<AccountDetailsViewModel>
    {
        public AccountDetailsView(AccountDetailsViewModel viewModel)
        {
            InitializeComponent();
            ViewModel = viewModel;
            DataContext = ViewModel;
            // The transports and the proved numbers are fields of the view model, so they are
            // handed to the boxes here.
            TransportBox.ItemsSource = ViewModel.TransportTypes;
            CallerIdBox.ItemsSource = ViewModel.AccountProvedNumbers;
            RedirectionStatusBox.ItemsSource = Enum.GetValues(typeof(RedirectionStatus));

            this.WhenActivated(disp =>
            {
                ViewModel.AccountDeletionConfirm
                    .RegisterHandler(context =>
                    {
                        var result = MessageBox.Show($"Delete the account {context.Input}?", "Account deletion",
                            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                        context.SetOutput(result == MessageBoxResult.Yes);
                    })
                    .DisposeWith(disp);
            });
        }

        private void NewPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            ViewModel.AccountNewPassword = ((PasswordBox)sender).Password;
        }
    }
}
