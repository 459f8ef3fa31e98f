namespace MinoTec.util.MessageReponses
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    /// <summary>
    /// One page of messages from the web API.
    /// </summary>
    public class GetMessagesResponse
    {
        /// <summary>
        /// Gets or sets the status, an HTTP-like code such as "200".
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets the messages.
        /// </summary>
        [JsonProperty("messages")]
        public List<ServerMessage> Messages { get; set; }
    }
}
