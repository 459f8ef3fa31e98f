namespace MinoTec.util.MessageReponses
{
    using Newtonsoft.Json;

    /// <summary>
    /// The Server message.
    /// </summary>
    public class ServerMessage
    {
        /// <summary>
        /// Gets or sets the server id.
        /// </summary>
        [JsonProperty("server_id")]
        public string ServerId { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the body.
        /// </summary>
        [JsonProperty("body")]
        public string Body { get; set; }

        /// <summary>
        /// Gets or sets the timestamp.
        /// </summary>
        [JsonProperty("timestamp")]
        public string Timestamp { get; set; }

        /// <summary>
        /// Gets or sets the server timestamp.
        /// </summary>
        [JsonProperty("server_timestamp")]
        public string ServerTimestamp { get; set; }

        /// <summary>
        /// Gets or sets the number.
        /// </summary>
        [JsonProperty("number")]
        public string Number { get; set; }

        /// <summary>
        /// Gets or sets the caller name.
        /// </summary>
        [JsonProperty("caller_name")]
        public string CallerName { get; set; }

        /// <summary>
        /// Gets or sets the called DID.
        /// </summary>
        [JsonProperty("called_did")]
        public string CalledDid { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether incoming.
        /// </summary>
        [JsonProperty("incoming")]
        public bool Incoming { get; set; }
    }
}
