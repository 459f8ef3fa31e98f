namespace MinoTec.Services
{
    using System;
    using System.Linq;

    /// <summary>
    /// Builds and takes apart SIP URIs ("sip:number@server") and reads the PBX login form.
    /// A PBX login is "&lt;pbx digits&gt;-&lt;extension digits&gt;", for example "100001-101":
    /// the part after the dash is the inner (extension) number.
    /// </summary>
    public class SipUriCoder : ISipUriCoder
    {
        /// <summary>
        /// The separator between the PBX part and the extension of a PBX login.
        /// </summary>
        private const char PbxSeparator = '-';

        /// <summary>
        /// Builds "sip:number@server".
        /// </summary>
        public string EncodeSipUri(string number, string server)
        {
            return "sip:" + number + "@" + server;
        }

        /// <summary>
        /// Gets the number of "&lt;sip:n@s&gt;", "sip:n@s" or "n@s"; a bare number is returned as it is.
        /// </summary>
        public string GetNumberFromSipUri(string sipUri)
        {
            return DecodeSipUri(sipUri).Item1;
        }

        /// <summary>
        /// Gets the server of "&lt;sip:n@s&gt;", "sip:n@s" or "n@s", without URI parameters such as
        /// ";transport=tcp"; empty when there is no server part.
        /// </summary>
        public string GetServerFromSipUri(string sipUri)
        {
            return DecodeSipUri(sipUri).Item2;
        }

        /// <summary>
        /// Turns "Name &lt;sip:n@s&gt;" or "&lt;sip:n@s&gt;" into "sip:n@s"; text without angle brackets is
        /// returned trimmed.
        /// </summary>
        public string GetUriWithoutBraces(string sipUri)
        {
            var uri = sipUri.Trim();
            var start = uri.IndexOf('<');
            if (start < 0)
            {
                return uri;
            }

            var end = uri.IndexOf('>', start);
            return end < 0 ? uri.Substring(start + 1) : uri.Substring(start + 1, end - start - 1);
        }

        /// <summary>
        /// Splits a SIP URI into its number and server.
        /// </summary>
        /// <returns>
        /// The pair (number, server); the server is empty when the URI has none.
        /// </returns>
        public Tuple<string, string> DecodeSipUri(string sipUri)
        {
            var uri = GetUriWithoutBraces(sipUri);
            var schemeEnd = uri.IndexOf(':');
            var at = uri.IndexOf('@');
            // A scheme ("sip:", "sips:", "tel:") is a colon before the user part.
            if (schemeEnd >= 0 && (at < 0 || schemeEnd < at))
            {
                uri = uri.Substring(schemeEnd + 1);
                at = uri.IndexOf('@');
            }

            var number = at < 0 ? uri : uri.Substring(0, at);
            var server = at < 0 ? string.Empty : uri.Substring(at + 1);
            var parametersStart = server.IndexOfAny(new[] { ';', '?' });
            if (parametersStart >= 0)
            {
                server = server.Substring(0, parametersStart);
            }

            return Tuple.Create(number, server);
        }

        /// <summary>
        /// True for the PBX login form "&lt;digits&gt;-&lt;digits&gt;".
        /// </summary>
        public bool IsNumberPBXType(string number)
        {
            var parts = number.Split(PbxSeparator);
            return parts.Length == 2 && parts.All(part => part.Length > 0 && part.All(char.IsDigit));
        }

        /// <summary>
        /// Gets the extension of a PBX login: the part after the dash; a login without a dash is
        /// returned as it is.
        /// </summary>
        public string GetInnerNumberFromPbx(string pbxNumber)
        {
            return pbxNumber.Substring(pbxNumber.LastIndexOf(PbxSeparator) + 1);
        }
    }
}
