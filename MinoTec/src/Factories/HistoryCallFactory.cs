using System;
using System.Globalization;
using System.Linq;
using Splat;
using MinoTec.Models;
using MinoTec.PjsuaClasses;
using MinoTec.Services;
using MinoTec.util;

namespace MinoTec.Factories
{
    /// <summary>
    /// Makes history entries from ended calls: the caller's name from the contacts, the number, the
    /// type, the duration, the called DID, the remote display name and the account's uid.
    /// </summary>
    public class HistoryCallFactory : IHistoryCallFactory
    {
        private readonly ISipUriCoder _sipUriCoder;

        public HistoryCallFactory(ISipUriCoder sipUriCoder = null)
        {
            _sipUriCoder = sipUriCoder ?? Locator.Current.GetService<ISipUriCoder>();
        }

        /// <summary>
        /// An outgoing call is outgoing; an incoming one is incoming when it was answered and missed
        /// otherwise. Null when the call has no remote number.
        /// </summary>
        public HistoryCallModel CreateHistoryCall(SipCall call, EndpointModel endpoint, bool isIncoming, CultureInfo culture)
        {
            if (call == null || string.IsNullOrWhiteSpace(call.RemoteUri))
                return null;
            var number = _sipUriCoder.GetNumberFromSipUri(call.RemoteUri);
            if (string.IsNullOrWhiteSpace(number))
                return null;

            var type = !isIncoming ? CallType.outgoing : call.WasAnswered ? CallType.incoming : CallType.missed;
            var contact = endpoint.GetAllContacts().FirstOrDefault(x => x.ContactNumber == number);
            return new HistoryCallModel(endpoint.GetContactNameOrNumberByNumber(number), type, call.ConnectDurationSec, number,
                DateTime.Now, call.CalledDid, GetDisplayName(call.RemoteUri), contact, call.AccountModel?.Uid, culture);
        }

        /// <summary>
        /// The display name of "Name" &lt;sip:n@s&gt;, without quotes; empty when there is none.
        /// </summary>
        private static string GetDisplayName(string uri)
        {
            var start = uri.IndexOf('<');
            return start <= 0 ? "" : uri.Substring(0, start).Trim().Trim('"').Trim();
        }
    }
}
