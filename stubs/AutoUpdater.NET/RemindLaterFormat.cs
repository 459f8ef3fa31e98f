// Replacement for the AutoUpdater.NET package (not served by the registry): the unit of
// AutoUpdater.RemindLaterAt.
namespace AutoUpdaterDotNET
{
    public enum RemindLaterFormat
    {
        Days
    }
}
