// Stand-in for the PJSUA2 C# binding's Account (and AccountInfo) and the native account and
// registration handling, which cannot be had here. It keeps the created account, its config and
// registration state, and lets a caller play the network's side: answer a registration, deliver
// an incoming call or an instant message, which reach the overridden callbacks.
using System;
using System.Linq;
using System.Threading;

public class Account : IDisposable
{
    private Endpoint _endpoint;
    private AccountConfig _config;
    private int _id = pjsua2.INVALID_ID;
    private uint? _pendingExpires;
    private bool _isRegActive;
    private string _registration;

    public virtual void onRegState(OnRegStateParam prm)
    {
    }

    public virtual void onIncomingCall(OnIncomingCallParam prm)
    {
    }

    public virtual void onInstantMessage(OnInstantMessageParam prm)
    {
    }

    public void create(AccountConfig cfg, bool make_default = false)
    {
        var endpoint = Endpoint.instance();
        if (endpoint == null)
            throw PjError.Make("create", "Invalid operation", "PJ_EINVALIDOP");
        endpoint.RequireInitialized("create");
        if (isValid())
            throw PjError.Make("create", "Object already exists", "PJ_EEXISTS");
        if (cfg == null || !cfg.idUri.Contains("sip:"))
            throw PjError.Make("create", "Invalid URI", "PJSIP_EINVALIDURI");
        if (cfg.sipConfig.transportId != pjsua2.INVALID_ID && !endpoint.HasTransport(cfg.sipConfig.transportId))
            throw PjError.Make("create", "Invalid value or argument", "PJ_EINVAL");
        lock (endpoint.Sync)
        {
            _endpoint = endpoint;
            _config = cfg;
            _registration = RegistrationOf(cfg);
            _isRegActive = false;
            _pendingExpires = null;
            _id = endpoint.AddAccount(this);
        }
        if (cfg.regConfig.registerOnAdd)
            RequestRegistration(true);
    }

    /// <summary>
    /// As the library does, the account registers again when its registrar or credentials change,
    /// registered or not; otherwise a registered account renews its registration.
    /// </summary>
    public void modify(AccountConfig cfg)
    {
        RequireValid("modify");
        bool isRegistrationChanged;
        lock (_endpoint.Sync)
        {
            var registration = RegistrationOf(cfg);
            isRegistrationChanged = registration != _registration;
            _registration = registration;
            _config = cfg;
        }
        if (isRegistrationChanged && !string.IsNullOrEmpty(cfg.regConfig.registrarUri))
            RequestRegistration(true);
        else
            RenewRegistrationIfActive();
    }

    /// <summary>
    /// Sends a REGISTER (renew) or an un-REGISTER; the answer comes later through onRegState.
    /// </summary>
    public void setRegistration(bool renew)
    {
        RequireValid("setRegistration");
        if (string.IsNullOrEmpty(_config.regConfig.registrarUri))
            throw PjError.Make("setRegistration", "Invalid operation", "PJ_EINVALIDOP");
        RequestRegistration(renew);
    }

    /// <summary>
    /// The account is deleted from the library: its registration ends without a callback.
    /// </summary>
    public void shutdown()
    {
        var endpoint = _endpoint;
        if (endpoint == null)
            return;
        lock (endpoint.Sync)
        {
            if (_id != pjsua2.INVALID_ID)
                endpoint.Accounts.Remove(_id);
        }
        Invalidate();
    }

    public bool isValid()
    {
        var endpoint = _endpoint;
        if (endpoint == null)
            return false;
        lock (endpoint.Sync)
            return _id != pjsua2.INVALID_ID;
    }

    public AccountInfo getInfo()
    {
        RequireValid("getInfo");
        lock (_endpoint.Sync)
        {
            return new AccountInfo { regIsActive = _isRegActive };
        }
    }

    public virtual void Dispose()
    {
        shutdown();
    }

    #region The network's side

