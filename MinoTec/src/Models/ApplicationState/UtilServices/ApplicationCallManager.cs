/*
 * Places and controls calls for an account, falling back to ApplicationState's CurrentAccount, and
 * shows tray notifications for missed calls and a missing microphone. Outgoing calls are placed
 * only when no call is in progress. Each dialed number is recorded in ApplicationState's
 * EnteredNumbers list of recent numbers, which is capped at ten. Conference and audio methods act
 * on the account's CurrentCall and do nothing when that call is absent.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Forms;
using DynamicData;
using ReactiveUI;
using Splat;
using MinoTec.Localization;
using MinoTec.Services;
using MinoTec.util;

namespace MinoTec.Models.ApplicationState.UtilServices
{
    public class ApplicationCallManager
    {
        private readonly ApplicationState _applicationState;

        private readonly ISipUriCoder _sipUriCoder;

        /// <summary>
        /// Upper bound on EnteredNumbers, used by RememberRecentOutgoingNumber.
        /// </summary>
        private const int MaximumRememberNumbers = 10;

        public ApplicationCallManager(
            ApplicationState applicationState,
            ISipUriCoder sipUriCoder = null)
        {
            _applicationState = applicationState;
            _sipUriCoder = sipUriCoder ?? Locator.Current.GetService<ISipUriCoder>();
        }

        public void MakeCall(string number, string calledDid="", AccountModel account = null)
        {
            // && binds tighter than ||, so the call proceeds only when the previous call has ended
            // and either account or CurrentAccount is set.
            if (_applicationState.CallState != CallStateEnum.CallEnded || account == null && _applicationState.CurrentAccount == null)
                return;

            _applicationState.OutgoingNumber = number;

            // The rate lookup starts at once and runs alongside call setup; its result is written
            // to the main window's CurrentRate when it arrives, and the call does not wait for it.
            _ = Observable.StartAsync(async () =>
            {
                var rate = await _applicationState.CallManager.GetCallRate(number, account);
                _applicationState.MainWindowViewModel.CurrentRate = rate;
            }).ObserveOn(RxApp.MainThreadScheduler);

            (account ?? _applicationState.CurrentAccount).MakeCall(number, false, calledDid);

            RememberRecentOutgoingNumber(number);
        }

        public void MakeVideoCall(string number, AccountModel account = null)
        {
            // A video call needs a camera, no call in progress and an account; it skips the rate
            // lookup and passes an empty calledDid.
            if (!_applicationState.IsCameraPresent)
                return;

            if (_applicationState.CallState != CallStateEnum.CallEnded)
                return;

            if (account == null && _applicationState.CurrentAccount == null)
                return;

            _applicationState.OutgoingNumber = number;

            (account ?? _applicationState.CurrentAccount).MakeCall(number, true, "");

            RememberRecentOutgoingNumber(number);
        }

        public void HangupCall(AccountModel account = null)
        {
            (account ?? _applicationState.CurrentAccount).HangupCurrentCall();
        }

        public void SetCallHold(AccountModel account = null)
        {
            (account ?? _applicationState.CurrentAccount).SetCurrentCallHold();
        }


        public void TransferCallTo(string number, AccountModel account = null)
        {
            (account ?? _applicationState.CurrentAccount).TransferCallTo(number);
        }

        public int GetCurrentCallDuration(AccountModel account = null)
        {
            return (account ?? _applicationState.CurrentAccount).CurrentCallDuration;
        }

        public string GetNumberOfCurrentCall(AccountModel account = null)
        {
            // The contact number is first stripped of braces, then reduced to the number part of
            // the SIP URI.
            var number = (account ?? _applicationState.CurrentAccount).CurrentCall.ContactNumber;
            number = _sipUriCoder.GetUriWithoutBraces(number);
            number = _sipUriCoder.GetNumberFromSipUri(number);

            return number;
        }

        public void SendDialDtmfToCurrentCall(string digits, AccountModel account = null)
        {
            if (account == null && _applicationState.CurrentAccount == null)
                return;

            (account ?? _applicationState.CurrentAccount).SendDialDtmfToCurrentCall(digits);
        }


        #region conference

        public void AddConferenceMember(string number, AccountModel account = null)
        {
            // Blank numbers are ignored; with no current call, the ?. makes these conference
            // methods do nothing.
            if(string.IsNullOrWhiteSpace(number))
                return;

            (account ?? _applicationState.CurrentAccount).CurrentCall?.AddNewMemberToConference(number);
        }

        public void ConfirmConferenceMember(AccountModel account = null)
        {
            (account ?? _applicationState.CurrentAccount).CurrentCall?.ConfirmNewMember();
        }

        public void DeclineConferenceMember(AccountModel account = null)
        {
            (account ?? _applicationState.CurrentAccount).CurrentCall?.DeclineNewMember();
        }

        #endregion

        #region Notify

        public void NotifyAboutMissedCall(string remoteContactName, DateTime callTime)
        {
            // LastBalloonTipType is set before each tip is shown, so it names the kind of the most
            // recent tip.
            _applicationState.LastBalloonTipType = BalloonTipType.Call;
            // 100 is the timeout in milliseconds passed to ShowBalloonTip.
            _applicationState.AppNotifyIcon.ShowBalloonTip(100,
                Localization.Localization.MissedCallNotifyTitle,
                $"{Localization.Localization.MissedCallNotifyText} {remoteContactName} {callTime}",
                ToolTipIcon.Warning);

            _applicationState.MissedCallsCount++;
        }

        public void NotifyAboutMicrophoneLack()
        {
            _applicationState.LastBalloonTipType = BalloonTipType.DeviceLack;
            _applicationState.AppNotifyIcon.ShowBalloonTip(100, "Solnemex",
                Localization.Localization.NoMicNotifyText,
                ToolTipIcon.Error);
        }

        #endregion


        public void ChangeDtmfStatus()
        {
            _applicationState.ApplicationEndpoint.ChangeDtmfStatus();
        }

        public async System.Threading.Tasks.Task<string> GetCallRate(string number, AccountModel account = null)
        {
            return await (account ?? _applicationState.CurrentAccount).GetCallRate(number);
        }

        public void TryRestoreAudioFlowInCall(AccountModel account = null)
        {
            (account ?? _applicationState.CurrentAccount).CurrentCall?.TryStopAudioFlow();
            // Audio is stopped on the call, restored on the endpoint, then resumed on the call, in
            // that order; with no current call only the endpoint step runs.
            _applicationState.ApplicationEndpoint.TryToRestoreAudio();
            (account ?? _applicationState.CurrentAccount).CurrentCall?.TryRestoreAudioFlow();
        }

        public void CheckAndCleanMissedCalls()
        {
            _applicationState.ApplicationEndpoint.CheckAndCleanMissedCalls();
        }

        private void RememberRecentOutgoingNumber(string number)
        {
            // A number already in the list is not moved to the front; the list keeps its order.
            if (_applicationState.EnteredNumbers.Items.Contains(number))
                return;

            // At the limit the last, oldest item is removed before the insert, so the count stays
            // at ten.
            if (_applicationState.EnteredNumbers.Count >= MaximumRememberNumbers)
            {
                var numberToRemove = _applicationState.EnteredNumbers.Items.Last();
                _applicationState.EnteredNumbers.Remove(numberToRemove);
            }

            // The newest number goes to index 0, so the oldest one sits last.
            _applicationState.EnteredNumbers.Insert(0, number);
        }
    }
}
