/*
 * Drives accounts and calls through ApplicationState's AccountManager and CallManager, while the
 * endpoint's Simulate methods deliver registrar answers, remote answers, hang-ups, incoming calls
 * and messages. xUnit builds a new instance per test, so each test gets its own state over an
 * emptied store, but Endpoint.instance() is reached directly for recorded call ids, audio devices
 * and the default registrar answer. Calls driven synchronously are asserted at once. Changes that
 * arrive later, such as connection status or tray check marks, are polled with TestApp.WaitFor.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Forms;
using DynamicData;
using MinoTec.Models;
using MinoTec.Models.ApplicationState;
using MinoTec.util;
using Xunit;

namespace MinoTec.Tests
{
    /// <summary>
    /// Accounts and calls through ApplicationState and its managers, with the SIP stand-in playing
    /// the network's part.
    /// </summary>
    public class SipTests
    {
        /// <summary>
        /// The initializer runs once per test because xUnit constructs the class anew for each one.
        /// </summary>
        private readonly ApplicationState _state = TestApp.Start();

        /// <summary>
        /// Only the first account is made default, since the last argument is true only while no
        /// account is current. Registration is answered with 200 only for the account that became
        /// current, so a second one stays unanswered until it is switched to.
        /// </summary>
        private AccountModel CreateOnlineAccount(string login = "100001", bool isPersistent = false)
        {
            _state.AccountManager.CreateAccount(login, "alice-pass", "sip.example", isPersistent, "PJSIP_TRANSPORT_UDP",
                false, _state.CurrentAccount == null);
            // First expects CreateAccount to have added the account to the endpoint before
            // returning; it throws otherwise.
            var account = _state.ApplicationEndpoint.GetAllAccounts().First(x => x.SipUserName == login);
            if (account == _state.CurrentAccount)
            {
                Assert.True(account.LinkedAccount.SimulateRegistrationAnswer(200));
            }
            return account;
        }

        /// <summary>
        /// Each read opens a new connection to the endpoint's history and wraps it in a list whose
        /// Items the tests search.
        /// </summary>
        private IObservableList<HistoryCallModel> History => _state.ApplicationEndpoint.ConnectToHistoryCalls().AsObservableList();

        [Fact]
        public void CreatedAccountIsOnlineDefaultInTheTrayAndPersisted()
        {
            var account = CreateOnlineAccount(isPersistent: true);

            Assert.True(TestApp.WaitFor(() => _state.AccountState == AccountConnectionStatusEnum.AccountOnline));
            Assert.Same(account, _state.CurrentAccount);
            Assert.True(account.LinkedAccount.getInfo().regIsActive);
            Assert.Contains(_state.NotifyIconList.OfType<ToolStripMenuItem>(), item => item.Text == "100001");
            // isPersistent true makes the account both the stored default and restorable by its
            // Uid.
            Assert.Equal(account.Uid, _state.PersistenceService.GetDefaultAccountUidAsync().Result);
            Assert.Equal("100001", _state.PersistenceService.RestoreAccountAsync(account.Uid).Result.Username);
        }

        [Fact]
        public void TrayItemSwitchesTheAccountAndRefusesDuringACall()
        {
            var first = CreateOnlineAccount();
            var second = CreateOnlineAccount("100002");
            // The second account's registration, left unanswered at creation, is now answered with
            // 200 by default once switching registers it.
            Endpoint.instance().SimulatedRegistrarAnswerCode = 200;
            var secondItem = _state.NotifyIconList.OfType<ToolStripMenuItem>().First(item => item.Text == "100002");

            first.MakeCall("200");
            // A click during a call is refused, so the first account stays current.
            secondItem.PerformClick();
            Assert.Same(first, _state.CurrentAccount);

            _state.CallManager.HangupCall();
            secondItem.PerformClick();
            Assert.Same(second, _state.CurrentAccount);
            Assert.True(TestApp.WaitFor(() => _state.AccountState == AccountConnectionStatusEnum.AccountOnline));
            // The check mark on the tray item follows the switch on another thread, hence the
            // poll.
            Assert.True(TestApp.WaitFor(() => secondItem.Checked));
        }

        [Fact]
        public void GoesOfflineAndOnline()
        {
            var account = CreateOnlineAccount();
            Assert.True(TestApp.WaitFor(() => account.AccountConnectionStatus == AccountConnectionStatusEnum.AccountOnline));

            // Each toggle sends a registration or unregistration that waits for an answer, given
            // here as 200 both times.
            _state.AccountManager.ChangeConnectionMode();
            Assert.True(account.LinkedAccount.SimulateRegistrationAnswer(200));
            Assert.True(TestApp.WaitFor(() => account.AccountConnectionStatus == AccountConnectionStatusEnum.AccountOffline));
            Assert.False(account.LinkedAccount.getInfo().regIsActive);

            _state.AccountManager.ChangeConnectionMode();
            Assert.True(account.LinkedAccount.SimulateRegistrationAnswer(200));
            Assert.True(TestApp.WaitFor(() => account.AccountConnectionStatus == AccountConnectionStatusEnum.AccountOnline));
        }

        [Fact]
        public void RejectedRegistrationIsWrongCredentialsAndAFailureRetries()
        {
            var account = CreateOnlineAccount();
            account.Reregister();
            // 403 maps to wrong credentials; 503 below instead leaves the account offline with the
            // reregistration timer running.
            Assert.True(account.LinkedAccount.SimulateRegistrationAnswer(403));
            Assert.True(TestApp.WaitFor(() => account.AccountConnectionStatus == AccountConnectionStatusEnum.AccountWrongCredentials));

            account.Reregister();
            Assert.True(account.LinkedAccount.SimulateRegistrationAnswer(503));
            Assert.True(TestApp.WaitFor(() => account.AccountConnectionStatus == AccountConnectionStatusEnum.AccountOffline));
            Assert.True(_state.ReregistrationTimer.Enabled);
        }

        [Fact]
        public void DialledCallHungUpIsAnOutgoingHistoryEntry()
        {
            var account = CreateOnlineAccount();
            // Set as the dial box would set it; hanging up clears it to an empty string.
            _state.OutgoingNumber = "200";
            _state.CallManager.MakeCall("200");
            var call = account.CurrentCall;
            Assert.Equal(CallStateEnum.CallStarted, _state.CallState);
            Assert.Contains("200", _state.EnteredNumbers.Items);

            // CallStarted becomes CallRunning only once the remote side answers.
            call.LinkedCall.SimulateRemoteAnswer();
            Assert.Equal(CallStateEnum.CallRunning, _state.CallState);
            _state.CallManager.HangupCall();

            Assert.Equal(CallStateEnum.CallEnded, _state.CallState);
            Assert.Equal("", _state.OutgoingNumber);
            Assert.Contains(History.Items, h => h.HiddenType == CallType.outgoing && h.CallerNumber == "200");

            // Ten more numbers: the oldest, 200, makes room and the newest comes first.
            for (var i = 0; i < 10; i++)
            {
                // Each call is hung up unanswered, so only the entered-numbers list changes: after
                // 200 come 300 to 309, eleven numbers in all.
                _state.CallManager.MakeCall("30" + i);
                _state.CallManager.HangupCall();
            }
            Assert.Equal("309", _state.EnteredNumbers.Items.First());
            Assert.DoesNotContain("200", _state.EnteredNumbers.Items);
        }

        [Fact]
        public void HoldTransferDtmfAndConferenceReachTheCall()
        {
            var account = CreateOnlineAccount();
            var main = _state.MainWindowViewModel = new MainWindowViewModel(_state);
            _state.CallManager.MakeCall("200");
            var call = account.CurrentCall;
            call.LinkedCall.SimulateRemoteAnswer();

            // The second number box untouched calls nothing; a digit without DTMF goes to the number.
            main.AddConferenceMember.Execute().Wait();
            // Still only the main call is recorded, so the empty second box placed no member.
            Assert.Single(Endpoint.instance().RecordedCallIds());
            main.PressDigit.Execute("5").Wait();
            // With DTMF off the digit is appended to the number, "200" plus "5" giving "2005", and
            // nothing is sent on the call.
            Assert.Equal(("2005", ""), (_state.OutgoingNumber, call.LinkedCall.RecordedDtmfDigits()));
            // Toggling DTMF on sends the following digits on the call instead, recorded in order
            // as "12#".
            main.ChangeDtmfStatus.Execute().Wait();
            foreach (var digit in new[] { "1", "2", "#" })
            {
                main.PressDigit.Execute(digit).Wait();
            }
            Assert.Equal("12#", call.LinkedCall.RecordedDtmfDigits());
            // SetCallHold toggles: the first call holds with local-hold media, the second resumes.
            _state.CallManager.SetCallHold();
            Assert.Equal(CallStateEnum.CallOnHold, _state.CallState);
            Assert.Equal(pjsua_call_media_status.PJSUA_CALL_MEDIA_LOCAL_HOLD, call.LinkedCall.getInfo().media[0].status);
            _state.CallManager.SetCallHold();
            Assert.Equal(CallStateEnum.CallRunning, _state.CallState);
            // The bare number is turned into a SIP URI on the account's server before the
            // transfer.
            _state.CallManager.TransferCallTo("300");
            Assert.Equal("sip:300@sip.example", call.LinkedCall.RecordedTransferDestination());

            _state.CallManager.AddConferenceMember("400");
            // The member call is the last one recorded, after the main call.
            var memberId = Endpoint.instance().RecordedCallIds().Last();
            Call.lookup(memberId).SimulateRemoteAnswer();
            // Confirming connects the answered member's audio port as a listener of the main
            // call's remote audio.
            _state.CallManager.ConfirmConferenceMember();
            var memberPort = Call.lookup(memberId).getAudioMedia(0).getPortInfo().portId;
            Assert.Contains(memberPort, call.RemoteAudioMedia.getPortInfo().listeners);
            // Declining ends the member call, so its id leaves the recorded list.
            _state.CallManager.DeclineConferenceMember();
            Assert.DoesNotContain(memberId, Endpoint.instance().RecordedCallIds());
        }

        [Fact]
        public void MuteAndUnmuteRestoreTheVolumes()
        {
            var account = CreateOnlineAccount();
            _state.CallManager.MakeCall("200");
            account.CurrentCall.LinkedCall.SimulateRemoteAnswer();
            var devices = Endpoint.instance().audDevManager();
            // The volume set here is the one unmuting returns to: 0 while muted, back to 70 after.
            _state.ChangeAudioVolume(70);

            _state.MuteAudioVolume();
            Assert.Equal(0u, devices.getOutputVolume());
            _state.UnmuteAudioVolume();
            Assert.Equal(70u, devices.getOutputVolume());

            _state.ChangeMicroVolume(80);
            _state.MuteMicroVolume();
            // Muting the microphone zeroes the receive level on the call's audio port.
            Assert.Equal(0f, account.CurrentCall.RemoteAudioMedia.getPortInfo().rxLevelAdj);
            _state.UnmuteMicroVolume();
            // The 80 given to ChangeMicroVolume becomes a level of 0.8, checked to three decimals.
            Assert.Equal(0.8f, account.CurrentCall.RemoteAudioMedia.getPortInfo().rxLevelAdj, 3);
        }

        [Fact]
        public void IncomingCallsAnsweredAndDeclined()
        {
            var account = CreateOnlineAccount();
            _state.CallManager.MakeCall("200");
            account.CurrentCall.LinkedCall.SimulateRemoteAnswer();
            // The caller's number, 555, is taken from the user part of the URI despite the display
            // name in front.
            var id = account.LinkedAccount.SimulateIncomingCall("\"Bob\" <sip:555@sip.example>");
            Assert.True(_state.IsCallIncoming);
            // Answering while a call runs hangs that call up and makes the incoming one the
            // running call.
            account.AnswerIncomingCall();
            Assert.Equal(CallStateEnum.CallRunning, _state.CallState);
            Assert.False(_state.IsCallIncoming);
            // The end timer of the call hung up to answer leaves the answered one running.
            System.Threading.Thread.Sleep(3500);
            Assert.Equal(CallStateEnum.CallRunning, _state.CallState);
            Call.lookup(id).SimulateRemoteHangup();
            Assert.Contains(History.Items, h => h.HiddenType == CallType.incoming && h.CallerNumber == "555");

            id = account.LinkedAccount.SimulateIncomingCall("<sip:556@sip.example>");
            // Declining removes the call from the recorded ids and does not count it as missed, so
            // MissedCallsCount stays 0.
            account.DeclineIncomingCall();
            Assert.False(_state.IsCallIncoming);
            Assert.DoesNotContain(id, Endpoint.instance().RecordedCallIds());
            Assert.Equal(0, _state.MissedCallsCount);
        }

        [Fact]
        public void UnansweredIncomingCallIsMissedAndNotified()
        {
            var account = CreateOnlineAccount();
            // The second URI is the number called; its user part, 7000, is stored as CalledDid on
            // the missed entry.
            var id = account.LinkedAccount.SimulateIncomingCall("<sip:557@sip.example>", "sip:7000@sip.example");
            Call.lookup(id).SimulateRemoteHangup();

            Assert.Contains(History.Items, h => h.HiddenType == CallType.missed && h.CallerNumber == "557" && h.MarkedAsMissed
                                                && h.CalledDid == "7000");
            Assert.Equal(1, _state.MissedCallsCount);
            Assert.Equal(BalloonTipType.Call, _state.LastBalloonTipType);
            Assert.False(_state.IsCallIncoming);
        }

        [Fact]
        public void RestrictedIncomingIsRefusedAndAutoAnswerAnswers()
        {
            var account = CreateOnlineAccount();
            // The same settings object is changed and applied twice, so the second apply switches
            // restriction off and auto-answer on together.
            var settings = _state.ApplicationEndpoint.GetCurrentSettings();
            settings.RestrictIncoming = true;
            _state.ApplySettings(settings);
            var id = account.LinkedAccount.SimulateIncomingCall("<sip:558@sip.example>");
            // A restricted call never shows as incoming and is not kept among the recorded calls.
            Assert.False(_state.IsCallIncoming);
            Assert.DoesNotContain(id, Endpoint.instance().RecordedCallIds());

            settings.RestrictIncoming = false;
            settings.AutoAnswer = true;
            _state.ApplySettings(settings);
            account.LinkedAccount.SimulateIncomingCall("<sip:559@sip.example>");
            // Auto-answer answers inside the incoming-call handling, so the call is already
            // running without a poll.
            Assert.Equal(CallStateEnum.CallRunning, _state.CallState);
        }

        [Fact]
        public void InstantMessageLandsInTheSendersChat()
        {
            var account = CreateOnlineAccount();
            account.LinkedAccount.SimulateInstantMessage("<sip:777@sip.example>", "hello there");

            // The chat the message created is found again by URI and number rather than a new one
            // being made.
            var chat = account.GetOrCreateChat("sip:777@sip.example", "777");
            Assert.Contains(chat.Messages, m => m.Message == "hello there" && m.IsIncoming);
            Assert.Equal(BalloonTipType.Message, _state.LastBalloonTipType);
            // A chat asked for by its URI alone is found again by its number.
            Assert.Same(account.GetOrCreateChat("<sip:778@sip.example>"), account.GetOrCreateChat("", "778"));
        }
    }
}