    /// <summary>
    /// Answers the account's pending registration request with a SIP code (200 accepts it, 401
    /// or 403 rejects the credentials, 408 or 503 are other failures) and calls onRegState on
    /// this thread. Waits up to waitMs for the request to be sent; false when none came.
    /// </summary>
    public bool SimulateRegistrationAnswer(int code, string reason = null, int waitMs = 5000)
    {
        var endpoint = _endpoint;
        if (endpoint == null)
            return false;
        uint expires;
        var deadline = DateTime.UtcNow.AddMilliseconds(waitMs);
        lock (endpoint.Sync)
        {
            while (_pendingExpires == null && _id != pjsua2.INVALID_ID)
            {
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                    return false;
                Monitor.Wait(endpoint.Sync, left);
            }
            if (_pendingExpires == null)
                return false;
            expires = _pendingExpires.Value;
            _pendingExpires = null;
            _isRegActive = code / 100 == 2 && expires > 0;
        }
        onRegState(new OnRegStateParam
        {
            code = (pjsip_status_code) code,
            reason = reason ?? DefaultReason(code),
            expiration = code / 100 == 2 ? expires : 0
        });
        return true;
    }

    /// <summary>
    /// Delivers an INVITE from remoteUri to toUri (the account's own URI when null) and calls
    /// onIncomingCall on this thread. Returns the new call's id (Call.lookup gives its object).
    /// </summary>
    public int SimulateIncomingCall(string remoteUri, string toUri = null)
    {
        RequireValid("SimulateIncomingCall");
        var record = _endpoint.AddCall(this, pjsip_role_e.PJSIP_ROLE_UAS, toUri ?? _config.idUri, remoteUri);
        record.SetState(pjsip_inv_state.PJSIP_INV_STATE_INCOMING, 0, "");
        onIncomingCall(new OnIncomingCallParam { callId = record.Id });
        return record.Id;
    }

    /// <summary>
    /// Delivers a MESSAGE from fromUri and calls onInstantMessage on this thread.
    /// </summary>
    public void SimulateInstantMessage(string fromUri, string text)
    {
        RequireValid("SimulateInstantMessage");
        onInstantMessage(new OnInstantMessageParam { fromUri = fromUri, msgBody = text });
    }

    #endregion

    #region Library internals

    internal Endpoint Owner => _endpoint;

    internal string IdUri => _config?.idUri ?? "";

    internal void RequireValid(string title)
    {
        if (!isValid())
            throw PjError.Make(title, "Invalid value or argument", "PJ_EINVAL");
    }

    internal void Invalidate()
    {
        var endpoint = _endpoint;
        if (endpoint == null)
            return;
        lock (endpoint.Sync)
        {
            _id = pjsua2.INVALID_ID;
            _isRegActive = false;
            _pendingExpires = null;
            Monitor.PulseAll(endpoint.Sync);
        }
    }

    internal void RenewRegistrationIfActive()
    {
        bool isActive;
        lock (_endpoint.Sync)
            isActive = _isRegActive && _id != pjsua2.INVALID_ID;
        if (isActive)
            RequestRegistration(true);
    }

    private void RequestRegistration(bool renew)
    {
        var endpoint = _endpoint;
        lock (endpoint.Sync)
        {
            _pendingExpires = renew ? (_config.regConfig.timeoutSec == 0 ? 300 : _config.regConfig.timeoutSec) : 0;
            Monitor.PulseAll(endpoint.Sync);
        }
        var autoCode = endpoint.SimulatedRegistrarAnswerCode;
        if (autoCode != 0)
            ThreadPool.QueueUserWorkItem(_ => SimulateRegistrationAnswer(autoCode, null, 0));
    }

    /// <summary>
    /// The registrar and credentials in force, copied as the library copies a config.
    /// </summary>
    private static string RegistrationOf(AccountConfig cfg) => cfg.regConfig.registrarUri + "\n" +
        string.Join("\n", cfg.sipConfig.authCreds.Select(cred => cred.username + ":" + cred.data));

    private static string DefaultReason(int code)
    {
        switch (code)
        {
            case 200: return "OK";
            case 401: return "Unauthorized";
            case 403: return "Forbidden";
            case 404: return "Not Found";
            case 407: return "Proxy Authentication Required";
            case 408: return "Request Timeout";
            case 503: return "Service Unavailable";
            default: return code / 100 == 2 ? "OK" : "Error";
        }
    }

    #endregion
}

public class AccountInfo
{
    public bool regIsActive { get; set; }
}
