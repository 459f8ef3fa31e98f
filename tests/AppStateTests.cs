/*
 * Checks what a restart restores and how the account, contact, history and chat managers keep
 * models, tray items and the persistence store in step. Each test starts an ApplicationState
 * through TestApp and creates accounts with a fixed password and server. The first account created
 * in a state becomes current. The restart test saves data with one state, then starts a second
 * with TestApp.Start(false) and runs the restore calls before asserting.
 */
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Forms;
using DynamicData;
using MinoTec.Models;
using MinoTec.Models.ApplicationState;
using MinoTec.util;
using MinoTec.ViewModels;
using Xunit;

namespace MinoTec.Tests
{
    /// <summary>
    /// What App.OnStartup restores, and the account, contact and history operations of the
    /// managers, through ApplicationState.
    /// </summary>
    public class AppStateTests
    {
        /// <summary>
        /// The account is made default only when no account is current yet, so the first one
        /// created in a state becomes current.
        /// </summary>
        private static AccountModel CreateAccount(ApplicationState state, string login, bool isPersistent = true)
        {
            state.AccountManager.CreateAccount(login, "pass", "sip.example", isPersistent, "PJSIP_TRANSPORT_UDP",
                false, state.CurrentAccount == null);
            return state.ApplicationEndpoint.GetAllAccounts().First(x => x.SipUserName == login);
        }

        /// <summary>
        /// Needs a current account. Returns the newest history entry, which the tests treat as this
        /// answered and hung-up call.
        /// </summary>
        private static HistoryCallModel CallAndHangUp(ApplicationState state, string number)
        {
            state.CallManager.MakeCall(number);
            state.CurrentAccount.CurrentCall.LinkedCall.SimulateRemoteAnswer();
            state.CallManager.HangupCall();
            return state.ApplicationEndpoint.ConnectToHistoryCalls().AsObservableList().Items.Last();
        }

        [Fact]
        public void StartRestoresAccountsHistoryAndContactsOrAsksForAnAccount()
        {
            var first = TestApp.Start();
            // A fresh store holds no account, so the check is false. The first state then saves an
            // account, a contact and a call for the second state to find.
            Assert.False(first.AccountManager.RestoreAccountsAndCheckIfAccountPresent());
            var account = CreateAccount(first, "100001");
            first.ContactManager.AddOrSaveContactToAccount("Bob", "555");
            CallAndHangUp(first, "555");

            var state = TestApp.Start(false);
            // The second state must find the first state's account, which only works if its start
            // kept the saved data.
            Assert.True(state.AccountManager.RestoreAccountsAndCheckIfAccountPresent());
            state.RestoreToolbarAccounts();
            state.HistoryManager.RestoreHistory().Wait();
            state.ContactManager.RestoreContacts().Wait();

            // The restored current account keeps its Uid and takes the endpoint's SIP host name as
            // its server.
            Assert.Equal(account.Uid, state.CurrentAccount.Uid);
            Assert.Equal(state.ApplicationEndpoint.SipHostName, state.CurrentAccount.ServerName);
            Assert.Contains(state.NotifyIconList.OfType<ToolStripMenuItem>(), item => item.Text == "100001");
            Assert.Equal("Bob", state.ContactManager.GetContactNameOrNumberByNumber("555"));
            Assert.Contains(state.ApplicationEndpoint.ConnectToHistoryCalls().AsObservableList().Items,
                call => call.CallerNumber == "555" && call.HiddenType == CallType.outgoing);
        }

