// Stand-in for the web API server: the shape of its data file (sign nonce, accounts, rates by
// destination prefix, update version) and of the text messages it keeps.
namespace MinoTec.Stubs.ApiServer
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    /// <summary>
    /// The content of the data file.
    /// </summary>
    public class ApiData
    {
        /// <summary>
        /// Gets or sets the nonce appended to the sip login before hashing it into the sign.
        /// </summary>
        [JsonProperty("sign_nonce")]
        public string SignNonce { get; set; }

        /// <summary>
        /// Gets or sets the accounts.
        /// </summary>
        [JsonProperty("accounts")]
        public List<ApiAccount> Accounts { get; set; } = new List<ApiAccount>();

        /// <summary>
        /// Gets or sets the call rates.
        /// </summary>
        [JsonProperty("rates")]
        public List<ApiRate> Rates { get; set; } = new List<ApiRate>();

        /// <summary>
        /// Gets or sets the newest version offered as an update.
        /// </summary>
        [JsonProperty("update")]
        public ApiUpdate Update { get; set; }
    }

    /// <summary>
    /// An account of the web API.
    /// </summary>
    public class ApiAccount
    {
        [JsonProperty("sip")]
        public string Sip { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonProperty("balance")]
        public ApiBalance Balance { get; set; }

        [JsonProperty("proved_numbers")]
        public List<string> ProvedNumbers { get; set; } = new List<string>();

        [JsonProperty("caller_id")]
        public string CallerId { get; set; }

        [JsonProperty("redirection")]
        public ApiRedirection Redirection { get; set; } = new ApiRedirection();
    }

    /// <summary>
    /// The balance of an account, in the shape the balance path answers.
    /// </summary>
    public class ApiBalance
    {
        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("currency")]
        public string Currency { get; set; }

        [JsonProperty("symbol")]
        public string Symbol { get; set; }
    }

    /// <summary>
    /// The call forwarding of an account; state is "off", "full" or "condition".
    /// </summary>
    public class ApiRedirection
    {
        [JsonProperty("number")]
        public string Number { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }
    }

    /// <summary>
    /// The rate of the destinations that start with a prefix.
    /// </summary>
    public class ApiRate
    {
        [JsonProperty("prefix")]
        public string Prefix { get; set; }

        [JsonProperty("cost")]
        public string Cost { get; set; }

        [JsonProperty("currency")]
        public string Currency { get; set; }
    }

    /// <summary>
    /// The newest version, in the shape the version path answers under "data".
    /// </summary>
    public class ApiUpdate
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("changelog")]
        public string Changelog { get; set; }
    }

    /// <summary>
    /// A text message as the messages path answers it.
    /// </summary>
    public class ApiMessage
    {
        [JsonProperty("server_id")]
        public string ServerId { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("body")]
        public string Body { get; set; }

        [JsonProperty("timestamp")]
        public string Timestamp { get; set; }

        [JsonProperty("server_timestamp")]
        public string ServerTimestamp { get; set; }

        [JsonProperty("number")]
        public string Number { get; set; }

        [JsonProperty("caller_name")]
        public string CallerName { get; set; }

        [JsonProperty("called_did")]
        public string CalledDid { get; set; }

        [JsonProperty("incoming")]
        public bool Incoming { get; set; }
    }
}
