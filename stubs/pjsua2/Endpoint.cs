// Stand-in for the PJSUA2 C# binding's Endpoint (the library instance) and its native library,
// which cannot be had here. It keeps the library's state: creation, init and start, registered
// threads, transports, codecs and their priorities, the audio device manager, the conference
// bridge ports, created accounts and calls, and the log.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

public class Endpoint : IDisposable
{
    private static volatile Endpoint _instance;

    internal readonly object Sync = new object();
    private readonly ConcurrentDictionary<int, string> _registeredThreads = new ConcurrentDictionary<int, string>();
    private readonly List<pjsip_transport_type_e> _transports = new List<pjsip_transport_type_e>();
    private readonly List<CodecInfo> _codecs = new List<CodecInfo>();
    private readonly Dictionary<int, ConfPort> _ports = new Dictionary<int, ConfPort>();
    internal readonly Dictionary<int, Account> Accounts = new Dictionary<int, Account>();
    internal readonly Dictionary<int, CallRecord> Calls = new Dictionary<int, CallRecord>();
    private EpConfig _config;
    private AudDevManager _audDevManager;
    private readonly VidDevManager _vidDevManager = new VidDevManager();
    private int _nextPortId;
    private int _nextAccountId;
    private int _nextCallId;
    private bool _isCreated;
    private bool _isInitialized;
    private bool _isStarted;

    /// <summary>
    /// The last created endpoint is the one instance() returns.
    /// </summary>
    public Endpoint()
    {
        _instance = this;
    }

    public static Endpoint instance() => _instance;

    public void libCreate()
    {
        lock (Sync)
        {
            if (_isCreated)
                throw PjError.Make("libCreate", "Object already exists", "PJ_EEXISTS");
            _isCreated = true;
            _isInitialized = false;
            _isStarted = false;
            _config = null;
            _transports.Clear();
            _ports.Clear();
            _nextPortId = 0;
            // Port 0 is the sound device, as in the conference bridge of the real library.
            AddPort();
            _audDevManager = new AudDevManager(this);
            // A fresh library starts with its own codec priorities.
            _codecs.Clear();
            _codecs.Add(new CodecInfo("speex/16000/1", 130));
            _codecs.Add(new CodecInfo("speex/8000/1", 129));
            _codecs.Add(new CodecInfo("speex/32000/1", 128));
            _codecs.Add(new CodecInfo("G722/16000/1", 128));
            _codecs.Add(new CodecInfo("PCMU/8000/1", 128));
            _codecs.Add(new CodecInfo("PCMA/8000/1", 128));
        }
        // The thread that creates the library is registered with it.
        _registeredThreads[Thread.CurrentThread.ManagedThreadId] = "main";
    }

    public void libInit(EpConfig prmEpConfig)
    {
        lock (Sync)
        {
            if (!_isCreated)
                throw PjError.Make("libInit", "Invalid operation", "PJ_EINVALIDOP");
            if (_isInitialized)
                throw PjError.Make("libInit", "Object already exists", "PJ_EEXISTS");
            foreach (var server in prmEpConfig.uaConfig.nameserver)
            {
                if (!IPAddress.TryParse(server, out _))
                    throw PjError.Make("libInit", "Invalid nameserver address " + server, "PJLIB_UTIL_EDNSINNSADDR");
            }
            _config = prmEpConfig;
            _audDevManager.SetVadFromConfig(!prmEpConfig.medConfig.noVad);
            _isInitialized = true;
        }
    }

    public int transportCreate(pjsip_transport_type_e type, TransportConfig cfg)
    {
        lock (Sync)
        {
            if (!_isInitialized)
                throw PjError.Make("transportCreate", "Invalid operation", "PJ_EINVALIDOP");
            _transports.Add(type);
            return _transports.Count - 1;
        }
    }

    public void libStart()
    {
        lock (Sync)
        {
            if (!_isInitialized)
                throw PjError.Make("libStart", "Invalid operation", "PJ_EINVALIDOP");
            _isStarted = true;
        }
    }

    /// <summary>
    /// Accounts and calls of the destroyed library become invalid without callbacks; the
    /// thread registrations go with it.
    /// </summary>
    public void libDestroy()
    {
        List<Account> accounts;
        List<CallRecord> calls;
        lock (Sync)
        {
            accounts = Accounts.Values.ToList();
            calls = Calls.Values.ToList();
            Accounts.Clear();
            Calls.Clear();
            _ports.Clear();
            _transports.Clear();
            _isCreated = false;
            _isInitialized = false;
            _isStarted = false;
        }
        foreach (var account in accounts)
            account.Invalidate();
        foreach (var call in calls)
            call.Wrapper?.Unbind();
        _registeredThreads.Clear();
    }

    public void libRegisterThread(string name)
    {
        _registeredThreads[Thread.CurrentThread.ManagedThreadId] = name;
    }

    public bool libIsThreadRegistered() => _registeredThreads.ContainsKey(Thread.CurrentThread.ManagedThreadId);

