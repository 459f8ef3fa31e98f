namespace MinoTec.Services
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Splat;
    using MinoTec.Models;
    using MinoTec.util.MessageReponses;

    /// <summary>
    /// Sends text messages and fetches an account's messages through the web API.
    /// </summary>
    public class MessageService : IMessageService
    {
        /// <summary>
        /// The most messages the web API answers in one page.
        /// </summary>
        private const int PageSize = 50;

        /// <summary>
        /// The http service.
        /// </summary>
        private readonly IHttpService _httpService;

        /// <summary>
        /// The message handler kept by <see cref="SetMessageCallback"/>.
        /// </summary>
        private Func<ChatMessage> _messageHandler;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageService"/> class.
        /// </summary>
        /// <param name="httpService">
        /// The http service; taken from the locator when null.
        /// </param>
        public MessageService(IHttpService httpService = null)
        {
            _httpService = httpService ?? Locator.Current.GetService<IHttpService>();
        }

        /// <inheritdoc />
        public async Task<string> SendMessageRaw(string clientId, string type, string sip, string sign, string authToken, string number, string message)
        {
            var parameters = new Dictionary<string, string>
                                 {
                                     { "client_id", clientId },
                                     { "type", type },
                                     { "sip", sip },
                                     { "sign", sign },
                                     { "auth_token", authToken },
                                     { "number", number },
                                     { "message", message }
                                 };

            return await _httpService.PostAndGetResponseAsync("SendMessageAsync", parameters);
        }

        /// <inheritdoc />
        public async Task<MessageSendingResponse> SendMessage(string clientId, string type, string sip, string sign, string authToken, string number, string message)
        {
            var response = await SendMessageRaw(clientId, type, sip, sign, authToken, number, message);
            return JsonConvert.DeserializeObject<MessageSendingResponse>(response);
        }

        /// <inheritdoc />
        public async Task<MessageSendingResponse> SendMessage(AccountModel account, ChatMessage message, string sign, string authToken, string number)
        {
            return await SendMessage(message.ClientId, "sms", account.SipUserName, sign, authToken, number, message.Message);
        }

        /// <inheritdoc />
        public async Task<string> GetMessagesRaw(string startTime, string sip, string sign, string authToken, string endTime = "", int offset = 0)
        {
            var parameters = new Dictionary<string, string>
                                 {
                                     { "start_time", startTime },
                                     { "end_time", endTime ?? string.Empty },
                                     { "offset", offset.ToString(CultureInfo.InvariantCulture) },
                                     { "sip", sip },
                                     { "sign", sign },
                                     { "auth_token", authToken }
                                 };

            return await _httpService.PostAndGetResponseAsync("GetMessagesAsync", parameters);
        }

        /// <inheritdoc />
        public async Task<GetMessagesResponse> GetMessages(string startTime, string sip, string sign, string authToken, string endTime = "", int offset = 0)
        {
            var response = await GetMessagesRaw(startTime, sip, sign, authToken, endTime, offset);
            return JsonConvert.DeserializeObject<GetMessagesResponse>(response);
        }

        /// <inheritdoc />
        public async Task<GetMessagesResponse> GetMessages(DateTime startTime, AccountModel account, string sign, string authToken, DateTime? endTime = null, int offset = 0)
        {
            return await GetMessages(ToUnixTime(startTime), account.SipUserName, sign, authToken, ToUnixTime(endTime), offset);
        }

        /// <inheritdoc />
        public ChatMessage ParseServerMessage(ServerMessage message)
        {
            var time = DateTimeOffset.FromUnixTimeSeconds(long.Parse(message.Timestamp, CultureInfo.InvariantCulture))
                .LocalDateTime;
            return new ChatMessage(time, message.Body, message.Incoming, string.Empty, message.ServerId);
        }

        /// <summary>
        /// Fetches every page of the window: the offset moves on by a page while the pages are
        /// full. The answer holds all messages and the status of the last page.
        /// </summary>
        public async Task<GetMessagesResponse> GetAllMessages(string startTime, string sip, string sign, string authToken, string endTime = "")
        {
            var allMessages = new List<ServerMessage>();
            var offset = 0;
            GetMessagesResponse page;
            do
            {
                page = await GetMessages(startTime, sip, sign, authToken, endTime, offset);
                if (page?.Messages == null)
                {
                    break;
                }

                allMessages.AddRange(page.Messages);
                offset += page.Messages.Count;
            }
            while (page.Messages.Count >= PageSize);

            return new GetMessagesResponse { Status = page?.Status, Messages = allMessages };
        }

        /// <inheritdoc />
        public async Task<GetMessagesResponse> GetAllMessages(DateTime startTime, AccountModel account, string sign, string authToken, DateTime? endTime = null)
        {
            return await GetAllMessages(ToUnixTime(startTime), account.SipUserName, sign, authToken, ToUnixTime(endTime));
        }

        /// <inheritdoc />
        public void SetMessageCallback(Func<ChatMessage> messageHandler)
        {
            _messageHandler = messageHandler;
        }

        /// <inheritdoc />
        public bool IsRequestSucceed(GetMessagesResponse response)
        {
            return response?.Status != null && response.Status.StartsWith("2");
        }

        /// <summary>
        /// Turns a local time into unix seconds (UTC) as a decimal string; null gives "".
        /// </summary>
        /// <param name="time">
        /// The local time.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        private static string ToUnixTime(DateTime? time)
        {
            return time == null
                       ? string.Empty
                       : new DateTimeOffset(time.Value).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        }
    }
}
