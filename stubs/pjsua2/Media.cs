// Stand-in for the PJSUA2 C# binding's media classes and the native conference bridge and sound
// devices, which cannot be had here: AudioMedia ports with their transmissions and levels, the
// audio device manager with a few fake devices, the video device manager (no devices), the
// video preview, the tone generator, the file player and the extra audio device.
using System;
using System.IO;
using System.Linq;

public class AudioMedia
{
    internal Endpoint Owner;
    internal int PortId = pjsua2.INVALID_ID;

    internal AudioMedia() { }

    internal AudioMedia(Endpoint owner, int portId)
    {
        Owner = owner;
        PortId = portId;
    }

    /// <summary>
    /// The port's level adjustment and the ports it transmits to.
    /// </summary>
    public ConfPortInfo getPortInfo()
    {
        var port = Port("getPortInfo");
        lock (Owner.Sync)
        {
            return new ConfPortInfo
            {
                portId = PortId,
                rxLevelAdj = port.RxLevel,
                listeners = new IntVector(port.Listeners.OrderBy(id => id))
            };
        }
    }

    public void startTransmit(AudioMedia sink)
    {
        var port = Port("startTransmit");
        if (sink == null || sink.Owner != Owner)
            throw PjError.Make("startTransmit", "Invalid value or argument", "PJ_EINVAL");
        sink.Port("startTransmit");
        lock (Owner.Sync)
            port.Listeners.Add(sink.PortId);
    }

    public void stopTransmit(AudioMedia sink)
    {
        var port = Port("stopTransmit");
        if (sink == null)
            throw PjError.Make("stopTransmit", "Invalid value or argument", "PJ_EINVAL");
        lock (Owner.Sync)
            port.Listeners.Remove(sink.PortId);
    }

    public void adjustRxLevel(float level)
    {
        var port = Port("adjustRxLevel");
        lock (Owner.Sync)
            port.RxLevel = level;
    }

    internal Endpoint.ConfPort Port(string title)
    {
        if (Owner == null || PortId == pjsua2.INVALID_ID)
            throw PjError.Make(title, "Invalid value or argument", "PJ_EINVAL");
        return Owner.GetPort(PortId, title);
    }

    internal void RegisterPort(string title)
    {
        Owner = Endpoint.instance();
        if (Owner == null)
            throw PjError.Make(title, "Invalid operation", "PJ_EINVALIDOP");
        Owner.RequireInitialized(title);
        PortId = Owner.AddPort();
    }

    internal void UnregisterPort()
    {
        if (Owner != null && PortId != pjsua2.INVALID_ID)
            Owner.RemovePort(PortId);
        PortId = pjsua2.INVALID_ID;
    }
}

public class ConfPortInfo
{
    public int portId { get; set; }
    public float rxLevelAdj { get; set; }
    public IntVector listeners { get; set; } = new IntVector();
}

public class AudioDevInfo
{
    public string name { get; set; } = "";
    public string driver { get; set; } = "";
    public uint inputCount { get; set; }
    public uint outputCount { get; set; }
}

public class CodecInfo
{
    internal CodecInfo(string codecId, byte priority)
    {
        this.codecId = codecId;
        this.priority = priority;
    }

    public string codecId { get; set; } = "";
    public byte priority { get; set; }
}

public class VideoDevInfo
{
    public pjmedia_dir dir { get; set; }
}

/// <summary>
/// Four fake devices: speakers and microphone, and a headset's earphone and microphone. -1 is
/// the default capture device (the microphone), -2 the default playback device (the speakers).
/// </summary>
public class AudDevManager
{
    private const int DefaultCaptureDev = -1;
    private const int DefaultPlaybackDev = -2;

