using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using DynamicData;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using MinoTec.Services;
using MinoTec.util.MessageReponses;

namespace MinoTec.Models
{
    /// <summary>
    /// A conversation of one account with one number. The chat itself is stored without its
    /// messages; PersistenceService keeps them under their own key. ReactiveObject is a data
    /// contract, so only the data members are stored.
    /// </summary>
    [DataContract]
    public class Chat : ReactiveObject
    {
        private readonly SourceList<ChatMessage> _chatHistory = new SourceList<ChatMessage>();

        private readonly IPersistenceService _persistenceService;

        [JsonConstructor]
        public Chat(string contactSipUri, string ownerUid, string contactNumber, string contactName,
            string lastMessageLine, string lastMessageTime, IPersistenceService persistenceService = null)
        {
            ContactSipUri = contactSipUri;
            OwnerUid = ownerUid;
            ContactNumber = contactNumber;
            ContactName = contactName;
            LastMessageLine = lastMessageLine;
            LastMessageTime = lastMessageTime;
            _persistenceService = persistenceService ?? Locator.Current.GetService<IPersistenceService>();
        }

        [DataMember]
        public string ContactSipUri { get; }

        /// <summary>
        /// The Uid of the account the chat belongs to.
        /// </summary>
        [DataMember]
        public string OwnerUid { get; }

        [DataMember]
        [Reactive] public string ContactNumber { get; set; }

        [DataMember]
        [Reactive] public string ContactName { get; set; }

        [DataMember]
        [Reactive] public string LastMessageLine { get; set; }

        [DataMember]
        [Reactive] public string LastMessageTime { get; set; }

        [DataMember]
        [Reactive] public int NewMessagesCount { get; set; }

        /// <summary>
        /// Set when the chat is deleted, so that a late new message does not store it again.
        /// </summary>
        [DataMember]
        public bool IsChatDeleted { get; set; }

        public IEnumerable<ChatMessage> Messages => _chatHistory.Items;

        public static Chat Create(string sipUri, string contactName, string contactNumber, string ownerUid)
        {
            return new Chat(sipUri, ownerUid, contactNumber, contactName, "", "");
        }

        public IObservable<IChangeSet<ChatMessage>> ConnectToChatHistory()
        {
            return _chatHistory.Connect();
        }

        /// <summary>
        /// Adds a message to the history as it is, without storing the chat.
        /// </summary>
        public void AddMessageToHistory(ChatMessage message)
        {
            _chatHistory.Add(message);
        }

        /// <summary>
        /// Adds messages to the history as they are, without storing the chat.
        /// </summary>
        public void AddMessageToHistory(IEnumerable<ChatMessage> messages)
        {
            _chatHistory.AddRange(messages);
        }

        /// <summary>
        /// Adds a message, shows it as the chat's last line and stores the chat with its messages.
        /// </summary>
        public void AddNewMessage(ChatMessage message)
        {
            _chatHistory.Add(message);
            LastMessageLine = message.Message;
            LastMessageTime = message.StringTime;
            Persist();
        }

        /// <summary>
        /// Marks the outgoing message with the response's client id as sent when the status is a
        /// 2xx code, gives it the server's id and stores the chat.
        /// </summary>
        public void UpdateMessageStatus(MessageSendingResponse response)
        {
            var message = _chatHistory.Items.FirstOrDefault(x => x.ClientId == response.ClientId);
            if (message == null)
            {
                return;
            }

            message.IsSent = response.Status?.StartsWith("2") == true;
            message.ServerId = response.ServerId ?? "";
            Persist();
        }

        private void Persist()
        {
            if (IsChatDeleted || _persistenceService == null)
            {
                return;
            }

            _persistenceService.PersistChatStateAsync(this).ContinueWith(task =>
                Endpoint.instance()?.utilLogWrite(3, "Chat", $"Cannot store chat {ContactNumber}: {task.Exception?.Message}"),
                System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
