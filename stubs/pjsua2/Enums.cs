// Stand-in for the PJSUA2 C# binding (SWIG output, global namespace) and its native library,
// which cannot be had here: the module class with INVALID_ID and the native DNS helper, and the
// pjsip_*/pjsua_*/pjmedia_* enums the project uses.
using System;
using System.Net;

public static class pjsua2
{
    public const int INVALID_ID = -1;

    /// <summary>
    /// Stand-in for the native export that hands the system's DNS servers to the running SIP
    /// stack's resolver. An address that is not an IP address fails with
    /// PJLIB_UTIL_EDNSINNSADDR as the resolver does.
    /// </summary>
    public static void setDns(string[] ips, int count)
    {
        if (Endpoint.instance() == null)
            return;
        for (var i = 0; i < Math.Min(count, ips?.Length ?? 0); i++)
        {
            if (!IPAddress.TryParse(ips[i], out _))
                throw PjError.Make("setDns", "Invalid nameserver address " + ips[i], "PJLIB_UTIL_EDNSINNSADDR");
        }
    }
}

/// <summary>
/// Errors of the stand-in read as the binding's do: "title: reason (STATUS_NAME)".
/// </summary>
internal static class PjError
{
    public static ApplicationException Make(string title, string reason, string status) =>
        new ApplicationException($"{title}: {reason} ({status})");
}

public enum pjsip_transport_type_e
{
    PJSIP_TRANSPORT_UDP = 1,
    PJSIP_TRANSPORT_TCP = 2
}

public enum pjsua_stun_use
{
    PJSUA_STUN_USE_DEFAULT = 0,
    PJSUA_STUN_USE_DISABLED = 1
}

public enum pjsua_nat64_opt
{
    PJSUA_NAT64_DISABLED = 0
}

public enum pjsua_call_hold_type
{
    PJSUA_CALL_HOLD_TYPE_RFC3264 = 0
}

public enum pjsua_100rel_use
{
    PJSUA_100REL_NOT_USED = 0
}

public enum pjsua_sip_timer_use
{
    PJSUA_SIP_TIMER_OPTIONAL = 1
}

public enum pjsua_call_flag
{
    PJSUA_CALL_UNHOLD = 1,
    PJSUA_CALL_UPDATE_CONTACT = 2,
    PJSUA_CALL_REINIT_MEDIA = 16,
    PJSUA_CALL_UPDATE_VIA = 32
}

public enum pjmedia_vid_dev_cap
{
    PJMEDIA_VID_DEV_CAP_OUTPUT_WINDOW = 4,
    PJMEDIA_VID_DEV_CAP_OUTPUT_POSITION = 16,
    PJMEDIA_VID_DEV_CAP_ORIENTATION = 512,
    PJMEDIA_VID_DEV_CAP_INPUT_WINDOW = 4096
}

public enum pjmedia_dir
{
    PJMEDIA_DIR_ENCODING = 1,
    PJMEDIA_DIR_DECODING = 2,
    PJMEDIA_DIR_ENCODING_DECODING = 3
}

public enum pjmedia_type
{
    PJMEDIA_TYPE_AUDIO = 1
}

public enum pjsip_role_e
{
    PJSIP_ROLE_UAC = 0,
    PJSIP_ROLE_UAS = 1
}

public enum pjsip_inv_state
{
    PJSIP_INV_STATE_NULL,
    PJSIP_INV_STATE_CALLING,
    PJSIP_INV_STATE_INCOMING,
    PJSIP_INV_STATE_EARLY,
    PJSIP_INV_STATE_CONNECTING,
    PJSIP_INV_STATE_CONFIRMED,
    PJSIP_INV_STATE_DISCONNECTED
}

public enum pjsua_call_media_status
{
    PJSUA_CALL_MEDIA_NONE,
    PJSUA_CALL_MEDIA_ACTIVE,
    PJSUA_CALL_MEDIA_LOCAL_HOLD,
    PJSUA_CALL_MEDIA_REMOTE_HOLD
}

public enum pjsip_status_code
{
    PJSIP_SC_RINGING = 180,
    PJSIP_SC_OK = 200,
    PJSIP_SC_BUSY_HERE = 486,
    PJSIP_SC_DECLINE = 603
}