    private static readonly AudioDevInfo[] Devices =
    {
        new AudioDevInfo { name = "Speakers (Stand-in Audio)", driver = "WMME", inputCount = 0, outputCount = 2 },
        new AudioDevInfo { name = "Microphone (Stand-in Audio)", driver = "WMME", inputCount = 1, outputCount = 0 },
        new AudioDevInfo { name = "Headset Earphone (Stand-in USB Audio)", driver = "WMME", inputCount = 0, outputCount = 2 },
        new AudioDevInfo { name = "Headset Microphone (Stand-in USB Audio)", driver = "WMME", inputCount = 1, outputCount = 0 }
    };

    private readonly Endpoint _endpoint;
    private int _playbackDev = DefaultPlaybackDev;
    private int _captureDev = DefaultCaptureDev;
    private uint _outputVolume = 100;
    private bool _isVadEnabled;
    private uint _ecTail = 200;

    internal AudDevManager(Endpoint endpoint)
    {
        _endpoint = endpoint;
    }

    internal void SetVadFromConfig(bool isEnabled)
    {
        _isVadEnabled = isEnabled;
    }

    public AudioDevInfoVector2 enumDev2()
    {
        var result = new AudioDevInfoVector2();
        foreach (var device in Devices)
            result.Add(Copy(device));
        return result;
    }

    /// <summary>
    /// Enumerates the devices again; the fake devices do not change.
    /// </summary>
    public void refreshDevs()
    {
    }

    public AudioDevInfo getDevInfo(int id) => Copy(Devices[Resolve(id, "getDevInfo")]);

    public int lookupDev(string drv_name, string dev_name)
    {
        for (var i = 0; i < Devices.Length; i++)
            if (Devices[i].driver == drv_name && Devices[i].name == dev_name)
                return i;
        throw PjError.Make("lookupDev", "Audio device not found", "PJMEDIA_EAUD_NODEV");
    }

    public int getPlaybackDev()
    {
        lock (_endpoint.Sync)
            return _playbackDev;
    }

    public void setPlaybackDev(int playback_dev)
    {
        if (Devices[Resolve(playback_dev, "setPlaybackDev")].outputCount == 0)
            throw PjError.Make("setPlaybackDev", "Invalid audio device", "PJMEDIA_EAUD_INVDEV");
        lock (_endpoint.Sync)
            _playbackDev = playback_dev;
    }

    public int getCaptureDev()
    {
        lock (_endpoint.Sync)
            return _captureDev;
    }

    public void setCaptureDev(int capture_dev)
    {
        if (Devices[Resolve(capture_dev, "setCaptureDev")].inputCount == 0)
            throw PjError.Make("setCaptureDev", "Invalid audio device", "PJMEDIA_EAUD_INVDEV");
        lock (_endpoint.Sync)
            _captureDev = capture_dev;
    }

    /// <summary>
    /// Port 0 of the bridge, the sound device, as the library gives it for both directions.
    /// </summary>
    public AudioMedia getPlaybackDevMedia() => new AudioMedia(_endpoint, 0);

    public AudioMedia getCaptureDevMedia() => new AudioMedia(_endpoint, 0);

    /// <summary>
    /// The keep flag is ignored and the volume is only stored. The library also applies it to the
    /// open sound device.
    /// </summary>
    public void setOutputVolume(uint volume, bool keep = true)
    {
        lock (_endpoint.Sync)
            _outputVolume = volume;
    }

    public uint getOutputVolume()
    {
        lock (_endpoint.Sync)
            return _outputVolume;
    }

    public void setVad(bool enable, bool keep = true)
    {
        lock (_endpoint.Sync)
            _isVadEnabled = enable;
    }

    public bool getVad()
    {
        lock (_endpoint.Sync)
            return _isVadEnabled;
    }

    /// <summary>
    /// The options argument is ignored and only the tail length is stored. The library sets up its
    /// echo canceller with both.
    /// </summary>
    public void setEcOptions(uint tail_msec, uint options)
    {
        lock (_endpoint.Sync)
            _ecTail = tail_msec;
    }

    public uint getEcTail()
    {
        lock (_endpoint.Sync)
            return _ecTail;
    }

