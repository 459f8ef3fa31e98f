// Stand-in for the web API server: answers the paths HttpService and MessageService post to,
// from the accounts, rates and update of a data file, keeping caller ID, forwarding, tokens and
// text messages in memory. Listens on http://127.0.0.1:PORT/ only.
namespace MinoTec.Stubs.ApiServer
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;
    using Newtonsoft.Json;

    /// <summary>
    /// The web API stand-in server.
    /// </summary>
    public class ApiServer
    {
        #region Private fields.

        /// <summary>
        /// The number of messages in one page of the messages path.
        /// </summary>
        private const int MessagesPageSize = 50;

        private readonly HttpListener _listener = new HttpListener();

        private readonly ApiData _data;

        /// <summary>
        /// The token paths, by path, each given the caller's account and form.
        /// </summary>
        private readonly Dictionary<string, Func<ApiAccount, IDictionary<string, string>, Answer>> _tokenPaths;

        /// <summary>
        /// The tokens issued, by sip login.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _tokens = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// The text messages kept, each for its owner, in the order they arrived.
        /// </summary>
        private readonly List<StoredMessage> _messages = new List<StoredMessage>();

        /// <summary>
        /// Guards the accounts, tokens and messages.
        /// </summary>
        private readonly object _stateLock = new object();

        private long _lastServerId;

        #endregion

        #region Constructor.

        /// <summary>
        /// Initializes a new instance of the <see cref="ApiServer"/> class.
        /// </summary>
        /// <param name="port">The port to listen on at 127.0.0.1.</param>
        /// <param name="dataFilePath">The JSON data file with the nonce, accounts, rates and update.</param>
        public ApiServer(int port, string dataFilePath)
        {
            _data = JsonConvert.DeserializeObject<ApiData>(File.ReadAllText(dataFilePath));
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _tokenPaths = new Dictionary<string, Func<ApiAccount, IDictionary<string, string>, Answer>>
                {
                    { "/windows/getbalance/", GetBalance },
                    { "/windows/pbx/provednumbers/", GetProvedNumbers },
                    { "/windows/callerid/info/", GetCallerId },
                    { "/windows/callerid/update/", SetCallerId },
                    { "/windows/getrate/", GetRate },
                    { "/windows/redirection/info/", GetRedirection },
                    { "/windows/redirection/update/", SetRedirectionNumber },
                    { "/windows/redirection/status/", SetRedirectionStatus },
                    { "/windows/version/", GetVersion },
                    { "/windows/sms/send/", SendMessage },
                    { "/windows/sms/get/", GetMessages }
                };
        }

        #endregion

        #region Functions.

        /// <summary>
        /// Starts listening and answering requests.
        /// </summary>
        public void Start()
        {
            _listener.Start();
            Task.Run(ListenAsync);
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public void Stop()
        {
            _listener.Close();
        }

        private async Task ListenAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }

                _ = Task.Run(() => Respond(context));
            }
        }

        private void Respond(HttpListenerContext context)
        {
            Answer answer;
            try
            {
                answer = Dispatch(context.Request.Url.AbsolutePath, ReadForm(context.Request));
            }
            catch (Exception e)
            {
                Console.WriteLine($"ApiServer: {context.Request.Url.AbsolutePath}: {e.Message}");
                answer = new Answer(500, new { status = "500" });
            }

            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer.Body));
            context.Response.StatusCode = answer.HttpCode;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static Dictionary<string, string> ReadForm(HttpListenerRequest request)
        {
            string body;
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            var form = new Dictionary<string, string>();
            foreach (var pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split(new[] { '=' }, 2);
                form[WebUtility.UrlDecode(parts[0])] = parts.Length > 1 ? WebUtility.UrlDecode(parts[1]) : string.Empty;
            }

            return form;
        }

        /// <summary>
        /// Checks the sign (and, on token paths, the token) and answers the path.
        /// </summary>
        private Answer Dispatch(string path, IDictionary<string, string> form)
        {
            var isTokenRequest = path == "/windows/auth/sip/gettoken/";
            if (!isTokenRequest && !_tokenPaths.ContainsKey(path))
            {
                return new Answer(404, new { status = "404" });
            }

            var sip = Field(form, "sip");
            if (Field(form, "sign") != GetSign(sip))
            {
                return Forbidden();
            }

            lock (_stateLock)
            {
                var account = _data.Accounts.FirstOrDefault(a => a.Sip == sip);
                if (isTokenRequest)
                {
                    return GetToken(account, form);
                }

                if (account == null
                    || !_tokens.TryGetValue(sip, out var tokens)
                    || !tokens.Contains(Field(form, "auth_token")))
                {
                    return Forbidden();
                }

                return _tokenPaths[path](account, form);
            }
        }

        private Answer GetToken(ApiAccount account, IDictionary<string, string> form)
        {
            if (account == null || account.Password != Field(form, "pass"))
            {
                return Ok(new { status = "401" });
            }

            var token = Guid.NewGuid().ToString("N");
            if (!_tokens.ContainsKey(account.Sip))
            {
                _tokens[account.Sip] = new HashSet<string>();
            }

            _tokens[account.Sip].Add(token);
            return Ok(new { status = "200", auth_token = token });
        }

        private Answer GetBalance(ApiAccount account, IDictionary<string, string> form)
        {
            return Ok(account.Balance);
        }

        private Answer GetProvedNumbers(ApiAccount account, IDictionary<string, string> form)
        {
            var numbers = account.ProvedNumbers
                .Select((number, index) => new { number, index })
                .ToDictionary(n => n.index.ToString(CultureInfo.InvariantCulture), n => n.number);
            return Ok(new { status = "200", numbers });
        }

        private Answer GetCallerId(ApiAccount account, IDictionary<string, string> form)
        {
            return Ok(new { status = "200", info = new { caller_id = account.CallerId } });
        }

        private Answer SetCallerId(ApiAccount account, IDictionary<string, string> form)
        {
            account.CallerId = Field(form, "number");
            return Ok(new { status = "200" });
        }

        /// <summary>
        /// Answers the rate of the longest prefix the dialled number starts with, after a leading '+'.
        /// </summary>
        private Answer GetRate(ApiAccount account, IDictionary<string, string> form)
        {
            var destination = Field(form, "dst").TrimStart('+');
            var rate = _data.Rates
                .Where(r => destination.StartsWith(r.Prefix, StringComparison.Ordinal))
                .OrderByDescending(r => r.Prefix.Length)
                .FirstOrDefault();
            if (rate == null)
            {
                return new Answer(404, new { status = "404" });
            }

            return Ok(new { cost = rate.Cost, currency = rate.Currency });
        }

        private Answer GetRedirection(ApiAccount account, IDictionary<string, string> form)
        {
            return Ok(new { status = "200", info = account.Redirection });
        }

        private Answer SetRedirectionNumber(ApiAccount account, IDictionary<string, string> form)
        {
            account.Redirection.Number = Field(form, "number");
            return Ok(new { status = "200" });
        }

        private Answer SetRedirectionStatus(ApiAccount account, IDictionary<string, string> form)
        {
            account.Redirection.State = Field(form, "status");
            return Ok(new { status = "200" });
        }

        private Answer GetVersion(ApiAccount account, IDictionary<string, string> form)
        {
            return Ok(new { status = "200", data = _data.Update });
        }

        /// <summary>
        /// Keeps the message as outgoing for the sender and, when the destination is the sip login
        /// or a proved number of another account, as incoming (from the sender's login) for that one.
        /// </summary>
        private Answer SendMessage(ApiAccount account, IDictionary<string, string> form)
        {
            var destination = Field(form, "number");
            var serverId = (++_lastServerId).ToString(CultureInfo.InvariantCulture);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            ApiMessage CreateMessage(string number, bool incoming) => new ApiMessage
                {
                    ServerId = serverId,
                    Type = Field(form, "type"),
                    Body = Field(form, "message"),
                    Timestamp = now.ToString(CultureInfo.InvariantCulture),
                    ServerTimestamp = now.ToString(CultureInfo.InvariantCulture),
                    Number = number,
                    CallerName = string.Empty,
                    CalledDid = destination,
                    Incoming = incoming
                };

            _messages.Add(new StoredMessage(account.Sip, now, CreateMessage(destination, false)));
            var receiver = _data.Accounts.FirstOrDefault(
                a => a != account && (a.Sip == destination || a.ProvedNumbers.Contains(destination)));
            if (receiver != null)
            {
                _messages.Add(new StoredMessage(receiver.Sip, now, CreateMessage(account.Sip, true)));
            }

            return Ok(new { status = "200", client_id = Field(form, "client_id"), server_id = serverId });
        }

        /// <summary>
        /// Answers one page of the caller's messages with start_time &lt;= server time &lt; end_time
        /// (an empty end_time is now), oldest first, skipping offset messages.
        /// </summary>
        private Answer GetMessages(ApiAccount account, IDictionary<string, string> form)
        {
            var startTime = ParseUnixTime(Field(form, "start_time"));
            var endText = Field(form, "end_time");
            var endTime = string.IsNullOrEmpty(endText) ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() : ParseUnixTime(endText);
            var offsetText = Field(form, "offset");
            var offset = string.IsNullOrEmpty(offsetText) ? 0 : int.Parse(offsetText, CultureInfo.InvariantCulture);

            var messages = _messages
                .Where(m => m.Owner == account.Sip && m.ServerTime >= startTime && m.ServerTime < endTime)
                .OrderBy(m => m.ServerTime)
                .Skip(offset)
                .Take(MessagesPageSize)
                .Select(m => m.Message)
                .ToList();
            return Ok(new { status = "200", messages });
        }

        /// <summary>
        /// The sign the client must send: lower-case hex MD5 of the sip login and the nonce.
        /// </summary>
        private string GetSign(string sip)
        {
            using (var md5 = MD5.Create())
            {
                return string.Concat(
                    md5.ComputeHash(Encoding.UTF8.GetBytes(sip + _data.SignNonce)).Select(b => b.ToString("x2")));
            }
        }

        private static long ParseUnixTime(string text)
        {
            return (long)decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        private static string Field(IDictionary<string, string> form, string name)
        {
            return form.TryGetValue(name, out var value) ? value : string.Empty;
        }

        private static Answer Ok(object body)
        {
            return new Answer(200, body);
        }

        private static Answer Forbidden()
        {
            return new Answer(403, new { status = "403" });
        }

        #endregion

        /// <summary>
        /// An HTTP status code and the JSON body to send with it.
        /// </summary>
        private class Answer
        {
            public Answer(int httpCode, object body)
            {
                HttpCode = httpCode;
                Body = body;
            }

            public int HttpCode { get; }

            public object Body { get; }
        }

        /// <summary>
        /// A text message kept for one account.
        /// </summary>
        private class StoredMessage
        {
            public StoredMessage(string owner, long serverTime, ApiMessage message)
            {
                Owner = owner;
                ServerTime = serverTime;
                Message = message;
            }

            public string Owner { get; }

            public long ServerTime { get; }

            public ApiMessage Message { get; }
        }
    }
}