        [Fact]
        public void DeletingTheCurrentAccountSwitchesToAnotherAndForgetsIt()
        {
            var state = TestApp.Start();
            var first = CreateAccount(state, "100001");
            var second = CreateAccount(state, "100002");
            // CheckIfLastAccount is false with two accounts and true once one remains.
            Assert.False(state.AccountManager.CheckIfLastAccount());

            // Deleting the current account makes the remaining one current, drops the tray item
            // and removes the account from the store.
            state.AccountManager.DeleteAccount(first);

            Assert.Same(second, state.CurrentAccount);
            Assert.True(state.AccountManager.CheckIfLastAccount());
            Assert.DoesNotContain(state.NotifyIconList.OfType<ToolStripMenuItem>(), item => item.Text == "100001");
            Assert.Null(state.PersistenceService.RestoreAccountAsync(first.Uid).Result);
        }

        [Fact]
        public void ContactNamesFollowIntoHistoryAndChatsAndBackOnDelete()
        {
            var state = TestApp.Start();
            var account = CreateAccount(state, "100001", false);
            var call = CallAndHangUp(state, "555");
            var chat = state.ChatManager.CreateChat("555");
            var form = new ContactEditViewModel(state, null, null, "call me");
            // Save stays disabled for text with no digits and becomes enabled for text mixing
            // letters and digits.
            Assert.False(form.Save.CanExecute.FirstAsync().Wait());
            form.ContactNumber = "call 555";
            Assert.True(form.Save.CanExecute.FirstAsync().Wait());

            // Adding the contact renames the existing history entry and chat immediately. Deleting
            // it puts the number back as the name in both and leaves the store without contacts.
            state.ContactManager.AddOrSaveContactToAccount("Bob", "555");
            Assert.Equal("Bob", call.CallerName);
            Assert.Equal("Bob", chat.ContactName);

            var contact = state.ApplicationEndpoint.GetAllContacts().Single();
            state.ContactManager.DeleteContactFromCurrentAccount(contact);
            Assert.Equal("555", call.CallerName);
            // GetOrCreateChat with an empty first argument returns the chat created earlier for
            // that number.
            Assert.Equal("555", account.GetOrCreateChat("", "555").ContactName);
            Assert.Empty(state.PersistenceService.RestoreContactsAsync().Result);
        }

        [Fact]
        public void HistoryCallsBackThroughTheCalledDidAndIsDeletedAndCleared()
        {
            var state = TestApp.Start();
            var account = CreateAccount(state, "100001", false);
            // Simulates an incoming call from 557 to DID 7000, which ends in an incoming history
            // entry. The outgoing call to 556 follows it.
            var id = account.LinkedAccount.SimulateIncomingCall("<sip:557@sip.example>", "sip:7000@sip.example");
            Call.lookup(id).SimulateRemoteHangup();
            var outgoing = CallAndHangUp(state, "556");
            state.MainWindowViewModel = new MainWindowViewModel(state);
            var history = state.MainWindowViewModel.History;

            history.SelectedHistoryCallModel = outgoing;
            // Recall is disabled for the outgoing entry and enabled for the incoming one.
            Assert.False(history.MakeReCall.CanExecute.FirstAsync().Wait());
            history.SelectedHistoryCallModel = history.Calls.First(call => call.CallerNumber == "557");
            history.MakeReCall.Execute().Wait();
            // The recall dials the caller's SIP URI without the angle brackets and carries the DID
            // the original call came in on.
            Assert.Equal("sip:557@sip.example", account.CurrentCall.ContactNumber);
            Assert.Equal("7000", account.CurrentCall.LinkedCall.CalledDid);
            state.CallManager.HangupCall();

            // Deleting one entry updates the view and the store at once. After ClearHistory the
            // view empties at once, but the store is polled, since its clearing may finish later.
            state.HistoryManager.DeleteHistoryCall(outgoing);
            Assert.DoesNotContain(outgoing, history.Calls);
            Assert.DoesNotContain(state.PersistenceService.RestoreHistoryCallsAsync().Result, call => call.CallerNumber == "556");
            state.HistoryManager.ClearHistory();
            Assert.Empty(history.Calls);
            Assert.True(TestApp.WaitFor(() => !state.PersistenceService.RestoreHistoryCallsAsync().Result.Any()));
        }
    }
}