    /// <summary>
    /// Written to the log file of the init config when one is set (levels up to its level).
    /// </summary>
    public void utilLogWrite(int prmLevel, string prmSender, string prmMsg)
    {
        var line = $"{DateTime.Now:HH:mm:ss.fff} {prmSender,-20} {prmMsg}";
        lock (Sync)
        {
            var fileName = _config?.logConfig.filename;
            if (string.IsNullOrEmpty(fileName))
                return;
            if (prmLevel > _config.logConfig.level)
                return;
            try
            {
                File.AppendAllText(fileName, line + Environment.NewLine);
            }
            catch (IOException)
            {
            }
        }
    }

    public AudDevManager audDevManager()
    {
        lock (Sync)
        {
            if (_audDevManager == null)
                throw PjError.Make("audDevManager", "Invalid operation", "PJ_EINVALIDOP");
            return _audDevManager;
        }
    }

    public VidDevManager vidDevManager() => _vidDevManager;

    /// <summary>
    /// Codecs in priority order, highest first.
    /// </summary>
    public CodecInfoVector2 codecEnum2()
    {
        var result = new CodecInfoVector2();
        lock (Sync)
        {
            foreach (var codec in _codecs.OrderByDescending(c => c.priority))
                result.Add(new CodecInfo(codec.codecId, codec.priority));
        }
        return result;
    }

    /// <summary>
    /// No video codecs: the stand-in has no video.
    /// </summary>
    public CodecInfoVector2 videoCodecEnum2() => new CodecInfoVector2();

    /// <summary>
    /// The id matches every codec it starts with, case-insensitively, as the library's codec id
    /// lookup does.
    /// </summary>
    public void codecSetPriority(string codec_id, byte priority)
    {
        lock (Sync)
        {
            var matches = _codecs.Where(c => c.codecId.StartsWith(codec_id ?? "", StringComparison.OrdinalIgnoreCase)).ToList();
            if (string.IsNullOrEmpty(codec_id) || matches.Count == 0)
                throw PjError.Make("codecSetPriority", "Not found " + codec_id, "PJ_ENOTFOUND");
            foreach (var codec in matches)
                codec.priority = priority;
        }
    }

    /// <summary>
    /// Registered accounts register again, as the library does on an IP change.
    /// </summary>
    public void handleIpChange(IpChangeParam param)
    {
        List<Account> accounts;
        lock (Sync)
        {
            if (!_isStarted)
                throw PjError.Make("handleIpChange", "Invalid operation", "PJ_EINVALIDOP");
            accounts = Accounts.Values.ToList();
        }
        foreach (var account in accounts)
            account.RenewRegistrationIfActive();
    }

    public virtual void Dispose()
    {
        if (_isCreated)
            libDestroy();
        if (_instance == this)
            _instance = null;
    }

    #region The network's side and what the stand-in recorded

    /// <summary>
    /// When not 0, every registration request of every account is answered with this SIP code
    /// on a thread-pool thread, as a registrar would; 0 (the default) leaves the answers to
    /// Account.SimulateRegistrationAnswer.
    /// </summary>
    public int SimulatedRegistrarAnswerCode { get; set; }

    /// <summary>
    /// Ids of the calls that are alive; Call.lookup gives their objects.
    /// </summary>
    public int[] RecordedCallIds()
    {
        lock (Sync)
            return Calls.Keys.OrderBy(id => id).ToArray();
    }

    #endregion

    #region Library internals

    internal bool IsStarted
    {
        get { lock (Sync) return _isStarted; }
    }

    internal void RequireInitialized(string title)
    {
        lock (Sync)
        {
            if (!_isInitialized)
                throw PjError.Make(title, "Invalid operation", "PJ_EINVALIDOP");
        }
    }

    internal bool HasTransport(int id)
    {
        lock (Sync)
            return id >= 0 && id < _transports.Count;
    }

    internal int AddAccount(Account account)
    {
        lock (Sync)
        {
            var id = _nextAccountId++;
            Accounts[id] = account;
            return id;
        }
    }

    internal CallRecord AddCall(Account account, pjsip_role_e role, string localUri, string remoteUri)
    {
        lock (Sync)
        {
            var record = new CallRecord(this, _nextCallId++, account, role, localUri, remoteUri);
            Calls[record.Id] = record;
            return record;
        }
    }

    internal int AddPort()
    {
        lock (Sync)
        {
            var id = _nextPortId++;
            _ports[id] = new ConfPort();
            return id;
        }
    }

    internal void RemovePort(int id)
    {
        lock (Sync)
        {
            if (!_ports.Remove(id))
                return;
            foreach (var port in _ports.Values)
                port.Listeners.Remove(id);
        }
    }

    internal ConfPort GetPort(int id, string title)
    {
        lock (Sync)
        {
            if (!_ports.TryGetValue(id, out var port))
                throw PjError.Make(title, "Invalid value or argument", "PJ_EINVAL");
            return port;
        }
    }

    internal class ConfPort
    {
        public float RxLevel { get; set; } = 1;
        public HashSet<int> Listeners { get; } = new HashSet<int>();
    }

    #endregion
}
