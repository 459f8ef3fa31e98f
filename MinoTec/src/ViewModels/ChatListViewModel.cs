using System;
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using DynamicData;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using MinoTec.Models;
using MinoTec.Models.ApplicationState;

namespace MinoTec.ViewModels
{
    /// <summary>
    /// The chats of the current account. The list follows a change of account. The opened chat is
    /// the one last selected or asked for; it closes when it leaves the list.
    /// </summary>
    public class ChatListViewModel : ReactiveObject
    {
        private readonly ReadOnlyObservableCollection<Chat> _chats;
        private readonly IDisposable _chatsConnection;

        public ChatListViewModel(IApplicationState applicationState)
        {
            _chatsConnection = applicationState.WhenAnyValue(x => x.CurrentAccount)
                .Select(account => account?.ConnectToAccountChats() ?? Observable.Empty<IChangeSet<Chat, string>>())
                .Switch()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Bind(out _chats)
                .OnItemRemoved(chat =>
                {
                    if (chat == OpenedChat)
                    {
                        OpenedChat = null;
                    }
                })
                .Subscribe();

            this.WhenAnyValue(x => x.SelectedChat)
                .Where(chat => chat != null)
                .Subscribe(chat => OpenedChat = chat);
        }

        public ReadOnlyObservableCollection<Chat> Chats => _chats;

        [Reactive] public Chat SelectedChat { get; set; }

        [Reactive] public Chat OpenedChat { get; set; }
    }
}
