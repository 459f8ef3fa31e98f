/*
 * Backs a chat details screen. It binds the selected chat's message history into a
 * dispatcher-bound collection, mirrors the contact name and number as properties, and exposes
 * commands to call, delete, send text and insert newlines. Every subscription and command is
 * registered on one CompositeDisposable, which Dispose releases. If the chat has no messages yet,
 * the constructor asks the chat manager to restore its history. Sending trims the draft to the
 * manager's maximum length, clears it and hands it to the API.
 */
using DynamicData;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using MinoTec.Models;
using MinoTec.Models.ApplicationState;
using MinoTec.Models.ApplicationState.UtilServices;
using MinoTec.Views;

namespace MinoTec.ViewModels
{
    public class ChatDetailsViewModel : ReactiveObject, IDisposable
    {
        private IApplicationState _applicationState;
        private ChatDetailsView _view;

        private ReadOnlyObservableCollection<ChatMessage> _messages;
        [Reactive] public Chat SelectedChat { get; set; }
        public ReadOnlyObservableCollection<ChatMessage> Messages => _messages;

        [ObservableAsProperty] public string ContactName { get; }
        [ObservableAsProperty] public string ContactNumber { get; }

        public Interaction<string, bool> DeleteChatInteraction { get; } = new Interaction<string, bool>();

        private readonly IDisposable _subscription;
        private readonly CompositeDisposable _disposables;

        [Reactive] public string NewMessageText { get; set; }

        public ReactiveCommand<Unit, Unit> MakeCall { get; }
        public ReactiveCommand<Unit, Unit> DeleteChat { get; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> SendMessage { get; }
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> AddNewLine { get; }

        public ChatDetailsViewModel(IApplicationState applicationState, Chat selectedChat, ChatDetailsView view)
        {
            _disposables = new CompositeDisposable();
            _applicationState = applicationState;
            SelectedChat = selectedChat;
            _view = view;
            // History changes are moved to the dispatcher before binding because the bound
            // collection feeds the view. The 25 passed to Bind is the reset threshold, so a larger
            // batch of changes resets the collection instead of being applied one by one.
            // DisposeMany disposes items as they leave the list.
            SelectedChat.ConnectToChatHistory()
                .ObserveOnDispatcher()
                .Bind(out _messages, 25)
                .DisposeMany()
                .Subscribe()
                .DisposeWith(_disposables);

            // The initial value passed to ToPropertyEx lets ContactName return the chat's value
            // before the scheduler delivers the first emission.
            this.WhenAnyValue(x => x.SelectedChat.ContactName)
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToPropertyEx(this, x => x.ContactName, selectedChat.ContactName, false)
                .DisposeWith(_disposables);
            this.WhenAnyValue(x => x.SelectedChat.ContactNumber)
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToPropertyEx(this, x => x.ContactNumber, selectedChat.ContactNumber, false)
                .DisposeWith(_disposables);


            MakeCall = ReactiveCommand.Create(MakeCallImpl).DisposeWith(_disposables);
            DeleteChat = ReactiveCommand.CreateFromTask(DeleteChatAsync).DisposeWith(_disposables);
            // SendMessage is enabled only while the draft holds non-whitespace text, so the bound
            // command cannot send blank input.
            SendMessage = ReactiveCommand.CreateFromObservable(SendMessageImpl,
                this.WhenAnyValue(x => x.NewMessageText, messageText => !string.IsNullOrWhiteSpace(messageText)))
                .DisposeWith(_disposables);
            AddNewLine = ReactiveCommand.Create(AddNewLineImpl).DisposeWith(_disposables);

            if (!selectedChat.Messages.Any())
            {
                //Restore old messages
                applicationState.ChatManager.RestoreMessagesForChat(SelectedChat);
            }
        }
        private async Task DeleteChatAsync()
        {
            // The interaction asks the view to confirm, passing the contact name. The chat is
            // deleted only when a handler answers true.
            var deleteChat = await DeleteChatInteraction.Handle(SelectedChat.ContactName);
            if(deleteChat)
            {
                await _applicationState.ChatManager.DeleteChat(SelectedChat);
                _applicationState.IsLoading = false;
            }
        }
        public void Dispose()
        {
            _disposables.Dispose();
            _messages = null;
        }

        private void MakeCallImpl()
        {
            _applicationState.CallManager.MakeCall(ContactNumber);
        }


        private IObservable<Unit> SendMessageImpl()
        {
            return Observable.Start(() =>
            {
                if (SelectedChat == null) return;
                var msg = NewMessageText;
                // Truncates the draft to ApplicationChatManager.MaxMessageLength. For example, if
                // the limit were 500, a 620-character draft would send only its first 500
                // characters.
                msg = msg.Substring(0, Math.Min(ApplicationChatManager.MaxMessageLength, msg.Length));
                NewMessageText = "";
                _applicationState.ChatManager.SendMessageToChatThroughApi(SelectedChat, msg);
            }, RxApp.MainThreadScheduler);
        }

        private void AddNewLineImpl() => NewMessageText += Environment.NewLine;
    }
}
