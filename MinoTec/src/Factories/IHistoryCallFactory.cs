using System.Globalization;
using MinoTec.Models;
using MinoTec.PjsuaClasses;

namespace MinoTec.Factories
{
    /// <summary>
    /// Makes the history entry of an ended call.
    /// </summary>
    public interface IHistoryCallFactory
    {
        /// <summary>
        /// The entry for the call, or null when there is nothing to record.
        /// </summary>
        HistoryCallModel CreateHistoryCall(SipCall call, EndpointModel endpoint, bool isIncoming, CultureInfo culture);
    }
}
