/*
 * Turns an incoming call's state changes into flags that a call dialog binds to. The constructor
 * watches whether IncomingCall.CallState is CallEnded, and after the first report it writes
 * CallIncomeResult and IsDialogEnded.
 */
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Reactive.Linq;
using MinoTec.Models;
using MinoTec.Models.ApplicationState;
using MinoTec.util;

namespace MinoTec.ViewModels
{
    public class CallIncomeDialogViewModel : ReactiveObject
    {
        [Reactive] public bool CallIncomeResult { get; set; }
        [Reactive] public bool IsVideoRequired { get; set; }

        public CallModel IncomingCall { get; }
        [Reactive] public bool IsDialogEnded { get; set; }
        
        private bool _isFirstStateReport = true;

        public CallIncomeDialogViewModel(CallModel incomingCall, IApplicationState applicationState = null)
        {
            IncomingCall = incomingCall;
            var whenCallEnds = this.WhenAnyValue(x => x.IncomingCall.CallState)
                .Select(x => x == CallStateEnum.CallEnded);
            whenCallEnds.Subscribe(x =>
            {
                // WhenAnyValue reports the current value as soon as it is subscribed, and that
                // report is skipped here. A call that has already ended at construction therefore
                // does not close the dialog until the state changes again.
                if (!_isFirstStateReport)
                {
                    CallIncomeResult = false;
                    IsDialogEnded = x;
                }
                else
                {
                    _isFirstStateReport = false;
                }
            });
        }

    }
}
