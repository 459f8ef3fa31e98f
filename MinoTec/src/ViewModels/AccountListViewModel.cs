using System;
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using DynamicData;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using MinoTec.Models;
using MinoTec.Models.ApplicationState;

namespace MinoTec.ViewModels
{
    /// <summary>
    /// The accounts page: the account list and the details of the selected account.
    /// </summary>
    public class AccountListViewModel : ReactiveObject
    {
        private readonly IApplicationState _applicationState;
        private readonly ReadOnlyObservableCollection<AccountModel> _accounts;
        private readonly IDisposable _accountsConnection;

        public AccountListViewModel(IApplicationState applicationState)
        {
            _applicationState = applicationState;
            _accountsConnection = _applicationState.AccountManager.ConnectToAccountList()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Bind(out _accounts)
                .Subscribe();

            // Each selection gets fresh details; the previous ones stop following their account.
            this.WhenAnyValue(x => x.SelectedAccount).Subscribe(account =>
            {
                OpenedDetails?.disp.Dispose();
                OpenedDetails = account == null ? null : new AccountDetailsViewModel(_applicationState, account, this);
            });
        }

        public ReadOnlyObservableCollection<AccountModel> Accounts => _accounts;

        [Reactive] public AccountModel SelectedAccount { get; set; }

        [Reactive] public AccountDetailsViewModel OpenedDetails { get; private set; }

        /// <summary>
        /// Closes the details view, as after the account it showed was deleted.
        /// </summary>
        public void CloseView()
        {
            SelectedAccount = null;
        }
    }
}
