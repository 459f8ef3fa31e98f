// Stand-in for the PJSUA2 C# binding's Call (and CallInfo) and the native call handling, which
// cannot be had here. A call keeps its state, role, URIs, status code, duration, media (one
// audio stream with a bridge port while active), hold, the transfer destination and the DTMF
// digits sent; a caller plays the remote party (ringing, answer, hang-up), which reaches the
// overridden callbacks.
using System;
using System.Text;

public class Call : IDisposable
{
    private readonly Account _account;
    private CallRecord _record;

    public Call(Account acc, int call_id = pjsua2.INVALID_ID)
    {
        _account = acc;
        if (call_id == pjsua2.INVALID_ID)
            return;
        var endpoint = acc?.Owner ?? Endpoint.instance();
        if (endpoint == null)
            return;
        lock (endpoint.Sync)
        {
            if (endpoint.Calls.TryGetValue(call_id, out var record))
            {
                _record = record;
                record.Wrapper = this;
            }
        }
    }

    /// <summary>
    /// The object of a live call, by id.
    /// </summary>
    public static Call lookup(int call_id)
    {
        var endpoint = Endpoint.instance();
        if (endpoint == null)
            return null;
        lock (endpoint.Sync)
            return endpoint.Calls.TryGetValue(call_id, out var record) ? record.Wrapper : null;
    }

    public virtual void onCallState(OnCallStateParam prm)
    {
    }

    public virtual void onCallMediaState(OnCallMediaStateParam prm)
    {
    }

    public bool isActive() => _record != null && _record.IsAlive;

    /// <summary>
    /// Sends an INVITE; the call is CALLING when this returns (onCallState has run).
    /// </summary>
    public void makeCall(string dst_uri, CallOpParam prm)
    {
        if (_account == null || !_account.isValid())
            throw PjError.Make("makeCall", "Invalid value or argument", "PJ_EINVAL");
        if (!_account.Owner.IsStarted)
            throw PjError.Make("makeCall", "Invalid operation", "PJ_EINVALIDOP");
        if (_record != null)
            throw PjError.Make("makeCall", "Invalid operation", "PJ_EINVALIDOP");
        if (string.IsNullOrEmpty(dst_uri) || !dst_uri.Contains("sip:"))
            throw PjError.Make("makeCall", "Invalid URI", "PJSIP_EINVALIDURI");
        _record = _account.Owner.AddCall(_account, pjsip_role_e.PJSIP_ROLE_UAC, _account.IdUri, dst_uri);
        _record.Wrapper = this;
        _record.Setting = (prm?.opt ?? new CallSetting()).Copy();
        _record.SetState(pjsip_inv_state.PJSIP_INV_STATE_CALLING, 0, "");
        onCallState(new OnCallStateParam());
    }

    /// <summary>
    /// Answers an incoming call: 1xx rings (EARLY), 2xx connects it (CONNECTING, active media,
    /// CONFIRMED), 3xx and up rejects it (DISCONNECTED).
    /// </summary>
    public void answer(CallOpParam prm)
    {
        var record = RequireAlive("answer");
        if (record.Role != pjsip_role_e.PJSIP_ROLE_UAS ||
            (record.State != pjsip_inv_state.PJSIP_INV_STATE_INCOMING && record.State != pjsip_inv_state.PJSIP_INV_STATE_EARLY))
            throw PjError.Make("answer", "Invalid operation", "PJ_EINVALIDOP");
        var code = prm.statusCode == 0 ? 200 : (int) prm.statusCode;
        if (code < 200)
        {
            record.SetState(pjsip_inv_state.PJSIP_INV_STATE_EARLY, code, prm.reason);
            onCallState(new OnCallStateParam());
        }
        else if (code < 300)
        {
            record.Setting = prm.opt.Copy();
            Connect(code, prm.reason);
        }
        else
        {
            Disconnect(code, prm.reason, true);
        }
    }

