namespace MinoTec.Services
{
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Threading.Tasks;
    using MinoTec.util;
    using MinoTec.util.HttpResponsesClasses;

    /// <summary>
    /// The web API client: every request is a form post signed with the sip login's sign and,
    /// after the token request, the account's auth token.
    /// </summary>
    public interface IHttpService
    {
        /// <summary>
        /// Gets the sign of a sip login: the lower-case hex MD5 of the login and the nonce.
        /// </summary>
        /// <param name="sip">
        /// The sip login.
        /// </param>
        /// <returns>
        /// The sign.
        /// </returns>
        string GetSign(string sip);

        /// <summary>
        /// Requests an auth token for the login and password.
        /// </summary>
        Task<HttpResponseMessage> GetAuthTokenAsync(string sign, string sip, string password);

        /// <summary>
        /// Requests a Windows client auth token for the login and password.
        /// </summary>
        Task<HttpResponseMessage> GetWindowsAuthTokenAsync(string sign, string sip, string password);

        /// <summary>
        /// Requests the balance.
        /// </summary>
        Task<HttpResponseMessage> GetBalanceAsync(string sign, string authToken, string sip);

        /// <summary>
        /// Requests the proved numbers.
        /// </summary>
        Task<HttpResponseMessage> GetProvedNumbersAsync(string sign, string authToken, string sip);

        /// <summary>
        /// Requests the caller ID info.
        /// </summary>
        Task<HttpResponseMessage> GetCallerIdAsync(string sign, string authToken, string sip);

        /// <summary>
        /// Sets the caller ID; true when the server accepted it.
        /// </summary>
        Task<bool> SetCallerIdAsync(string sign, string authToken, string sip, string number);

        /// <summary>
        /// Gets the auth token, asking once more when the first answer is not a success; an empty
        /// string when the answer holds no token.
        /// </summary>
        Task<string> GetParsedTokenAsync(string sign, string sip, string password);

        /// <summary>
        /// Gets the Windows client auth token; an empty string when the answer holds no token.
        /// </summary>
        Task<string> GetParsedWindowsTokenAsync(string sign, string sip, string password);

        /// <summary>
        /// Gets the balance; null when the answer cannot be parsed.
        /// </summary>
        Task<Balance> GetParsedBalanceAsync(string sign, string authToken, string sip);

        /// <summary>
        /// Gets the proved numbers; null when the answer cannot be parsed.
        /// </summary>
        Task<IEnumerable<string>> GetParsedProvedNumbers(string sign, string authToken, string sip);

        /// <summary>
        /// Gets the caller ID; null when the answer cannot be parsed.
        /// </summary>
        Task<string> GetParsedCallerIdAsync(string sign, string authToken, string sip);

        /// <summary>
        /// Requests the call rate for a destination number.
        /// </summary>
        Task<HttpResponseMessage> GetCallRateAsync(string sign, string authToken, string sip, string number);

        /// <summary>
        /// Gets the call rate for a destination number as "cost currency/min".
        /// </summary>
        Task<string> GetParsedCallRateAsync(string sign, string authToken, string sip, string number);

        /// <summary>
        /// Requests the forwarding number and state.
        /// </summary>
        Task<HttpResponseMessage> GetRedirectionNumberAsync(string sign, string authToken, string sip);

        /// <summary>
        /// Gets the forwarding number and state; null when the answer cannot be parsed.
        /// </summary>
        Task<RedirectionInfo> GetParsedRedirectionNumberAsync(string sign, string authToken, string sip);

        /// <summary>
        /// Sets the forwarding number; true when the server accepted it.
        /// </summary>
        Task<bool> SetRedirectionNumberAsync(string sign, string authToken, string sip, string number);

        /// <summary>
        /// Sets the forwarding state; true when the server accepted it.
        /// </summary>
        Task<bool> SetRedirectionStatusAsync(string sign, string authToken, string sip, RedirectionStatus status);

        /// <summary>
        /// Gets the raw update answer; an empty string when the request failed.
        /// </summary>
        Task<string> GetXmlUpdateDataAsync(string sip, string winAuthToken, string sign);

        /// <summary>
        /// Sends a prepared request through the service's client and base address.
        /// </summary>
        Task<HttpResponseMessage> SendRequest(HttpRequestMessage request);

        /// <summary>
        /// Posts the form parameters to the path registered for <paramref name="currentMethod"/>
        /// and returns the answer's body.
        /// </summary>
        /// <param name="currentMethod">
        /// The key of the path table, such as "SendMessageAsync".
        /// </param>
        /// <param name="parameters">
        /// The form fields.
        /// </param>
        /// <returns>
        /// The answer's body.
        /// </returns>
        Task<string> PostAndGetResponseAsync(string currentMethod, IDictionary<string, string> parameters);
    }
}
