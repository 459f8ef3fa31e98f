/*
 * Shows the call history as a live list, newest first, and turns the selected entry into actions:
 * calling back, recalling through the called DID, deleting, copying the caller name, opening a
 * chat, or starting a new contact. The constructor subscribes to the history manager's stream,
 * sorts it by creation time and moves changes onto the main thread into _calls. Five of the six
 * commands are enabled only while SelectedHistoryCallModel is non-null. MakeReCall also needs a
 * non-blank CalledDid.
 */
using DynamicData.Binding;
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows;
using MinoTec.Models;
using MinoTec.Models.ApplicationState;
using ReactiveUI.Fody.Helpers;
using ReactiveUI;
using DynamicData;

namespace MinoTec.ViewModels
{
    public class HistoryViewModel : ReactiveObject
    {
        private readonly IApplicationState _applicationState;
        private readonly MainWindowViewModel _mainViewModel;

        private readonly ObservableCollectionExtended<HistoryCallModel> _calls;
        public ObservableCollectionExtended<HistoryCallModel> Calls => _calls;

        /// <summary>
        /// Holds the subscription that keeps _calls in step with the history manager.
        /// </summary>
        private IDisposable _streamDataConnection;

        public ReactiveCommand<Unit, Unit> MakeCall { get; }
        public ReactiveCommand<Unit, Unit> DeleteCall { get; }
        public ReactiveCommand<Unit, Unit> CopyCall { get; }
        public ReactiveCommand<Unit, Unit> SendMessage { get; }
        public ReactiveCommand<Unit, Unit> MakeReCall { get; }
        public ReactiveCommand<Unit, Unit> CreateContact { get; }

        [Reactive]
        public HistoryCallModel SelectedHistoryCallModel { get; set; }

        [Reactive]
        public int SelectedHistoryCallIndex { get; set; }

        public HistoryViewModel(IApplicationState applicationState, MainWindowViewModel mainViewModel)
        {
            _applicationState = applicationState;
            _mainViewModel = mainViewModel;
            _calls = new ObservableCollectionExtended<HistoryCallModel>();
            // -1 means no call is selected.
            SelectedHistoryCallIndex = -1;

            // The newest call comes first. Changes reach the bound collection on the main thread.
            _streamDataConnection = _applicationState.HistoryManager.ConnectToHistoryCalls()
                .Sort(SortExpressionComparer<HistoryCallModel>.Descending(call => call.CreationDateTime))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Bind(_calls)
                .Subscribe();

            MakeCall = ReactiveCommand.Create(CallToHistoryCallModel, IsSelectedHistoryCallModelPresent);
            DeleteCall = ReactiveCommand.Create(DeleteCallFromHistoryCallModel, IsSelectedHistoryCallModelPresent);
            CopyCall = ReactiveCommand.Create(CopyCallNameToClipboard, IsSelectedHistoryCallModelPresent);
            SendMessage = ReactiveCommand.Create(SendMessageToContact, IsSelectedHistoryCallModelPresent);
            MakeReCall = ReactiveCommand.Create(MakeReCallToHistoryCallModel, IsSelectedCallPresentAndContainsCalledDid);
            // Has no enabling condition, so it also runs with nothing selected.
            CreateContact = ReactiveCommand.Create(CreateNewContact);
        }

        private IObservable<bool> IsSelectedHistoryCallModelPresent => this.WhenAnyValue(
                    x => x.SelectedHistoryCallModel,
                    (HistoryCallModel historyCall) => historyCall != null);

        /// <summary>
        /// Rejects a null, empty or whitespace CalledDid, so MakeReCall never dials without one.
        /// </summary>
        private IObservable<bool> IsSelectedCallPresentAndContainsCalledDid => this.WhenAnyValue(
                    x => x.SelectedHistoryCallModel,
                    historyCall => historyCall != null && !string.IsNullOrWhiteSpace(historyCall.CalledDid));


        /// <summary>
        /// Passes an empty string as the second argument, where MakeReCall passes CalledDid.
        /// </summary>
        private void CallToHistoryCallModel() => _applicationState.CallManager.MakeCall(SelectedHistoryCallModel.CallerNumber, "");

        private void DeleteCallFromHistoryCallModel()
        {
            // Reads the index before the delete call, while the entry is still in _calls.
            var deletedCallIndex = _calls.IndexOf(SelectedHistoryCallModel);
            _applicationState.HistoryManager.DeleteHistoryCall(SelectedHistoryCallModel);
            // With 5 calls and index 2 deleted, 5 > 3, so the selection becomes 3. With index 4
            // deleted, 5 > 5 fails and it falls back to 0. If the entry was not found, IndexOf
            // gives -1 and the first branch sets the selection to 0.
            if (_calls.Count > deletedCallIndex + 1)
            {
                SelectedHistoryCallIndex = deletedCallIndex + 1;
            }
            else
            {
                // An empty list leaves SelectedHistoryCallIndex unchanged.
                if (_calls.Count > 0)
                {
                    SelectedHistoryCallIndex = 0;
                }
            }
        }

        private void CopyCallNameToClipboard() => Clipboard.SetText(SelectedHistoryCallModel.CallerName);

        private void SendMessageToContact()
        {
            var chat = _applicationState.ChatManager.CreateChat(SelectedHistoryCallModel.CallerNumber);
            // If no chat is created, the view is not switched.
            if (chat == null) return;
            _applicationState.MainWindowViewModel.SelectChatViewWithChatOpened(chat);
        }

        private void CreateNewContact()
        {
            // With no selection, the null-conditional passes a null number into contact creation.
            _mainViewModel.SelectContactViewModelWithCreationView(SelectedHistoryCallModel?.CallerNumber);
        }

        private void MakeReCallToHistoryCallModel() => _applicationState.CallManager.MakeCall(SelectedHistoryCallModel.CallerNumber, SelectedHistoryCallModel.CalledDid);
    }
}
