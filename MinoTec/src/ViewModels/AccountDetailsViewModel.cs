/*
 * View model for a single chosen account: the constructor copies the account's fields into
 * editable reactive properties, and two commands switch between viewing and editing.
 * EditOrSaveAccount first unlocks editing, then on its next run hands the edited values to the
 * account manager's EditAccount; DeleteOrCancelAccount either restores the fields from Account or,
 * outside edit mode, runs DeleteAccount. The SIP login decides IsPBX, which in turn rewrites the
 * server name with the endpoint's PBX or SIP host. Most bindings are collected in disp, and
 * deletion asks the view through AccountDeletionConfirm before closing the list's view.
 */
using Akavache;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using MinoTec.Localization;
using MinoTec.Models;
using MinoTec.Models.ApplicationState;
using MinoTec.Services;
using MinoTec.util;

namespace MinoTec.ViewModels
{
    public class AccountDetailsViewModel : ReactiveObject
	{
        #region Properties
        /// <summary>
        /// Reloaded in full with every item of Account.ProvedNumbers on each change to that list,
        /// on the main thread.
        /// </summary>
        public ObservableCollectionExtended<string> AccountProvedNumbers = new ObservableCollectionExtended<string>();
        /// <summary>
        /// Display labels; the transport values from Account are mapped onto these two strings.
        /// </summary>
        public List<string> TransportTypes = new List<string> { "UDP", "TCP"};
        private readonly IApplicationState _applicationState;
        private readonly IPersistenceService _persistenceService;

        /// <summary>
        /// Holds the constructor's bindings; disposing it ends them.
        /// </summary>
        public CompositeDisposable disp = new CompositeDisposable();
        private ISipUriCoder _sipUriCoder;

        private AccountListViewModel _accountList;
        /// <summary>
        /// The same subscription is also added to disp.
        /// </summary>
        private IDisposable _provedNumbersConnection;

        [Reactive] public string AccountNoteName { get; set; }
        [Reactive] public string AccountSipLogin { get; set; }
        [Reactive] public string AccountCallerId { get; set; }
        [Reactive] public string AccountNewPassword { get; set; }
        [Reactive] public string AccountServerName { get; set; }
        [Reactive] public bool AccountStunEnabled { get; set; }
        public ReactiveCommand<Unit, Unit> ChangePassword { get; }
        public ReactiveCommand<Unit, Unit> EditOrSaveAccount { get; }
        public ReactiveCommand<Unit, Unit> DeleteOrCancelAccount { get; }
        /// <summary>
        /// The view handles this: the input is the note name, and a true reply confirms deletion.
        /// </summary>
        public Interaction<string, bool> AccountDeletionConfirm { get; } = new Interaction<string, bool>();

        [Reactive] public bool IsPasswordEditVisible { get; set; } = false;
        /// <summary>
        /// False means viewing; both commands branch on this flag.
        /// </summary>
        [Reactive] public bool IsAccountEditable { get; set; } = false;
        [Reactive] public AccountModel Account { get; set; }
        [Reactive] public string SelectedTransport { get; set; }
        /// <summary>
        /// Property for UI update
        /// </summary>
        [Reactive] public bool IsPBX { get; set; }

        [Reactive] public string AccountRedirectionNumber { get; set; }
        [Reactive] public RedirectionStatus AccountRedirectionStatus { get; set; } 
        [Reactive] public bool IsAccountLast { get; set; }
        [Reactive] public string SaveButtonText { get; set; }
        [Reactive] public string DeleteButtonText { get; set; }
        #endregion

