/*
 * Talks to the account's web API over one HttpClient, whose base address and 15-second timeout are
 * set once in the constructor. Each request method packs its arguments, usually a sign, an auth
 * token and the SIP login, into a form-encoded body. It then passes a logical method name to
 * PostAsync, which maps the name to a relative path and posts. The GetParsed and Set methods read
 * the body with Json.NET: token, balance, numbers, caller ID, rate and redirection data come from
 * known keys. Set calls succeed only on a 2xx HTTP answer whose status field starts with 2, and
 * GetSign derives the sign value from the SIP login.
 */
namespace MinoTec.Services.impl
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using MinoTec.util;
    using MinoTec.util.HttpResponsesClasses;

    /// <summary>
    /// The http service.
    /// </summary>
    public class HttpService : IHttpService
    {
        #region Private fields.

        /// <summary>
        /// The _http client.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();

        #endregion

        #region Constructor.

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpService"/> class.
        /// </summary>
        /// <param name="baseApiAddress">
        /// The base api address.
        /// </param>
        public HttpService(string baseApiAddress)
        {
            // This sets a process-wide static value, so it affects every connection opened through
            // ServicePointManager in the application, not just this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11
                | SecurityProtocolType.Tls12;
            // new Uri throws on a null or relative address, so the base must be absolute. The
            // relative paths in the table resolve against it.
            this._httpClient.BaseAddress = new Uri(baseApiAddress);
            // TimeSpan takes days, hours, minutes and seconds, so this is 15 seconds. A request
            // that runs longer is canceled, and the exception reaches the catch in PostAsync.
            this._httpClient.Timeout = new TimeSpan(0, 0, 0, 15);
        }

        #endregion

        #region Functions.

        /// <summary>
        /// The api paths dictionary.
        /// </summary>
        private static readonly Dictionary<string, string> _apiPathsDictionary =
            new Dictionary<string, string>
                {
                    { "GetAuthTokenAsync", "/windows/auth/sip/gettoken/" },
                    { "GetBalanceAsync", "/windows/getbalance/" },
                    { "GetProvedNumbersAsync", "/windows/pbx/provednumbers/" },
                    { "GetCallerIdAsync", "/windows/callerid/info/" },
                    { "SetRedirectionNumberAsync", "/windows/redirection/update/" },
                    { "SetCallerIdAsync", "/windows/callerid/update/" },
                    { "GetCallRateAsync", "/windows/getrate/" },
                    { "GetRedirectionNumberAsync", "/windows/redirection/info/" },
                    { "SetRedirectionStatusAsync", "/windows/redirection/status/" },
                    { "GetWindowsAuthTokenAsync", "/windows/auth/sip/gettoken/" },
                    { "GetXmlUpdateDataAsync", "/windows/version/" },
                    { "SendMessageAsync", "/windows/sms/send/" },
                    { "GetMessagesAsync", "/windows/sms/get/" }
                };

        /// <inheritdoc />
        public string GetSign(string sip)
        {
            // Every sign computed here appends this same constant to the login before hashing.
            const string Nonce = "YOUR_SIGN_NONCE";

            var sign = string.Empty;
            using (var md5 = MD5.Create())
            {
                // This is the MD5 of the UTF-8 bytes of the login plus the constant, written as
                // lowercase hex with two digits per byte. The sign is therefore always 32
                // characters, and the same login always gives the same sign.
                sign =
                    string.Join(
                        string.Empty,
                        md5.ComputeHash(Encoding.UTF8.GetBytes(sip + Nonce)).Select(b => b.ToString("x2")));
            }
            return sign;
        }

        /// <inheritdoc />
        public async Task<HttpResponseMessage> GetAuthTokenAsync(string sign, string sip, string password)
        {
            var parameters = new Dictionary<string, string>
                                 {
                                     {"sign", sign},
                                     {"sip", sip},
                                     {"pass", password}
                                 };

            // Returns the raw response without checking its status; GetParsedTokenAsync does the
            // parsing.
            return await this.PostAsync("GetAuthTokenAsync", parameters);
        }

        /// <inheritdoc />
        public async Task<HttpResponseMessage> GetWindowsAuthTokenAsync(string sign, string sip, string password)
        {
            var parameters = new Dictionary<string, string>
            {
                { "sign", sign },
                { "sip", sip },
                { "pass", password }
            };

            // Sends the same form as GetAuthTokenAsync, and through the path table it reaches the
            // same URL; only the lookup key differs.
            return await this.PostAsync("GetWindowsAuthTokenAsync", parameters);
        }

        /// <inheritdoc />
        public async Task<HttpResponseMessage> GetBalanceAsync(string sign, string authToken, string sip)
        {
            var parameters = new Dictionary<string, string>
                                 {
                                     {"sign", sign},
                                     {"auth_token", authToken},
                                     {"sip", sip}
                                 };

            // Returns the raw response; GetParsedBalanceAsync reads it.
            return await this.PostAsync("GetBalanceAsync", parameters);
        }

        /// <inheritdoc />
        public async Task<HttpResponseMessage> GetProvedNumbersAsync(string sign, string authToken, string sip)
        {
            var parameters = new Dictionary<string, string>
                                 {
                                     { "sign", sign },
                                     { "auth_token", authToken },
                                     { "sip", sip }
                                 };

            return await this.PostAsync("GetProvedNumbersAsync", parameters);
        }

        /// <inheritdoc />
        public async Task<HttpResponseMessage> GetCallerIdAsync(string sign, string authToken, string sip)
        {
            var parameters = new Dictionary<string, string>
                                 {
                                     { "sign", sign },
                                     { "auth_token", authToken },
                                     { "sip", sip }
                                 };

            return await this.PostAsync("GetCallerIdAsync", parameters);
        }

        /// <inheritdoc />
        public async Task<bool> SetCallerIdAsync(string sign, string authToken, string sip, string number)
        {
            var parameters = new Dictionary<string, string>
                                 {
                                     { "sign", sign },
                                     { "auth_token", authToken },
                                     { "sip", sip },
                                     { "number", number }
                                 };

            // An exception from PostAsync propagates. Only a received non-2xx answer gives false.
            var response = await this.PostAsync("SetCallerIdAsync", parameters);

            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            var strResponse = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<Dictionary<string, string>>(strResponse);
            // Example: {"status":"200"} gives true, while {"status":"403"} or a body without a
            // status gives false.
            return result.ContainsKey("status") && result["status"].StartsWith("2");
        }

        /// <inheritdoc />
        public async Task<string> GetParsedTokenAsync(string sign, string sip, string password)
        {
            var response = await this.GetAuthTokenAsync(sign, sip, password);

            var strResponse = await response.Content.ReadAsStringAsync();
            var resp = JsonConvert.DeserializeObject<Dictionary<string, string>>(strResponse);
            // A retry happens only when a status field exists and does not start with 2, and it
            // happens once. The second answer is used whatever its status.
            if (resp != null && resp.ContainsKey("status"))
            {
                if (!resp["status"].StartsWith("2"))
                {
                    response = await this.GetAuthTokenAsync(sign, sip, password);
                    strResponse = await response.Content.ReadAsStringAsync();
                    resp = JsonConvert.DeserializeObject<Dictionary<string, string>>(strResponse);
                }
            }

            try
            {
                // An empty body deserializes to null and gives no token.
                return resp?["auth_token"] ?? string.Empty;
            }
            catch (KeyNotFoundException e)
            {
                // Reached when the parsed body has no auth_token key, such as an error answer. The
                // caller then gets an empty string instead of an exception.
                Console.WriteLine("Cannot take token from response " + e.Message);
                return string.Empty;
            }
        }

        /// <inheritdoc />
        public async Task<string> GetParsedWindowsTokenAsync(string sign, string sip, string password)
        {
            // Unlike GetParsedTokenAsync, this method does not retry on a non-2xx status field.
            var response = await this.GetWindowsAuthTokenAsync(sign, sip, password);

            var strResponse = await response.Content.ReadAsStringAsync();
            var resp = JsonConvert.DeserializeObject<Dictionary<string, string>>(strResponse);

            try
            {
                return resp?["auth_token"] ?? string.Empty;
            }
            catch (KeyNotFoundException e)
            {
                Console.WriteLine("Cannot take token from response " + e.Message);
                return string.Empty;
            }
        }

        /// <inheritdoc />
        public async Task<Balance> GetParsedBalanceAsync(string sign, string authToken, string sip)
        {
            // The HTTP status is not checked. Json.NET fills Balance through its JsonConstructor
            // from the value, currency and symbol keys, and an empty body gives null.
            var response = await this.GetBalanceAsync(sign, authToken, sip);

            var strResponse = await response.Content.ReadAsStringAsync();
            try
            {
                return JsonConvert.DeserializeObject<Balance>(strResponse);
            }
            catch (JsonException e)
            {
                // A malformed body is reported on the console and returned as null instead of
                // being thrown.
                Console.WriteLine("JSON deserialization error when getting balance " + e.Message);
                return null;
            }
        }

        /// <inheritdoc />
        public async Task<IEnumerable<string>> GetParsedProvedNumbers(string sign, string authToken, string sip)
        {
            var response = await this.GetProvedNumbersAsync(sign, authToken, sip);

            var strResponse = await response.Content.ReadAsStringAsync();
            try
            {
                // This is a two-stage parse. The numbers value is a nested object, so ToString
                // turns it back into JSON text, which is read again as a string map. Only the
                // values are returned: {"numbers":{"a":"100","b":"200"}} gives 100 and 200, and
                // the keys are dropped.
                var deserializeObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(strResponse);
                var numbersStr = deserializeObject["numbers"].ToString();
                var finalRes = JsonConvert.DeserializeObject<Dictionary<string, string>>(numbersStr);
                return finalRes.Values;
            }
            catch (JsonException e)
            {
                Console.WriteLine("JSON deserialization error when getting balance " + e.Message);
                return null;
            }
            catch (KeyNotFoundException)
            {
                // An error answer, such as one for an unknown token, has no numbers.
                return null;
            }
        }

        /// <inheritdoc />
        public async Task<string> GetParsedCallerIdAsync(string sign, string authToken, string sip)
        {
            var response = await this.GetCallerIdAsync(sign, authToken, sip);

            var strResponse = await response.Content.ReadAsStringAsync();
            try
            {
                // Uses the same two-stage parse as the proved numbers, reading info and then its
                // caller_id entry.
                var deserializeObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(strResponse);
                var infoStr = deserializeObject["info"].ToString();
                var finalRes = JsonConvert.DeserializeObject<Dictionary<string, string>>(infoStr);
                return finalRes["caller_id"];
            }
            catch (JsonException e)
            {
                Console.WriteLine("JSON deserialization error when getting balance " + e.Message);
                return null;
            }
            catch (KeyNotFoundException)
            {
                // An error answer has no info or caller ID.
                return null;
            }
        }

        /// <inheritdoc />
        public async Task<HttpResponseMessage> GetCallRateAsync(
            string sign,
            string authToken,
            string sip,
            string number)
        {
            var parameters = new Dictionary<string, string>
                                 {
                                     { "sign", sign },
                                     { "auth_token", authToken },
                                     { "sip", sip },
                                     { "dst", number }
                                 };

            // The destination number is sent under the form key dst.
            return await this.PostAsync("GetCallRateAsync", parameters);
        }

        /// <inheritdoc />
        public async Task<string> GetParsedCallRateAsync(string sign, string authToken, string sip, string number)
        {
            var response = await this.GetCallRateAsync(sign, authToken, sip, number);

            var strResponse = await response.Content.ReadAsStringAsync();
            try
            {
                var resp = JsonConvert.DeserializeObject<Dictionary<string, string>>(strResponse);
                // Example: cost 0.05 and currency EUR give "0.05 EUR/min".
                return resp["cost"] + " " + resp["currency"] + "/min";
            }
            catch (JsonException e)
            {
                Console.WriteLine("JSON deserialization error when getting balance " + e.Message);
                return null;
            }
            catch (KeyNotFoundException)
            {
                // An answer without a cost, such as one for a number with no rate, gives no rate.
                return null;
            }
        }

        /// <inheritdoc />
        public async Task<HttpResponseMessage> GetRedirectionNumberAsync(string sign, string authToken, string sip)
        {
            var parameters = new Dictionary<string, string>
                                 {
                                     { "sign", sign },
                                     { "auth_token", authToken },
                                     { "sip", sip }
                                 };

            return await this.PostAsync("GetRedirectionNumberAsync", parameters);
        }

        /// <inheritdoc />
        public async Task<RedirectionInfo> GetParsedRedirectionNumberAsync(string sign, string authToken, string sip)
        {
            var response = await this.GetRedirectionNumberAsync(sign, authToken, sip);

            var strResponse = await response.Content.ReadAsStringAsync();
            try
            {
                // The info value is serialized again and mapped onto RedirectionInfo. Json.NET
                // matches the number and state keys to Number and State ignoring case, and a
                // missing key leaves that property null.
                var deserializeObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(strResponse);
                var infoStr = deserializeObject["info"].ToString();
                var finalRes =
                    JsonConvert.DeserializeObject<RedirectionInfo>(infoStr);
                return finalRes;
            }
            catch (JsonException e)
            {
                Console.WriteLine("JSON deserialization error when getting balance " + e.Message);
                return null;
            }
            catch (KeyNotFoundException)
            {
                // An error answer has no info.
                return null;
            }
        }

        /// <inheritdoc />
        public async Task<bool> SetRedirectionNumberAsync(string sign, string authToken, string sip, string number)
        {
            var parameters = new Dictionary<string, string>
                                 {
                                     { "sign", sign },
                                     { "auth_token", authToken },
                                     { "sip", sip },
                                     { "number", number }
                                 };

            var response = await this.PostAsync("SetRedirectionNumberAsync", parameters);

            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            var strResponse = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<Dictionary<string, string>>(strResponse);
            return result.ContainsKey("status") && result["status"].StartsWith("2");
        }

        /// <inheritdoc />
        public async Task<bool> SetRedirectionStatusAsync(
            string sign,
            string authToken,
            string sip,
            RedirectionStatus status)
        {
            // The status text comes from GetNameAsParameter on the enum value.
            var parameters = new Dictionary<string, string>
                                 {
                                     { "sign", sign },
                                     { "auth_token", authToken },
                                     { "sip", sip },
                                     // ReSharper disable once StringLiteralTypo
                                     { "status", status.GetNameAsParameter() }
                                 };

            var response = await this.PostAsync("SetRedirectionStatusAsync", parameters);

            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            var strResponse = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<Dictionary<string, string>>(strResponse);
            return result.ContainsKey("status") && result["status"].StartsWith("2");
        }

        /// <inheritdoc />
        public async Task<string> GetXmlUpdateDataAsync(string sip, string winAuthToken, string sign)
        {
            // The parameters come in the order sip, winAuthToken, sign, unlike the other methods,
            // which take sign first.
            var parameters = new Dictionary<string, string>
            {
                { "sign", sign },
                { "auth_token", winAuthToken },
                { "sip", sip },
            };

            var response = await this.PostAsync("GetXmlUpdateDataAsync", parameters);

            if (!response.IsSuccessStatusCode)
            {
                // A non-2xx answer gives an empty string, so callers cannot tell it apart from an
                // empty body.
                return string.Empty;
            }

            // Returns the body unparsed.
            return await response.Content.ReadAsStringAsync();
        }

        /// <inheritdoc />
        public async Task<HttpResponseMessage> SendRequest(HttpRequestMessage request)
        {
            // Uses the shared client, so the base address and the 15-second timeout apply. No path
            // lookup or logging is done.
            return await this._httpClient.SendAsync(request);
        }

        /// <inheritdoc />
        public async Task<string> PostAndGetResponseAsync(
            string currentMethod,
            IDictionary<string, string> parameters)
        {
            // The body is read whatever the HTTP status, so error answers come back as text.
            var response = await this.PostAsync(currentMethod, parameters);

            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// The post async.
        /// </summary>
        /// <param name="currentMethod">
        /// The current method.
        /// </param>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        private async Task<HttpResponseMessage> PostAsync(
            string currentMethod,
            IDictionary<string, string> parameters)
        {
            try
            {
                // An unknown method name makes the path lookup throw KeyNotFoundException, which
                // is logged and rethrown like a network error. The paths start with a slash, so
                // they replace any path in the base address: a base ending in /api/ still posts to
                // /windows/... at the host root. A 4xx or 5xx answer is returned, not thrown.
                return await this._httpClient.PostAsync(_apiPathsDictionary[currentMethod], GenerateContent(parameters));
            }
            catch (Exception e)
            {
               // Logs through the pjsua2 endpoint at debug level, and skips logging when no
               // endpoint instance exists. Either way the exception is rethrown unchanged.
               Endpoint.instance()?.utilLogWrite((int)LogLevelEnum.Debug, nameof(HttpService), "Error when trying post: \r\n" + e.Source + "\r\n\r\n" + e.Message + "\r\n\r\n" + e.StackTrace + "\r\n\r\n"
                    + e.InnerException?.Message + "\r\n\r\n");
                throw;
            }
        }

        /// <summary>
        /// The generate content.
        /// </summary>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <returns>
        /// The <see cref="HttpContent"/>.
        /// </returns>
        private static HttpContent GenerateContent(IDictionary<string, string> parameters)
        {
            // The body is sent as application/x-www-form-urlencoded, with each key and value
            // escaped.
            return new FormUrlEncodedContent(parameters);
        }

        /// <summary>
        /// The get url encoded string of parameters.
        /// </summary>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        private static string GetUrlEncodedStringOfParameters(IDictionary<string, string> parameters)
        {
            // Joins the encoded pairs with &. For example, a set to "b c" and d set to "e" gives
            // a=b+c&d=e, because WebUtility.UrlEncode turns spaces into +.
            return string.Join("&", parameters.Select(GetUrlEncodedParameter));
        }

        /// <summary>
        /// The get url encoded parameter.
        /// </summary>
        /// <param name="keyValuePair">
        /// The key value pair.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        private static string GetUrlEncodedParameter(KeyValuePair<string, string> keyValuePair)
        {
            return WebUtility.UrlEncode(keyValuePair.Key) + "=" + WebUtility.UrlEncode(keyValuePair.Value);
        }

        #endregion
    }
}