    /// <summary>
    /// Ends the call: CANCEL or a rejection before it is answered (603 for an incoming call
    /// unless another code is given), BYE after.
    /// </summary>
    public void hangup(CallOpParam prm)
    {
        var record = RequireAlive("hangup");
        var code = (int) prm.statusCode;
        if (code == 0)
        {
            code = record.State == pjsip_inv_state.PJSIP_INV_STATE_CONFIRMED ? 200
                : record.Role == pjsip_role_e.PJSIP_ROLE_UAS ? 603 : 487;
        }
        Disconnect(code, prm.reason, true);
    }

    public void setHold(CallOpParam prm)
    {
        var record = RequireConfirmed("setHold");
        record.SetHold(true);
        onCallMediaState(new OnCallMediaStateParam());
    }

    /// <summary>
    /// A re-INVITE; with PJSUA_CALL_UNHOLD in the flags it takes the call off hold.
    /// </summary>
    public void reinvite(CallOpParam prm)
    {
        var record = RequireConfirmed("reinvite");
        if ((prm.opt.flag & (uint) pjsua_call_flag.PJSUA_CALL_UNHOLD) != 0)
            record.SetHold(false);
        onCallMediaState(new OnCallMediaStateParam());
    }

    /// <summary>
    /// Sends a REFER to dest (RecordedTransferDestination()).
    /// </summary>
    public void xfer(string dest, CallOpParam prm)
    {
        var record = RequireConfirmed("xfer");
        if (string.IsNullOrEmpty(dest) || !dest.Contains("sip:"))
            throw PjError.Make("xfer", "Invalid URI", "PJSIP_EINVALIDURI");
        lock (record.Owner.Sync)
            record.TransferDestination = dest;
    }

    /// <summary>
    /// Sends RFC 2833 digits (RecordedDtmfDigits()); the call needs active audio.
    /// </summary>
    public void dialDtmf(string digits)
    {
        var record = RequireConfirmed("dialDtmf");
        if (record.PortId == pjsua2.INVALID_ID)
            throw PjError.Make("dialDtmf", "Invalid operation", "PJ_EINVALIDOP");
        foreach (var digit in digits ?? "")
        {
            if ("0123456789*#ABCDabcd".IndexOf(digit) < 0)
                throw PjError.Make("dialDtmf", "Invalid value or argument", "PJ_EINVAL");
        }
        lock (record.Owner.Sync)
            record.DtmfDigits.Append(digits);
    }

    public CallInfo getInfo()
    {
        var record = RequireAlive("getInfo");
        return record.GetInfo();
    }

    /// <summary>
    /// The audio of the call's stream 0 on the bridge, while its media is active or on hold.
    /// </summary>
    public AudioMedia getAudioMedia(int med_idx)
    {
        var record = RequireAlive("getAudioMedia");
        lock (record.Owner.Sync)
        {
            if ((med_idx != -1 && med_idx != 0) || record.PortId == pjsua2.INVALID_ID)
                throw PjError.Make("getAudioMedia", "Invalid value or argument", "PJ_EINVAL");
            return new AudioMedia(record.Owner, record.PortId);
        }
    }

    /// <summary>
    /// Detaches the object; a call still alive is hung up without callbacks, as the binding's
    /// destructor does.
    /// </summary>
    public virtual void Dispose()
    {
        var record = _record;
        if (record == null)
            return;
        if (record.IsAlive && record.State != pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED)
            Disconnect(200, "", false);
        else if (record.Wrapper == this)
            record.Wrapper = null;
        _record = null;
    }

    #region The network's side and what the stand-in recorded

    /// <summary>
    /// The remote party rings (180, EARLY) for an outgoing call; onCallState runs on this thread.
    /// </summary>
    public void SimulateRemoteRinging()
    {
        var record = RequireAlive("SimulateRemoteRinging");
        if (record.Role != pjsip_role_e.PJSIP_ROLE_UAC || record.State != pjsip_inv_state.PJSIP_INV_STATE_CALLING)
            throw PjError.Make("SimulateRemoteRinging", "Invalid operation", "PJ_EINVALIDOP");
        record.SetState(pjsip_inv_state.PJSIP_INV_STATE_EARLY, 180, "Ringing");
        onCallState(new OnCallStateParam());
    }

