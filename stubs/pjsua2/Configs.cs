// Stand-in for the PJSUA2 C# binding's configuration and parameter structures (SWIG properties
// with the C field names): endpoint, transport, account, call and callback parameters.

public class EpConfig
{
    public UaConfig uaConfig { get; set; } = new UaConfig();
    public LogConfig logConfig { get; set; } = new LogConfig();
    public MediaConfig medConfig { get; set; } = new MediaConfig();
}

public class UaConfig
{
    public StringVector stunServer { get; set; } = new StringVector();
    public StringVector nameserver { get; set; } = new StringVector();
    public string userAgent { get; set; } = "";
    public int natTypeInSdp { get; set; } = 1;
}

public class LogConfig
{
    public string filename { get; set; } = "";
    public uint level { get; set; } = 5;
    public uint consoleLevel { get; set; } = 4;
    public uint msgLogging { get; set; } = 1;
    public uint fileFlags { get; set; }
}

public class MediaConfig
{
    public bool noVad { get; set; }
}

public class TransportConfig
{
    public uint port { get; set; }
    public string publicAddress { get; set; } = "";
}

public class AuthCredInfo
{
    /// <summary>
    /// The scheme, realm and data_type arguments are dropped here, and the object keeps only the
    /// user name and secret. The binding's AuthCredInfo stores all five.
    /// </summary>
    public AuthCredInfo(string scheme, string realm, string user_name, int data_type, string data)
    {
        username = user_name;
        this.data = data;
    }

    public string username { get; set; } = "";
    public string data { get; set; } = "";
}

public class AccountConfig : System.IDisposable
{
    public string idUri { get; set; } = "";
    public AccountSipConfig sipConfig { get; set; } = new AccountSipConfig();
    public AccountRegConfig regConfig { get; set; } = new AccountRegConfig();
    public AccountNatConfig natConfig { get; set; } = new AccountNatConfig();
    public AccountCallConfig callConfig { get; set; } = new AccountCallConfig();
    public AccountMwiConfig mwiConfig { get; set; } = new AccountMwiConfig();
    public AccountPresConfig presConfig { get; set; } = new AccountPresConfig();
    public AccountIpChangeConfig ipChangeConfig { get; set; } = new AccountIpChangeConfig();

    /// <summary>
    /// Dispose does nothing in this stub. The SWIG binding's Dispose releases the native object
    /// behind the config.
    /// </summary>
    public virtual void Dispose() { }
}

public class AccountSipConfig
{
    public AuthCredInfoVector authCreds { get; set; } = new AuthCredInfoVector();
    public StringVector proxies { get; set; } = new StringVector();
    public string contactForced { get; set; } = "";
    public string contactUriParams { get; set; } = "";
    public int transportId { get; set; } = pjsua2.INVALID_ID;
}

public class AccountRegConfig
{
    public string registrarUri { get; set; } = "";
    public bool registerOnAdd { get; set; } = true;
    public uint timeoutSec { get; set; } = 300;
    public uint proxyUse { get; set; } = 3;
}

public class AccountNatConfig
{
    public pjsua_stun_use sipStunUse { get; set; }
    public pjsua_stun_use mediaStunUse { get; set; }
    public int contactRewriteUse { get; set; } = 1;
    public int contactRewriteMethod { get; set; } = 2;
    public int contactUseSrcPort { get; set; } = 1;
    public int viaRewriteUse { get; set; } = 1;
    public int sdpNatRewriteUse { get; set; }
    public bool iceEnabled { get; set; }
    public bool iceAggressiveNomination { get; set; } = true;
    public bool iceAlwaysUpdate { get; set; } = true;
    public bool iceNoRtcp { get; set; }
    public int iceMaxHostCands { get; set; } = -1;
    public int iceNominatedCheckDelayMsec { get; set; } = 400;
    public int iceWaitNominationTimeoutMsec { get; set; } = 10000;
    public bool turnEnabled { get; set; }
    public int sipOutboundUse { get; set; } = 1;
    public string sipOutboundRegId { get; set; } = "";
    public string sipOutboundInstanceId { get; set; } = "";
    public uint udpKaIntervalSec { get; set; } = 15;
    public string udpKaData { get; set; } = "\r\n";
    public pjsua_nat64_opt nat64Opt { get; set; }
}

public class AccountCallConfig
{
    public pjsua_call_hold_type holdType { get; set; }
    public pjsua_100rel_use prackUse { get; set; }
    public pjsua_sip_timer_use timerUse { get; set; } = pjsua_sip_timer_use.PJSUA_SIP_TIMER_OPTIONAL;
    public uint timerMinSESec { get; set; } = 90;
    public uint timerSessExpiresSec { get; set; } = 1800;
}

public class AccountMwiConfig
{
    public bool enabled { get; set; }
}

public class AccountPresConfig
{
    public bool publishEnabled { get; set; }
    public uint publishShutdownWaitMsec { get; set; } = 2000;
}

public class AccountIpChangeConfig
{
    public bool shutdownTp { get; set; } = true;
    public bool hangupCalls { get; set; }
    public uint reinviteFlags { get; set; }
}

public class CallSetting
{
    public CallSetting() { }

    public CallSetting(bool useDefaultValues)
    {
        if (useDefaultValues)
        {
            audioCount = 1;
            videoCount = 1;
        }
    }

    public uint flag { get; set; }
    public uint audioCount { get; set; } = 1;
    public uint videoCount { get; set; }

    internal CallSetting Copy() => new CallSetting { flag = flag, audioCount = audioCount, videoCount = videoCount };
}

public class CallOpParam
{
    public CallOpParam(bool useDefaultCallSetting = false)
    {
        opt = new CallSetting(useDefaultCallSetting);
    }

    public CallSetting opt { get; set; }
    public pjsip_status_code statusCode { get; set; }
    public string reason { get; set; } = "";
}

public class BuddyConfig
{
    public string uri { get; set; } = "";
    public bool subscribe { get; set; }
}

public class SendInstantMessageParam
{
    public string content { get; set; } = "";
}

public class IpChangeParam
{
    public bool restartListener { get; set; } = true;
    public uint restartLisDelay { get; set; }
}

public class VideoPreviewOpParam
{
    public uint windowFlags { get; set; }
}

public class OnRegStateParam
{
    public pjsip_status_code code { get; set; }
    public string reason { get; set; } = "";
    public uint expiration { get; set; }
}

public class OnIncomingCallParam
{
    public int callId { get; set; }
}

public class OnInstantMessageParam
{
    public string fromUri { get; set; } = "";
    public string msgBody { get; set; } = "";
}

public class OnCallStateParam
{
}

public class OnCallMediaStateParam
{
}
