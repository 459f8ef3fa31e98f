namespace MinoTec.util.MessageReponses
{
    using Newtonsoft.Json;

    /// <summary>
    /// The answer of the web API to a sent text message.
    /// </summary>
    public class MessageSendingResponse
    {
        /// <summary>
        /// Gets or sets the status, an HTTP-like code such as "200".
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets the client id of the sent message, as the client gave it.
        /// </summary>
        [JsonProperty("client_id")]
        public string ClientId { get; set; }

        /// <summary>
        /// Gets or sets the id the server gave the message.
        /// </summary>
        [JsonProperty("server_id")]
        public string ServerId { get; set; }
    }
}