    /// <summary>
    /// The remote party answers an outgoing call (200): CONNECTING, active media
    /// (onCallMediaState), CONFIRMED, all on this thread.
    /// </summary>
    public void SimulateRemoteAnswer()
    {
        var record = RequireAlive("SimulateRemoteAnswer");
        if (record.Role != pjsip_role_e.PJSIP_ROLE_UAC ||
            (record.State != pjsip_inv_state.PJSIP_INV_STATE_CALLING && record.State != pjsip_inv_state.PJSIP_INV_STATE_EARLY))
            throw PjError.Make("SimulateRemoteAnswer", "Invalid operation", "PJ_EINVALIDOP");
        Connect(200, "OK");
    }

    /// <summary>
    /// The remote party ends the call (DISCONNECTED, onCallState on this thread): BYE (200) for
    /// a confirmed call, CANCEL (487) for a ringing incoming call, a rejection (486 unless code
    /// says otherwise) for an outgoing call not yet answered.
    /// </summary>
    public void SimulateRemoteHangup(int code = 0)
    {
        var record = RequireAlive("SimulateRemoteHangup");
        if (code == 0)
        {
            code = record.State == pjsip_inv_state.PJSIP_INV_STATE_CONFIRMED ? 200
                : record.Role == pjsip_role_e.PJSIP_ROLE_UAS ? 487 : 486;
        }
        Disconnect(code, "", true);
    }

    public string RecordedDtmfDigits()
    {
        var record = _record;
        if (record == null)
            return "";
        lock (record.Owner.Sync)
            return record.DtmfDigits.ToString();
    }

    public string RecordedTransferDestination()
    {
        var record = _record;
        if (record == null)
            return null;
        lock (record.Owner.Sync)
            return record.TransferDestination;
    }

    #endregion

    #region Library internals

    internal void Unbind()
    {
        _record = null;
    }

    private void Connect(int code, string reason)
    {
        _record.SetState(pjsip_inv_state.PJSIP_INV_STATE_CONNECTING, code, reason);
        onCallState(new OnCallStateParam());
        if (_record == null || !_record.IsAlive)
            return;
        _record.StartMedia();
        onCallMediaState(new OnCallMediaStateParam());
        if (_record == null || !_record.IsAlive)
            return;
        _record.SetState(pjsip_inv_state.PJSIP_INV_STATE_CONFIRMED, code, reason);
        onCallState(new OnCallStateParam());
    }

    /// <summary>
    /// The call is removed from the library after its DISCONNECTED callback, as the library
    /// frees the call slot then.
    /// </summary>
    private void Disconnect(int code, string reason, bool isNotifying)
    {
        var record = _record;
        record.StopMedia();
        record.SetState(pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED, code, reason);
        if (isNotifying)
            onCallState(new OnCallStateParam());
        record.Remove();
    }

    private CallRecord RequireAlive(string title)
    {
        var record = _record;
        if (record == null || !record.IsAlive)
            throw PjError.Make(title, "Invalid value or argument", "PJ_EINVAL");
        return record;
    }

    private CallRecord RequireConfirmed(string title)
    {
        var record = RequireAlive(title);
        if (record.State != pjsip_inv_state.PJSIP_INV_STATE_CONFIRMED)
            throw PjError.Make(title, "Invalid operation", "PJ_EINVALIDOP");
        return record;
    }

    #endregion
}

/// <summary>
/// The library's side of one call.
/// </summary>
internal class CallRecord
{
    public CallRecord(Endpoint owner, int id, Account account, pjsip_role_e role, string localUri, string remoteUri)
    {
        Owner = owner;
        Id = id;
        Role = role;
        LocalUri = localUri;
        RemoteUri = remoteUri;
    }

