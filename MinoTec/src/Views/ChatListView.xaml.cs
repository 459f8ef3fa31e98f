using System;
using System.Reactive.Linq;
using ReactiveUI;
using MinoTec.Models;
using MinoTec.Models.ApplicationState;
using MinoTec.ViewModels;

namespace MinoTec.Views
{
    /// <summary>
    /// The chats of the current account beside the selected chat.
    /// </summary>
    public partial class ChatListView : ReactiveUserControl<ChatListViewModel>
    {
        private readonly IApplicationState _applicationState;

        public ChatListView(IApplicationState applicationState, ChatListViewModel viewModel)
        {
            InitializeComponent();
            _applicationState = applicationState;
            ViewModel = viewModel;
            DataContext = ViewModel;

            // Each opened chat gets a new details view; the previous one stops following its chat.
            ViewModel.WhenAnyValue(x => x.OpenedChat)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(OpenChat);
        }

        private void OpenChat(Chat chat)
        {
            (ChatDetailsControl.Content as ChatDetailsView)?.ViewModel?.Dispose();
            ChatDetailsControl.Content = chat == null ? null : new ChatDetailsView(_applicationState, chat);
        }
    }
}
