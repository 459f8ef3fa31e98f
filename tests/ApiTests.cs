/*
 * Exercises the account's web API end to end. Each test starts a fresh application state through
 * TestApp and creates an account. It then drives AccountManager, CallManager, ChatManager or the
 * update check. Server-side results are cross-checked with a separate HttpService, using a sign
 * from GetSign and, where needed, a token from GetParsedTokenAsync. Registration outcomes are
 * injected with SimulateRegistrationAnswer. Most checks poll with TestApp.WaitFor because the
 * fetches finish after the call that starts them returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Windows.Forms;
using AutoUpdaterDotNET;
using DynamicData;
using MinoTec.Models;
using MinoTec.Models.ApplicationState;
using MinoTec.Models.ApplicationState.UtilServices;
using MinoTec.Services;
using MinoTec.Services.impl;
using MinoTec.util;
using MinoTec.ViewModels;
using Xunit;

namespace MinoTec.Tests
{
    /// <summary>
    /// The web API paths through AccountModel and the managers of the application state, against
    /// the API stand-in and its sample data (accounts 100001 alice-pass, 100002 bob-pass,
    /// 100003 carol-pass).
    /// </summary>
    public class ApiTests
    {
        /// <summary>
        /// Creates the account on the fixed test server with UDP transport, then finds it among the
        /// endpoint's accounts by SIP user name. Single throws if no account or more than one has
        /// that login, so each login is created at most once per state.
        /// </summary>
        private static AccountModel CreateAccount(ApplicationState state, string login, string password, bool isDefault = true)
        {
            state.AccountManager.CreateAccount(login, password, "sip.solnemex.com", true, "PJSIP_TRANSPORT_UDP",
                false, isDefault);
            return state.ApplicationEndpoint.GetAllAccounts().Single(x => x.SipUserName == login);
        }

        /// <summary>
        /// The forwarding info is the last detail an account fetches after its token.
        /// </summary>
        private static AccountModel CreateLoadedAccount(ApplicationState state, string login, string password, bool isDefault = true)
        {
            var account = CreateAccount(state, login, password, isDefault);
            // Waiting on RedirectionNumber means the details fetched before it are in place when
            // the helper returns. A WaitFor that times out fails the test here rather than at a
            // later assertion.
            Assert.True(TestApp.WaitFor(() => account.RedirectionNumber != null));
            return account;
        }

        /// <summary>
        /// A file being written by the app reads as empty.
        /// </summary>
        private static string ReadOrEmpty(string path)
        {
            // FileNotFoundException and DirectoryNotFoundException derive from IOException, so a
            // file that does not exist yet also reads as empty.
            try
            {
                return File.ReadAllText(path);
            }
            catch (IOException)
            {
                return string.Empty;
            }
        }

        [Fact]
        public void RefreshFetchesBalanceProvedNumbersCallerIdAndForwarding()
        {
            var state = TestApp.Start();
            var account = CreateLoadedAccount(state, "100002", "bob-pass");
            // A 200 answer brings the account online, and the test waits for that before clearing
            // the details.
            account.LinkedAccount.SimulateRegistrationAnswer(200);
            Assert.True(TestApp.WaitFor(() => account.AccountConnectionStatus == AccountConnectionStatusEnum.AccountOnline));
            // Clearing the loaded values proves that RefreshAllAccountRemoteDetails fetched each
            // one again, rather than the initial load having set them.
            account.CurrentBalance = account.CallerId = account.RedirectionNumber = null;
            account.ProvedNumbers.Clear();

            state.AccountManager.RefreshAllAccountRemoteDetails(account).Wait();

            Assert.Equal("3.20 EUR", account.CurrentBalance);
            Assert.Equal(new[] { "4930200002" }, account.ProvedNumbers.Items);
            Assert.Equal("4930200002", account.CallerId);
            // Forwarding is compared as number and state together; for this account the sample
            // data gives a conditional redirection.
            Assert.Equal(("4930200099", RedirectionStatus.Condition), (account.RedirectionNumber, account.RedirectionState));

            // An answer without its fields, as for a token the server no longer knows, gives none.
            var http = new HttpService(TestApp.ApiAddress);
            // Each call pairs a valid sign with the token "expired", so a null result can be
            // traced to the token alone.
            var sign = http.GetSign("100002");
            Assert.Null(http.GetParsedProvedNumbers(sign, "expired", "100002").Result);
            Assert.Null(http.GetParsedCallerIdAsync(sign, "expired", "100002").Result);
            Assert.Null(http.GetParsedRedirectionNumberAsync(sign, "expired", "100002").Result);
        }

        [Fact]
        public void WrongPasswordGetsNoTokenSoNothingIsFetchedUntilCorrected()
        {
            var state = TestApp.Start();
            var account = CreateAccount(state, "100001", "wrong-pass");
            // The wrong password is accepted at creation; the 403 answer is what moves the status
            // to wrong credentials.
            account.LinkedAccount.SimulateRegistrationAnswer(403);
            Assert.True(TestApp.WaitFor(() => account.AccountConnectionStatus == AccountConnectionStatusEnum.AccountWrongCredentials));

            // Without a token the refresh must leave every detail empty, and GetCallRate must
            // return an empty string rather than null.
            state.AccountManager.RefreshAllAccountRemoteDetails(account).Wait();

            Assert.True(string.IsNullOrWhiteSpace(account.CurrentBalance));
            Assert.Empty(account.ProvedNumbers.Items);
            Assert.Null(account.CallerId);
            Assert.Null(account.RedirectionNumber);
            Assert.Equal("", state.CallManager.GetCallRate("15550100001").Result);

            // The balance answered without a token is blank, so it is asked once more 10 s later.
            Thread.Sleep(TimeSpan.FromSeconds(10));
            // After the retry the blank balance becomes the localized Unknown text instead of
            // staying empty.
            Assert.True(TestApp.WaitFor(() => account.CurrentBalance == Localization.Localization.Unknown));

            // EditAccount is awaited before the 200 answer is simulated, so the answer reaches the
            // registration made with the corrected password.
            state.AccountManager.EditAccount(account, "100001", "alice-pass", false, "", account.ServerName, "UDP",
                null, null, RedirectionStatus.Off).Wait();
            Assert.True(account.LinkedAccount.SimulateRegistrationAnswer(200));
            Assert.True(TestApp.WaitFor(() => account.AccountConnectionStatus == AccountConnectionStatusEnum.AccountOnline));
        }

        [Fact]
        public void EditedCallerIdAndForwardingAreKeptByServerAndStore()
        {
            var state = TestApp.Start();
            var account = CreateLoadedAccount(state, "100003", "carol-pass");
            // Edits cancelled in the details view are dropped from its fields.
            var details = new AccountDetailsViewModel(state, account, null);
            // EditOrSaveAccount first switches the view into editing. DeleteOrCancelAccount then
            // acts as cancel: the caller ID returns to the account's, the new password to null and
            // the transport to UDP.
            details.EditOrSaveAccount.Execute().Wait();
            (details.AccountCallerId, details.AccountNewPassword, details.SelectedTransport) = ("15550100077", "abandoned", "TCP");
            details.DeleteOrCancelAccount.Execute().Wait();
            Assert.Equal((account.CallerId, null, "UDP"), (details.AccountCallerId, details.AccountNewPassword, details.SelectedTransport));

            // The password argument is empty. The server still issues a token for the original
            // password afterwards, which the checks below depend on.
            state.AccountManager.EditAccount(account, "100003", "", false, "Carol", account.ServerName, "UDP",
                "15550100003", "15550100099", RedirectionStatus.Full).Wait();

            // The local caller ID changes asynchronously, so it is polled before the server is
            // queried with a fresh sign and token.
            Assert.True(TestApp.WaitFor(() => account.CallerId == "15550100003"));
            var http = new HttpService(TestApp.ApiAddress);
            var sign = http.GetSign("100003");
            var token = http.GetParsedTokenAsync(sign, "100003", "carol-pass").Result;
            Assert.Equal("15550100003", http.GetParsedCallerIdAsync(sign, token, "100003").Result);
            // The server's forwarding is polled separately, since it may not be updated when the
            // local caller ID changes. RedirectionStatus.Full is reported by the server as the
            // lowercase string "full".
            Assert.True(TestApp.WaitFor(() =>
                http.GetParsedRedirectionNumberAsync(sign, token, "100003").Result.State == "full"));
            Assert.Equal("15550100099", http.GetParsedRedirectionNumberAsync(sign, token, "100003").Result.Number);
            // The note name is checked in the persistence store by restoring the account by its
            // Uid.
            Assert.Equal("Carol", state.PersistenceService.RestoreAccountAsync(account.Uid).Result.Notename);
        }

        [Fact]
        public void DialledNumberShowsItsRate()
        {
            var state = TestApp.Start();
            // The rate is read from MainWindowViewModel.CurrentRate, so the view model must be set
            // on the state before dialling.
            state.MainWindowViewModel = new MainWindowViewModel(state);
            CreateLoadedAccount(state, "100001", "alice-pass");

            state.CallManager.MakeCall("+15550123456");
            Assert.True(TestApp.WaitFor(() => state.MainWindowViewModel.CurrentRate == "0.005 USD/min"));
            state.CallManager.HangupCall();

            // After hangup, a second number for which no rate is expected must bring CurrentRate
            // back to null, so a rate left over from the first call fails the test.
            state.CallManager.MakeCall("81355550101");
            Assert.True(TestApp.WaitFor(() => state.MainWindowViewModel.CurrentRate == null));
        }

        [Fact]
        public void PulledMessageArrivesInSendersChatNotifiedOnceAndWindowMovesOn()
        {
            var state = TestApp.Start();
            // Passing false keeps the sending account from being made default; the receiving
            // account created next is the default.
            var alice = CreateLoadedAccount(state, "100001", "alice-pass", false);
            var carol = CreateLoadedAccount(state, "100003", "carol-pass");
            alice.SendMessageThroughApi("100003", ChatMessage.CreateFromString("hi carol", false)).Wait();
            // The pull window ends now and excludes its end second; a pull needs 2 s since the last.
            Thread.Sleep(2100);
            // The pull has finished once LastPulledMessagesDateTime moves past this recorded
            // start, which the wait below detects.
            var windowStart = carol.LastPulledMessagesDateTime;

            state.AccountManager.PullMessages(carol);

            // MissedMsgCount must be exactly 1, so the incoming message is counted once.
            Assert.True(TestApp.WaitFor(() => carol.LastPulledMessagesDateTime > windowStart && state.MissedMsgCount == 1));
            // The chat is looked up by the sender's login with an empty first argument.
            var chat = carol.GetOrCreateChat("", "100001");
            Assert.True(TestApp.WaitFor(() => chat.Messages.Any()));
            var message = Assert.Single(chat.Messages);
            Assert.Equal(("hi carol", true), (message.Message, message.IsIncoming));

            Thread.Sleep(2100);
            windowStart = carol.LastPulledMessagesDateTime;
            // A second pull, after the required gap, finds nothing new. The unchanged window start
            // and the counts holding at one show that an empty pull neither advances the window
            // nor duplicates the message.
            state.AccountManager.PullMessages(carol);
            // A fixed sleep is used instead of WaitFor because the expected outcome is that
            // nothing changes.
            Thread.Sleep(1000);
            Assert.Equal(windowStart, carol.LastPulledMessagesDateTime);
            Assert.Equal(1, state.MissedMsgCount);
            Assert.Single(chat.Messages);
        }

        [Fact]
        public void MessageSentFromChatIsMarkedSentAndReachesTheOtherAccount()
        {
            var state = TestApp.Start();
            CreateLoadedAccount(state, "100001", "alice-pass");
            var chat = state.ChatManager.CreateChat("100002");

            // Sending is awaited, so the message is already in the chat and marked sent without
            // polling.
            state.ChatManager.SendMessageToChatThroughApi(chat, "hello bob").Wait();

            var message = Assert.Single(chat.Messages);
            Assert.True(message.IsSent);
            var http = new HttpService(TestApp.ApiAddress);
            var sign = http.GetSign("100002");
            var token = http.GetParsedTokenAsync(sign, "100002", "bob-pass").Result;
            // The recipient's messages are fetched over a window from one minute ago to one minute
            // ahead, as Unix-seconds strings. The sent text must appear there as incoming from the
            // sender's number.
            var received = new MessageService(http).GetAllMessages(DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds().ToString(), "100002", sign, token,
                DateTimeOffset.UtcNow.AddMinutes(1).ToUnixTimeSeconds().ToString()).Result;
            Assert.Contains(received.Messages, m => m.Body == "hello bob" && m.Incoming && m.Number == "100001");
        }

        [Fact]
        public void CheckForUpdatesOffersOnlyANewerVersion()
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            Directory.CreateDirectory(Path.Combine(folder, "Solnemex"));
            var appcast = Path.Combine(folder, "Solnemex\\SolnemexUpdate.xml");
            // Deleting the appcast before start means its later appearance shows that the
            // automatic check wrote it.
            File.Delete(appcast);
            var state = TestApp.Start();
            CreateAccount(state, "100001", "alice-pass");
            // Making the account current checks for updates once by itself; the tray item checks
            // again.
            Assert.True(TestApp.WaitFor(() => ReadOrEmpty(appcast).Contains("</item>")));
            File.Delete(appcast);

            state.CheckAndInstallUpdates().Wait();

            Assert.Contains("<version>1.0.0.0</version>", File.ReadAllText(appcast));
            Assert.Equal(new Version(1, 0, 0, 0), state.NewestAppVersion);
            // The offer is a message box titled as App.OnStartup names the updater.
            AutoUpdater.AppTitle = "Solnemex";
            // The local function reads AutoUpdater.AppTitle at each call, so setting the title
            // first is enough.
            Form[] Offers() => Application.OpenForms.Cast<Form>().Where(form => form.Text == AutoUpdater.AppTitle).ToArray();
            Thread.Sleep(1000);
            Assert.Empty(Offers());

            // A server with a newer version: the account's own check offers it; declining it
            // leaves it for later.
            var data = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            // The version is rewritten in a temporary copy of the sample data and served by a
            // separate API server, leaving the shared data file unchanged.
            File.WriteAllText(data, File.ReadAllText(TestApp.DataFile).Replace("1.0.0.0", "1.4.2.0"));
            state = TestApp.Start(apiAddress: TestApp.StartApiServer(data));
            CreateAccount(state, "100001", "alice-pass");
            Assert.True(TestApp.WaitFor(() => Offers().Length == 1));
            var offer = Offers()[0];
            // The form is closed through Invoke because WinForms controls must be used on the
            // thread that created them.
            offer.Invoke(new Action(offer.Close));
            Assert.Equal(new Version(1, 4, 2, 0), state.NewestAppVersion);
        }
    }
}