        public AccountDetailsViewModel(
            IApplicationState applicationState, 
            AccountModel chosenAccount,
            AccountListViewModel accountList,
            ISipUriCoder sipUriCoder = null)
        {

            SaveButtonText = Localization.Localization.EditText;
            DeleteButtonText = Localization.Localization.DeleteText;
            Account = chosenAccount;

            _applicationState = applicationState;
            _persistenceService = Locator.Current.GetService<IPersistenceService>();
            _accountList = accountList;
            // An injected coder takes precedence; otherwise Splat's locator supplies one.
            _sipUriCoder = sipUriCoder ?? Locator.Current.GetService<ISipUriCoder>();
            // Computed here and again whenever Account is replaced.
            IsAccountLast = _applicationState.AccountManager.CheckIfLastAccount();

            ChangePassword = ReactiveCommand.Create(() =>
            {
                IsPasswordEditVisible = true;
            });

            EditOrSaveAccount = ReactiveCommand.CreateFromTask(async () =>
            {
                // The first run only unlocks editing and relabels the buttons to Save and Cancel;
                // the values are saved on the next run.
                if(!IsAccountEditable)
                {
                    IsAccountEditable = true;
                    SaveButtonText = Localization.Localization.SaveText;
                    DeleteButtonText = Localization.Localization.CancelText;
                }
                else
                {
                    // Passes the edited copies rather than Account's own fields; the password is
                    // null unless one was typed. If this throws, the lines below are skipped and
                    // the view stays in edit mode.
                    await _applicationState.AccountManager.EditAccount(Account, 
                        AccountSipLogin, 
                        AccountNewPassword, 
                        AccountStunEnabled, 
                        AccountNoteName,
                        AccountServerName, 
                        SelectedTransport,
                        AccountCallerId, 
                        AccountRedirectionNumber,
                        AccountRedirectionStatus);
                    SaveButtonText = Localization.Localization.EditText;
                    DeleteButtonText = Localization.Localization.DeleteText;
                    IsAccountEditable = false;
                }
            });
            
            // One-way bindings from Account into the editable copies; each re-emits when Account
            // is replaced.
            this.WhenAnyValue(x => x.Account.NoteName).ObserveOn(RxApp.MainThreadScheduler).
                BindTo(this, x => x.AccountNoteName).DisposeWith(disp);
            this.WhenAnyValue(x => x.Account.SipUserName).ObserveOn(RxApp.MainThreadScheduler).
                BindTo(this, x => x.AccountSipLogin).DisposeWith(disp);
            this.WhenAnyValue(x => x.Account.CallerId).ObserveOn(RxApp.MainThreadScheduler).
                BindTo(this, x => x.AccountCallerId).DisposeWith(disp);
            this.WhenAnyValue(x => x.Account.ServerName).ObserveOn(RxApp.MainThreadScheduler).
                BindTo(this, x => x.AccountServerName).DisposeWith(disp);
            this.WhenAnyValue(x => x.Account.IsUsingStun).ObserveOn(RxApp.MainThreadScheduler).
                BindTo(this, x => x.AccountStunEnabled).DisposeWith(disp);
            this.WhenAnyValue(x => x.Account.Transport).ObserveOn(RxApp.MainThreadScheduler).
                Subscribe(transport =>
                {
                    // Only the exact UDP constant maps to "UDP"; any other value, null included,
                    // shows as "TCP".
                    SelectedTransport = transport == "PJSIP_TRANSPORT_UDP" ? "UDP" : "TCP";
                }).DisposeWith(disp);

            // Blank logins are filtered out, so IsPBX keeps its last value while the field is
            // empty.
            this.WhenAnyValue(x => x.AccountSipLogin).
                Where(userLogin => !string.IsNullOrWhiteSpace(userLogin)).
                Select(userLogin => _sipUriCoder.IsNumberPBXType(userLogin)).
                BindTo(this, x => x.IsPBX);
            // Fires once on subscription and then on each change, so a login typed during editing
            // switches AccountServerName between PbxHostName and SipHostName.
            this.WhenAnyValue(x => x.IsPBX).Subscribe(isPBX =>
            {
                AccountServerName = isPBX ? _applicationState.ApplicationEndpoint.PbxHostName : _applicationState.ApplicationEndpoint.SipHostName;
            });

            // Ignores the change set and reloads the whole collection from Items.
            _provedNumbersConnection = Account.ProvedNumbers.Connect().ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => AccountProvedNumbers.Load(Account.ProvedNumbers.Items)).DisposeWith(disp);
            this.WhenAnyValue(x => x.Account.RedirectionNumber).ObserveOn(RxApp.MainThreadScheduler).
                BindTo(this, x => x.AccountRedirectionNumber).DisposeWith(disp);
            this.WhenAnyValue(x => x.Account.RedirectionState).ObserveOn(RxApp.MainThreadScheduler).
                BindTo(this, x => x.AccountRedirectionStatus).DisposeWith(disp);
            
            DeleteOrCancelAccount = ReactiveCommand.CreateFromTask(async () =>
            {
                // Cancel path: restores every copy from Account, discarding the edits.
                if(IsAccountEditable)
                {
                    // The login is restored before the server name, so the IsPBX subscription that
                    // rewrites AccountServerName runs first and the account's server name set
                    // below is the one kept.
                    AccountSipLogin = Account.SipUserName;
                    AccountNoteName = Account.NoteName;
                    AccountServerName = Account.ServerName;
                    AccountCallerId = Account.CallerId;
                    AccountStunEnabled = Account.IsUsingStun;
                    SelectedTransport = Account.Transport == "PJSIP_TRANSPORT_UDP" ? "UDP" : "TCP";
                    AccountRedirectionNumber = Account.RedirectionNumber;
                    AccountRedirectionStatus = Account.RedirectionState;
                    // Clears a typed password so a later save does not pass it.
                    AccountNewPassword = null;
                    IsPasswordEditVisible = false;
                    IsAccountEditable = false;
                    SaveButtonText = Localization.Localization.EditText;
                    DeleteButtonText = Localization.Localization.DeleteText;
                    return;
                }
                else
                {
                    // Outside edit mode the same button deletes the account.
                    await DeleteAccount();
                }
            });
            // Account is already set, so this runs at once and again on every replacement.
            this.WhenAnyValue(x => x.Account).Subscribe((acc) => IsAccountLast = _applicationState.AccountManager.CheckIfLastAccount());
        }

        /// <summary>
        /// Refuses to delete the last account, then asks the view for confirmation and closes the
        /// view once the account is deleted.
        /// </summary>
        public async Task DeleteAccount()
        {
            if (Account == null) return;
            // The last remaining account cannot be deleted; a WPF error box is shown and no
            // confirmation is asked.
            if(_applicationState.AccountManager.CheckIfLastAccount())
            {
                System.Windows.MessageBox.Show(
                    Localization.Localization.LastAccDeletionText,
                    Localization.Localization.LastAccDeletionCaption,
                    System.Windows.MessageBoxButton.OK, 
                    System.Windows.MessageBoxImage.Error);
                return;
            }
            // Awaits the view's handler; ReactiveUI throws if no handler is registered.
            var deleteResponse = await AccountDeletionConfirm.Handle(AccountNoteName);
            if(deleteResponse)
            {
                _applicationState.AccountManager.DeleteAccount(Account);
                // Once the account is removed, the list view model closes this view.
                _accountList.CloseView();
            }
        }
    }
}
