/*
 * Manages SIP accounts for the application by routing each request to an EndpointModel or
 * AccountModel, falling back to ApplicationState's ApplicationEndpoint or CurrentAccount when no
 * argument is given. Account creation, editing and deletion also update the toolbar and, for
 * persistent accounts, the persistence service. A retry loop for reregistration runs on
 * ApplicationState's shared ReregistrationTimer: StartTryingReregister attaches a handler that
 * reregisters one captured account every 15 seconds, and StopTryingReregister (also called by
 * ChangeAccount) halts it. EditAccount applies changed fields to the live account, sends
 * redirection settings to the remote side and rewrites the stored record.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using DynamicData;
using ReactiveUI;
using Splat;
using MinoTec.dto;
using MinoTec.Services;
using MinoTec.util;

namespace MinoTec.Models.ApplicationState.UtilServices
{
    public class ApplicationAccountManager
    {
        private readonly ApplicationState _applicationState;

        private readonly IPersistenceService _persistenceService;

        /// <summary>
        /// Holds the Elapsed handler attached by StartTryingReregister so the next start can detach
        /// it before attaching a new one; it is null until the first start.
        /// </summary>
        private System.Timers.ElapsedEventHandler _reregisterTick;

        public ApplicationAccountManager(
            ApplicationState applicationState,
            IPersistenceService persistenceService = null)
        {
            _applicationState = applicationState;
            // A null argument falls back to the service registered with Splat's locator.
            _persistenceService = persistenceService ?? Locator.Current.GetService<IPersistenceService>();
        }

        public void CreateAccount(
            string username,
            string password,
            string server,
            bool isPersistent,
            string transport,
            bool isUsingStun = false,
            bool isDefault = false,
            EndpointModel applicationEndpoint = null)
        {
            // The username fills both of the first two arguments, the fifth argument is empty,
            // DateTime.Now is passed as the timestamp and the last flag is true.
            var accDto = new AccountDto(
                username,
                username,
                password,
                server,
                string.Empty,
                transport,
                isPersistent,
                isUsingStun,
                DateTime.Now,
                true);

            // The endpoint is resolved here, so CreateAccountFromDto gets the given endpoint or
            // ApplicationEndpoint.
            CreateAccountFromDto(accDto, isPersistent, applicationEndpoint ?? _applicationState.ApplicationEndpoint,
                isDefault);
        }

        public void ChangeAccount(
            AccountModel account,
            EndpointModel applicationEndpoint = null)
        {
            // The retry loop is stopped before switching, so the timer stops reregistering the
            // account it captured.
            StopTryingReregister();
            (applicationEndpoint ?? _applicationState.ApplicationEndpoint).ChangeAccount(account);
        }

        public void CreateAccountFromDto(
            AccountDto accountDto,
            bool isPersist,
            EndpointModel applicationEndpoint = null,
            bool isDefault = false)
        {
            var accountModel =
                (applicationEndpoint ?? _applicationState.ApplicationEndpoint).CreateAccount(accountDto, isPersist,
                    isDefault);
            // The model returned by the endpoint is added to the toolbar right after it is
            // created.
            _applicationState.AddNewAccountToToolbar(accountModel);
        }

        public IObservable<IChangeSet<AccountModel, string>> ConnectToAccountList(EndpointModel endpoint = null)
        {
            return (endpoint ?? _applicationState.ApplicationEndpoint).ConnectToAccountList();
        }

        public async Task UpdateCurrentAccountBalance(AccountModel account = null)
        {
            await (account ?? _applicationState.CurrentAccount).UpdateBalance();
        }

        public bool RestoreAccountsAndCheckIfAccountPresent(EndpointModel endpoint = null)
        {
            // Blocks the calling thread until the stored accounts are read; Task.Run runs the
            // async call off the caller's context before .Result waits on it.
            var accountDtoEnumerable = Task.Run(async () => { return await _persistenceService.RestoreAccountsAsync(); }).Result;
            // Each restored DTO is passed to CheckAndRepairServer before RestoreAccountState runs
            // on the same sequence.
            foreach (var accountDto in accountDtoEnumerable)
            {
                (endpoint ?? _applicationState.ApplicationEndpoint).CheckAndRepairServer(accountDto);
            }

            // The default account uid is read the same blocking way; the returned bool is whatever
            // RestoreAccountState reports.
            var defaultAccountUid = Task.Run(async () => { return await _persistenceService.GetDefaultAccountUidAsync(); }).Result;
            return (endpoint ?? _applicationState.ApplicationEndpoint)
                .RestoreAccountState(accountDtoEnumerable, defaultAccountUid);
        }

        public void DeleteAccount(AccountModel account, EndpointModel endpoint = null)
        {
            // The toolbar entry is removed before the endpoint deletes the account.
            _applicationState.DeleteAccountFromToolbar(account);
            (endpoint ?? _applicationState.ApplicationEndpoint).DeleteAccount(account);
        }

        public void DeleteAccount(string accountUid, EndpointModel endpoint = null)
        {
            // The account is looked up in the endpoint it is deleted from.
            var accountToDelete = (endpoint ?? _applicationState.ApplicationEndpoint).GetAccountByUid(accountUid);
            // The endpoint is passed on as given, null included; the other overload resolves null
            // to ApplicationEndpoint again.
            DeleteAccount(accountToDelete, endpoint);
        }

        public void ReregisterAccount(AccountModel account = null)
        {
            var chosenAccount = account ?? _applicationState.CurrentAccount;
            // Reregister runs synchronously; the token fetch and the remote-details update chained
            // after it run in the background and are not awaited, so the method returns before
            // they finish.
            chosenAccount.Reregister();
            _ = chosenAccount.GetAuthTokenIfNotPresent().ContinueWith(async task => await chosenAccount.UpdateAccountRemoteDetails());
        }

        private void ReregisterTick(AccountModel account)
        {
            // Runs on each timer tick with the account captured when the loop started.
            ReregisterAccount(account);
        }

        public void StartTryingReregister(AccountModel account = null)
        {
            // A loop already running is left as it is, so a second call with another account does
            // not change the target until StopTryingReregister has been called.
            if (_applicationState.ReregistrationTimer.Enabled)
                return;

            AccountModel acc = account ?? _applicationState.CurrentAccount;

            // The interval is 15 s, i.e. 15000 ms. The account captured above stays the target
            // even if the current account changes later; the target of an earlier loop is dropped.
            _applicationState.ReregistrationTimer.Interval = TimeSpan.FromSeconds(15).TotalMilliseconds;
            // Removing the previous handler first keeps only one handler attached; removing the
            // null handler on the first start has no effect.
            _applicationState.ReregistrationTimer.Elapsed -= _reregisterTick;
            _reregisterTick = (sender, e) => ReregisterTick(acc);
            _applicationState.ReregistrationTimer.Elapsed += _reregisterTick;
            _applicationState.ReregistrationTimer.Start();
        }

        public void StopTryingReregister()
        {
            // Stopping leaves the handler attached; the next StartTryingReregister replaces it.
            if (_applicationState.ReregistrationTimer.Enabled)
                _applicationState.ReregistrationTimer.Stop();
        }

        public void ChangeConnectionMode(AccountModel account = null)
        {
            var chosenAccount = account ?? _applicationState.CurrentAccount;
            // Only an online or offline account is switched; any other status leaves it unchanged.
            if (chosenAccount.AccountConnectionStatus != AccountConnectionStatusEnum.AccountOnline &&
                chosenAccount.AccountConnectionStatus != AccountConnectionStatusEnum.AccountOffline)
                return;

            // Trace: online with offline mode set goes online; online with offline mode clear goes
            // offline; offline goes online whatever the flag says.
            if (chosenAccount.IsOfflineMode ||
                chosenAccount.AccountConnectionStatus == AccountConnectionStatusEnum.AccountOffline)
                chosenAccount.GoOnline();
            else
                chosenAccount.GoOffline();
        }

        public async Task SaveAccounts()
        {
            // Unlike the other methods, this takes no endpoint and works on ApplicationEndpoint.
            await _applicationState.ApplicationEndpoint.PersistAllPersistentAccounts();
        }

        public async Task RefreshAllAccountRemoteDetails(AccountModel account = null)
        {
            var chosenAccount = account ?? _applicationState.CurrentAccount;
            
            // Accounts in offline mode are not refreshed at all.
            if (chosenAccount.IsOfflineMode)
                return;

            // Any status other than online or wrong credentials triggers a reregistration instead
            // of a refresh, and no details are fetched.
            if (chosenAccount.AccountConnectionStatus != AccountConnectionStatusEnum.AccountOnline &&
                chosenAccount.AccountConnectionStatus != AccountConnectionStatusEnum.AccountWrongCredentials)
            {
                chosenAccount.Reregister();
                return;
            }

            // The token is awaited first, so UpdateAccountRemoteDetails runs only after it
            // completes.
            await chosenAccount.GetAuthTokenIfNotPresent();
            await chosenAccount.UpdateAccountRemoteDetails();

        }

        public async Task EditAccount(
            AccountModel account, string sipLogin, string sipPassword,
            bool isUsingStun, string noteName, string sipServerName, string transport, string callerId,
            string redirectionNumber, RedirectionStatus redirectionStatus)
        {
            #region Change main account properties

            // A changed login, server or STUN flag, or any non-blank password, takes the full path
            // that also updates credentials; a blank password on its own means the current one is
            // kept.
            if (account.SipUserName != sipLogin ||
                !string.IsNullOrWhiteSpace(sipPassword) ||
                account.IsUsingStun != isUsingStun ||
                account.ServerName != sipServerName)
            {
                // IsChangingStun is raised only when the STUN flag flips on the current account.
                if (isUsingStun != account.IsUsingStun && account == _applicationState.CurrentAccount)
                    account.IsChangingStun = true;

                account.IsUsingStun = isUsingStun;

                account.NoteName = noteName;
                account.SipUserName = sipLogin;
                account.ServerName = sipServerName;
                account.UpdateCreds(sipPassword);
                account.SetCallerId(callerId);
            }
            else
            {
                // Nothing connection-related changed, so only the note name is set, plus the
                // caller id if it differs.
                account.NoteName = noteName;

                if (callerId != account.CallerId)
                    account.SetCallerId(callerId);
            }

            // Only the exact value "UDP" selects the UDP transport; any other value, null or "udp"
            // included, selects TCP. This runs on both paths.
            account.ChangeTransport(transport == "UDP" ? "PJSIP_TRANSPORT_UDP" : "PJSIP_TRANSPORT_TCP");

            #endregion

            #region Set redirection properies

            // A new number is sent first and the status is sent once that send completes; neither
            // task is awaited.
            if (account.RedirectionNumber != redirectionNumber)
            {
                account.RedirectionNumber = redirectionNumber;
                account.RedirectionState = redirectionStatus;

                _ = account.SendRedirectionNumber().ContinueWith(_ => account.SendRedirectionStatus());
            }
            else if (redirectionStatus != account.RedirectionState)
            {
                // With the number unchanged, only a changed status is sent.
                account.RedirectionState = redirectionStatus;
                _ = account.SendRedirectionStatus();
            }

            #endregion

            #region Persist account if account is already persistent, else there is no reason in it

            // Only accounts that are already persistent are rewritten; the stored DTO is read back
            // so that fields not set below keep their stored values.
            if (account.IsPersistent)
            {
                var accountDtoRestored = await _persistenceService.RestoreAccountAsync(account.Uid);
                accountDtoRestored.Username = account.SipUserName;
                accountDtoRestored.Server = account.ServerName;
                // A blank password keeps the stored one, as it keeps the account's own. Any other
                // value replaces it.
                accountDtoRestored.Password = string.IsNullOrWhiteSpace(sipPassword)
                    ? accountDtoRestored.Password
                    : sipPassword;
                accountDtoRestored.Transport = account.Transport;
                accountDtoRestored.Notename = account.NoteName;

                accountDtoRestored.IsPersistent = true;
                accountDtoRestored.IsUsingStun = account.IsUsingStun;
                accountDtoRestored.LastPulledMessagesDateTime = account.LastPulledMessagesDateTime;

                // The stored record is deleted and written again under the same uid; the password
                // passed separately is the DTO's own.
                await _persistenceService.DeleteAccountAsync(account.Uid);
                await _persistenceService.PersistAccountStateAsync(accountDtoRestored, accountDtoRestored.Password);
            }

            #endregion

        }

        public bool CheckIfLastAccount(EndpointModel endpoint = null)
        {
            // Zero accounts also count as last, because the test is <= 1.
            return (endpoint ?? _applicationState.ApplicationEndpoint).GetAllAccounts().Count() <= 1;
        }

        public void PullMessages(AccountModel account = null)
        {
           (account ?? _applicationState.CurrentAccount).ConnectionPullMessages();
        }
    }
}
