/*
 * Declares the messaging contract: sending a chat message and fetching message history. Each
 * operation comes as a raw string result and as a parsed response object. It also has helpers that
 * turn a server message into a chat message and that check whether a fetch succeeded.
 */
using System;
using System.Threading.Tasks;
using MinoTec.Models;
using MinoTec.util.MessageReponses;

namespace MinoTec.Services
{
    public interface IMessageService
    {
        Task<string> SendMessageRaw(string clientId, string type, string sip, string sign, string authToken, string number, string message);
        Task<MessageSendingResponse> SendMessage(string clientId, string type, string sip, string sign, string authToken, string number, string message);
        /// <summary>
        /// Overload that takes account and chat message objects instead of the separate string
        /// arguments.
        /// </summary>
        Task<MessageSendingResponse> SendMessage(AccountModel account, ChatMessage message, string sign, string authToken, string number);

        Task<string> GetMessagesRaw(string startTime, string sip, string sign, string authToken, string endTime = "", int offset = 0);
        Task<GetMessagesResponse> GetMessages(string startTime, string sip, string sign, string authToken, string endTime = "", int offset = 0);
        Task<GetMessagesResponse> GetMessages(DateTime startTime, AccountModel account,
            string sign, string authToken, DateTime? endTime = null, int offset = 0);
        ChatMessage ParseServerMessage(ServerMessage message);
        /// <summary>
        /// Unlike GetMessages, this takes no offset argument.
        /// </summary>
        Task< GetMessagesResponse> GetAllMessages(string startTime, string sip, string sign, string authToken, string endTime = "");
        Task<GetMessagesResponse> GetAllMessages(DateTime startTime, AccountModel account,
            string sign, string authToken, DateTime? endTime = null);

        /// <summary>
        /// The callback takes no arguments and returns a ChatMessage.
        /// </summary>
        void SetMessageCallback(Func<ChatMessage> messageHandler);

        bool IsRequestSucceed(GetMessagesResponse response);
    }
}
