/*
 * Enumerations shared across the app for disposal progress, call redirection, account connection
 * and presence, notification tips, call states and message response codes.
 */
namespace MinoTec.util
{
    /// <summary>
    /// Members take the values 0, 1 and 2 in order, so a default-initialised field reads
    /// NotDisposed.
    /// </summary>
    public enum DisposeStatusEnum
    {
        NotDisposed,
        InDisposeProcess,
        Disposed
    }

    public enum RedirectionStatus
    {
        Off,
        Full,
        Condition
    }

    public enum AccountConnectionStatusEnum
    {
        AccountUnknown,
        AccountWrongCredentials,
        AccountOffline,
        AccountOnline,
        AccountConnectionError
    }

    public enum AccountStateEnum
    {
        AccountConnected,
        AccountDisconnected,
        AccountUnknown
    }

    public enum BuddyPresenceStatusEnum
    {
        Offline,
        Online
    }

    public enum BalloonTipType
    {
        Message,
        Call,
        DeviceLack
    }

    public enum IncomingCallStateEnum
    {
        CurrentlyIncoming,
        CurrentlyAnswered,
        CurrentlyDeclined,
        CurrentlyIgnored,
        CurrentlyOutcoming
    }

    public enum CallType
    {
        outgoing,
        incoming,
        missed
    }

    public enum CallStateEnum
    {
        CallStarted,
        CallEnded,
        CallRunning,
        CallIncoming,
        CallEstablished,
        CallConnecting,
        CallOnHold
    }

    /// <summary>
    /// Values equal the HTTP status codes 200, 202 and 300, so a numeric status can be cast
    /// directly; any other code casts to an unnamed value.
    /// </summary>
    public enum MessageReponseStatusCode
    {
        OK = 200,
        Accepted = 202,
        Ambigious = 300
    }
}
