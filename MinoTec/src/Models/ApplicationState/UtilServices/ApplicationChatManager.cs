/*
 * Handles chats for an account, falling back to ApplicationState's CurrentAccount: opening a chat
 * by number, sending messages directly or through the API, deleting chats, and loading a chat's
 * stored history. Incoming messages raise a tray notification and increase ApplicationState's
 * missed-message count.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using Splat;
using System.Windows.Forms;
using MinoTec.Localization;
using MinoTec.Services;
using MinoTec.util;

namespace MinoTec.Models.ApplicationState.UtilServices
{
    public class ApplicationChatManager
    {
        private readonly ApplicationState _applicationState;

        private readonly ISipUriCoder _sipUriCoder;
        private readonly IPersistenceService _persistenceService;
        public const int MaxMessageLength = 918;

        public ApplicationChatManager(
            ApplicationState applicationState,
            ISipUriCoder sipUriCoder,
            IPersistenceService persistenceService)
        {
            _applicationState = applicationState;
            // Null dependencies fall back to Splat's locator, even though these parameters have no
            // default values.
            _sipUriCoder = sipUriCoder ?? Locator.Current.GetService<ISipUriCoder>();
            _persistenceService = persistenceService ?? Locator.Current.GetService<IPersistenceService>();
        }

        public Chat CreateChat(string number, AccountModel account = null)
        {
            // The number is encoded as a SIP URI on the account's server and passed together with
            // the raw number; GetOrCreateChat decides whether an existing chat is reused.
            return (account ?? _applicationState.CurrentAccount).GetOrCreateChat(
                _sipUriCoder.EncodeSipUri(number, (account ?? _applicationState.CurrentAccount).ServerName),
                number);
        }

        /// <summary>
        /// Unlike SendMessageToChatThroughApi, this sends without an offline-mode check.
        /// </summary>
        public void SendMessageToChat(Chat chat, string message, AccountModel account = null)
        {
            (account ?? _applicationState.CurrentAccount).GenerateAndSendMessageToChat(message, chat, false);
        }

        public async Task SendMessageToChatThroughApi(Chat chat, string message, AccountModel account = null)
        {
            var chosenAccount = account ?? _applicationState.CurrentAccount;
            // In offline mode nothing is sent and the task completes at once.
            if (chosenAccount.IsOfflineMode)
                return;

            await chosenAccount.GenerateAndSendMessageToChatThroughApi(message, chat, false);
        }

        public async Task DeleteChat(Chat chat, AccountModel account = null)
        {
            await (account ?? _applicationState.CurrentAccount).DeleteChat(chat);
        }

        public void NotifyAboutMessages(int messagesCount)
        {
            _applicationState.LastBalloonTipType = BalloonTipType.Message;
            _applicationState.AppNotifyIcon.ShowBalloonTip(100,
                Localization.Localization.NewMessagesNotifyTitle,
                $"{Localization.Localization.NewMessagesNotifyText}: {messagesCount}",
                ToolTipIcon.Info);

            // The count is added rather than incremented, so one notice for five messages raises
            // MissedMsgCount by five.
            _applicationState.MissedMsgCount += messagesCount;
        }

        public async Task RestoreMessagesForChat(Chat chat)
        {
            var restoredMessages = await _persistenceService.RestoreMessagesForChat(chat);
            chat.AddMessageToHistory(restoredMessages);
            // IsLoading is cleared only after the restored messages are added; if the restore
            // throws, it is not cleared here.
            _applicationState.IsLoading = false;
        }
    }
}
