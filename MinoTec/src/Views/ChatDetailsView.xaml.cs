using System.Reactive.Disposables;
using System.Windows;
using ReactiveUI;
using MinoTec.Models;
using MinoTec.Models.ApplicationState;
using MinoTec.ViewModels;

namespace MinoTec.Views
{
    /// <summary>
    /// One chat: its messages, the box to send a new one, a call to the contact and the deletion
    /// of the chat after confirmation.
    /// </summary>
    public partial class ChatDetailsView : ReactiveUserControl<ChatDetailsViewModel>
    {
        public ChatDetailsView(IApplicationState applicationState, Chat chat)
        {
            InitializeComponent();
            ViewModel = new ChatDetailsViewModel(applicationState, chat, this);
            DataContext = ViewModel;

            this.WhenActivated(disp =>
            {
                ViewModel.DeleteChatInteraction
                    .RegisterHandler(context =>
                    {
                        var result = MessageBox.Show($"Delete the chat with {context.Input}?", "Chat deletion",
                            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                        context.SetOutput(result == MessageBoxResult.Yes);
                    })
                    .DisposeWith(disp);
            });
        }
    }
}