    public Endpoint Owner { get; }
    public int Id { get; }
    public pjsip_role_e Role { get; }
    public string LocalUri { get; }
    public string RemoteUri { get; }
    public Call Wrapper { get; set; }
    public CallSetting Setting { get; set; } = new CallSetting();
    public pjsip_inv_state State { get; private set; } = pjsip_inv_state.PJSIP_INV_STATE_NULL;
    public int LastStatusCode { get; private set; }
    public DateTime? ConnectTime { get; private set; }
    public DateTime? EndTime { get; private set; }
    public int PortId { get; private set; } = pjsua2.INVALID_ID;
    public bool IsOnHold { get; private set; }
    public bool IsAlive { get; private set; } = true;
    public string TransferDestination { get; set; }
    public StringBuilder DtmfDigits { get; } = new StringBuilder();

    public void SetState(pjsip_inv_state state, int code, string reason)
    {
        lock (Owner.Sync)
        {
            State = state;
            if (code != 0)
                LastStatusCode = code;
            if (state == pjsip_inv_state.PJSIP_INV_STATE_CONFIRMED && ConnectTime == null)
                ConnectTime = DateTime.UtcNow;
            if (state == pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED)
                EndTime = DateTime.UtcNow;
        }
    }

    public void StartMedia()
    {
        if (PortId == pjsua2.INVALID_ID)
            PortId = Owner.AddPort();
    }

    public void StopMedia()
    {
        if (PortId == pjsua2.INVALID_ID)
            return;
        Owner.RemovePort(PortId);
        PortId = pjsua2.INVALID_ID;
    }

    public void SetHold(bool isOnHold)
    {
        lock (Owner.Sync)
            IsOnHold = isOnHold;
    }

    public void Remove()
    {
        lock (Owner.Sync)
        {
            IsAlive = false;
            Owner.Calls.Remove(Id);
        }
    }

    public CallInfo GetInfo()
    {
        lock (Owner.Sync)
        {
            var end = EndTime ?? DateTime.UtcNow;
            var media = new CallMediaInfoVector();
            if (Setting.audioCount > 0)
            {
                media.Add(new CallMediaInfo
                {
                    index = 0,
                    type = pjmedia_type.PJMEDIA_TYPE_AUDIO,
                    status = PortId == pjsua2.INVALID_ID ? pjsua_call_media_status.PJSUA_CALL_MEDIA_NONE
                        : IsOnHold ? pjsua_call_media_status.PJSUA_CALL_MEDIA_LOCAL_HOLD
                        : pjsua_call_media_status.PJSUA_CALL_MEDIA_ACTIVE
                });
            }
            return new CallInfo
            {
                id = Id,
                localUri = LocalUri,
                remoteUri = RemoteUri,
                state = State,
                stateText = State.ToString().Replace("PJSIP_INV_STATE_", ""),
                lastStatusCode = (pjsip_status_code) LastStatusCode,
                media = media,
                connectDuration = TimeVal.From(ConnectTime == null ? TimeSpan.Zero : end - ConnectTime.Value)
            };
        }
    }
}

public class CallInfo
{
    public int id { get; set; }
    public string localUri { get; set; } = "";
    public string remoteUri { get; set; } = "";
    public pjsip_inv_state state { get; set; }
    public string stateText { get; set; } = "";
    public pjsip_status_code lastStatusCode { get; set; }
    public CallMediaInfoVector media { get; set; } = new CallMediaInfoVector();
    public TimeVal connectDuration { get; set; } = new TimeVal();
}

public class CallMediaInfo
{
    public uint index { get; set; }
    public pjmedia_type type { get; set; }
    public pjsua_call_media_status status { get; set; }
}

public class TimeVal
{
    public int sec { get; set; }

    internal static TimeVal From(TimeSpan span) => new TimeVal { sec = (int) span.TotalSeconds };
}
