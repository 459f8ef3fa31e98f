using System;
using System.Reactive.Linq;
using System.Windows;
using ReactiveUI;
using MinoTec.Models;
using MinoTec.Models.ApplicationState;
using MinoTec.PjsuaClasses;
using MinoTec.ViewModels;

namespace MinoTec.Views
{
    /// <summary>
    /// The ringing dialog of an incoming call: answer or decline. It closes by itself when the
    /// call ends before an answer.
    /// </summary>
    public partial class CallIncomeDialogWindow : ReactiveWindow<CallIncomeDialogViewModel>
    {
        private readonly IApplicationState _applicationState;
        private readonly IDisposable _endSubscription;

        public CallIncomeDialogWindow(IApplicationState applicationState, CallModel incomingCall)
        {
            InitializeComponent();
            _applicationState = applicationState;
            ViewModel = new CallIncomeDialogViewModel(incomingCall, applicationState);

            // The call's contact is a SIP URI; the contact name is shown when the number has one.
            var sipUriCoder = applicationState.SipUriCoder;
            var number = sipUriCoder.GetNumberFromSipUri(sipUriCoder.GetUriWithoutBraces(incomingCall.ContactNumber));
            CallerText.Text = applicationState.ContactManager.GetContactNameOrNumberByNumber(number);

            _endSubscription = ViewModel.WhenAnyValue(x => x.IsDialogEnded)
                .Where(isEnded => isEnded)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => Close());
            Closed += (sender, args) => _endSubscription.Dispose();
        }

        private void AnswerButton_OnClick(object sender, RoutedEventArgs e)
        {
            ViewModel.CallIncomeResult = true;
            _applicationState.ApplicationEndpoint.LibRegisterThread();
            _applicationState.CurrentAccount?.AnswerIncomingCall();
            Close();
        }

        private void DeclineButton_OnClick(object sender, RoutedEventArgs e)
        {
            ViewModel.CallIncomeResult = false;
            _applicationState.ApplicationEndpoint.LibRegisterThread();
            _applicationState.CurrentAccount?.DeclineIncomingCall();
            Close();
        }
    }
}