    private static int Resolve(int id, string title)
    {
        if (id == DefaultCaptureDev)
            return 1;
        if (id == DefaultPlaybackDev)
            return 0;
        if (id < 0 || id >= Devices.Length)
            throw PjError.Make(title, "Invalid audio device", "PJMEDIA_EAUD_INVDEV");
        return id;
    }

    private static AudioDevInfo Copy(AudioDevInfo device) => new AudioDevInfo
    {
        name = device.name, driver = device.driver, inputCount = device.inputCount, outputCount = device.outputCount
    };
}

/// <summary>
/// The stand-in has no video devices.
/// </summary>
public class VidDevManager
{
    public VideoDevInfoVector2 enumDev2() => new VideoDevInfoVector2();
}

public class VideoPreview : IDisposable
{
    private readonly int _deviceId;

    public VideoPreview(int dev_id)
    {
        _deviceId = dev_id;
    }

    /// <summary>
    /// Here start fails for every device id. The library starts a preview for a valid capture
    /// device.
    /// </summary>
    public void start(VideoPreviewOpParam param)
    {
        throw PjError.Make("start", "Invalid video device " + _deviceId, "PJMEDIA_EVID_INVDEV");
    }

    public void stop()
    {
    }

    public virtual void Dispose()
    {
    }
}

public class ToneDesc
{
    public short freq1 { get; set; }
    public short freq2 { get; set; }
    public short on_msec { get; set; }
    public short off_msec { get; set; }
    public short volume { get; set; }
    public uint flags { get; set; }
}

/// <summary>
/// A bridge port of its own once created.
/// </summary>
public class ToneGenerator : AudioMedia, IDisposable
{
    /// <summary>
    /// The clock rate and channel count are ignored here, and only a bridge port is added. The
    /// library builds a tone generator with that format.
    /// </summary>
    public void createToneGenerator(uint clock_rate = 16000, uint channel_count = 1)
    {
        RegisterPort("createToneGenerator");
    }

    /// <summary>
    /// Here play only checks that the port exists and ignores the tones and the loop flag. The
    /// library's generator starts sounding the given tones.
    /// </summary>
    public void play(ToneDescVector tones, bool loop = false)
    {
        Port("play");
    }

    public void stop()
    {
        Port("stop");
    }

    public virtual void Dispose()
    {
        UnregisterPort();
    }
}

/// <summary>
/// A file player: a bridge port of its own. The stand-in plays nothing. A missing file fails as
/// the library's player does.
/// </summary>
public class AudioMediaPlayer : AudioMedia, IDisposable
{
    public void createPlayer(string file_name, uint options = 0)
    {
        if (string.IsNullOrEmpty(file_name) || !File.Exists(file_name))
            throw PjError.Make("createPlayer", "Not found " + file_name, "PJ_ENOTFOUND");
        RegisterPort("createPlayer");
    }

    public virtual void Dispose()
    {
        UnregisterPort();
    }
}

/// <summary>
/// A second sound device on the bridge: a port of its own while open.
/// </summary>
public class ExtraAudioDevice : AudioMedia, IDisposable
{
    private readonly int _playbackDev;

    /// <summary>
    /// The capture device recdev is dropped, and open checks only the playback device. The library
    /// opens both.
    /// </summary>
    public ExtraAudioDevice(int playdev, int recdev)
    {
        _playbackDev = playdev;
    }

    public void open()
    {
        if (isOpened())
            return;
        var endpoint = Endpoint.instance();
        if (endpoint == null)
            throw PjError.Make("open", "Invalid operation", "PJ_EINVALIDOP");
        var device = endpoint.audDevManager().getDevInfo(_playbackDev);
        if (device.outputCount == 0)
            throw PjError.Make("open", "Invalid audio device", "PJMEDIA_EAUD_INVDEV");
        RegisterPort("open");
    }

    public void close()
    {
        UnregisterPort();
    }

    public bool isOpened() => PortId != pjsua2.INVALID_ID;

    public virtual void Dispose()
    {
        close();
    }
}
