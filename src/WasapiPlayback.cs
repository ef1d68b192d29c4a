using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ExplorerNative;

/// <summary>
/// One file played on an output device, with its own decoder. The audio editor keeps one and
/// seeks it rather than making a new one for each play.
/// </summary>
internal sealed class WasapiPlayback : IDisposable
{
    /// <summary>
    /// Makes the decoder for the device's rate and channel count; null, with why, when it can't.
    /// </summary>
    public delegate ITrackDecoder? DecoderOpener(int rate, int channels, out string why);

    private readonly object _lock = new();
    private volatile WasapiRenderer? _renderer;
    private ITrackDecoder? _decoder;
    private Thread? _thread;
    private volatile bool _stop, _paused, _drained;
    private readonly ManualResetEventSlim _wake = new();
    private long _written;            // frames handed to the device
    private volatile int _padding;    // of those, the ones it has not played yet
    private float _gain = 1f;
    private Func<AppleMusicPlayer.Effects?>? _effects;

    /// <summary>The multiplier applied to every sample; 1 plays the file as it is.</summary>
    public float Gain
    {
        get => _gain;
        set { _gain = value; if (_renderer is { } r) r.Gain = value; }
    }

    /// <summary>Where the decoder comes from when Start is asked to use it.</summary>
    public DecoderOpener? DecoderFactory { get; set; }

    /// <summary>Raised, possibly on the player's own thread, when the sound has run out.</summary>
    public event Action? Finished;

    /// <summary>Why the last Start failed, or what it opened.</summary>
    public string Diagnostic { get; private set; } = "not started";

    /// <summary>The in-app player's speed, pitch, equaliser, limiter, silences and fades; null for none.</summary>
    internal Func<AppleMusicPlayer.Effects?>? Effects
    {
        get => _effects;
        set { _effects = value; if (_renderer is { } r) r.Effects = value; }
    }

    /// <summary>The decoder playing, once Start has opened it.</summary>
    internal ITrackDecoder? Decoder => _decoder;

    /// <summary>Raised on the player's thread when a silence starts (true) or stops being passed over.</summary>
    internal event Action<bool>? Skipping;

    /// <summary>Where playback is, in seconds of the source.</summary>
    public double Position => _renderer is { } renderer ? renderer.SourceSecondsAt(Interlocked.Read(ref _written) - _padding) : 0;

    /// <summary>
    /// Opens the device (the default one when deviceId is null) and plays from the given second.
    /// With useFactory the decoder comes from DecoderFactory, else from the path or the stream.
    /// False when it could not start; Diagnostic says why.
    /// </summary>
    public bool Start(string path, bool useFactory, double from, IStream? stream, string? deviceId)
    {
        lock (_lock)
        {
            // The device is opened, fed and closed on a thread of its own, outside any apartment a
            // caller's window lives in; Start waits for it to say whether it is playing.
            bool? started = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() => Pump(path, useFactory, from, stream, deviceId, ok => { started = ok; ready.Set(); }))
            {
                IsBackground = true,
                Name = "ExplorerNative sound output",
            };
            thread.SetApartmentState(ApartmentState.MTA);
            _thread = thread;
            thread.Start();
            ready.Wait();
            return started == true;
        }
    }

    // Opens the device and the decoder, then keeps the device's buffer filled until stopped.
    private void Pump(string path, bool useFactory, double from, IStream? stream, string? deviceId, Action<bool> started)
    {
        MMDevice? device = null;
        AudioClient? client = null;
        try
        {
            device = OpenDevice(deviceId, out string why);
            if (device is null) { Diagnostic = why; started(false); return; }
            client = device.AudioClient;
            var format = client.MixFormat;
            var decoder = useFactory
                ? DecoderFactory?.Invoke(format.SampleRate, format.Channels, out why)
                : TrackDecoder.Open(path, stream, format.SampleRate, format.Channels, out why);
            if (decoder is null) { Diagnostic = useFactory && DecoderFactory is null ? "there is nothing to play" : why; started(false); return; }
            _decoder = decoder;
            if (from > 0) decoder.SeekTo(from);
            var renderer = new WasapiRenderer(decoder, format) { Gain = _gain, Effects = _effects };
            renderer.Skipping += skipping => Skipping?.Invoke(skipping);
            // A fifth of a second of buffer, in 100-nanosecond units.
            client.Initialize(AudioClientShareMode.Shared, AudioClientStreamFlags.None, 2_000_000, 0, format, Guid.Empty);
            var render = client.AudioRenderClient;
            int size = client.BufferSize, block = format.BlockAlign;
            var bytes = new byte[size * block];
            _renderer = renderer;
            Diagnostic = $"playing on {device.FriendlyName} at {format.SampleRate} hertz";
            bool running = false, finished = false;
            started(true);
            while (!_stop)
            {
                if (_paused)
                {
                    if (running) { client.Stop(); running = false; }
                    _wake.Wait(50);
                    _wake.Reset();
                    continue;
                }
                int padding = client.CurrentPadding;
                _padding = padding;
                int free = size - padding;
                if (free > 0 && !_drained)
                {
                    int frames = renderer.Read(bytes, 0, free * block) / block;
                    if (frames > 0)
                    {
                        var into = render.GetBuffer(frames);
                        Marshal.Copy(bytes, 0, into, frames * block);
                        render.ReleaseBuffer(frames, AudioClientBufferFlags.None);
                        Interlocked.Add(ref _written, frames);
                        finished = false;
                    }
                    if (renderer.Ended) _drained = true;
                }
                if (!running) { client.Start(); running = true; }
                // The sound has run out once the device has played all it was given.
                if (_drained && padding == 0 && !finished)
                {
                    finished = true;
                    Finished?.Invoke();
                }
                _wake.Wait(10);
                _wake.Reset();
            }
            if (running) client.Stop();
        }
        catch (Exception e)
        {
            Diagnostic = e is COMException com ? $"the sound device could not be used (0x{com.HResult:X8})" : e.Message;
            started(false);
        }
        finally
        {
            try { client?.Dispose(); } catch (Exception) { }
            try { device?.Dispose(); } catch (Exception) { }
        }
    }

    /// <summary>The output device with this id, or the default one; null, with why, when there is none.</summary>
    internal static MMDevice? OpenDevice(string? deviceId, out string why)
    {
        why = "";
        using var devices = new MMDeviceEnumerator();
        try
        {
            if (!string.IsNullOrEmpty(deviceId))
            {
                try
                {
                    var chosen = devices.GetDevice(deviceId);
                    if (chosen.State == DeviceState.Active) return chosen;
                }
                catch (COMException) { }
            }
            if (devices.TryGetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia, out var device) && device is not null)
                return device;
        }
        catch (COMException) { }
        why = "there is no sound device to play on";
        return null;
    }

    /// <summary>The output devices that can play now, by id and name.</summary>
    internal static List<(string Id, string Name)> Devices()
    {
        var list = new List<(string, string)>();
        try
        {
            using var devices = new MMDeviceEnumerator();
            foreach (var device in devices.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                using (device) list.Add((device.ID, device.FriendlyName));
        }
        catch (COMException) { }
        return list;
    }

    /// <summary>Fades to the level given (0 to 1) over the time given, without stopping.</summary>
    internal void FadeTo(float to, int milliseconds) => _renderer?.FadeTo(to, milliseconds);

    public void Pause()
    {
        _paused = true;
        _wake.Set();
    }

    public void Resume()
    {
        _paused = false;
        _wake.Set();
    }

    public void SeekTo(double seconds)
    {
        if (_renderer is not { } renderer) return;
        renderer.Seek(seconds);
        // A player that ran out plays again from the new place.
        _drained = false;
        _wake.Set();
    }

    public void Dispose()
    {
        _stop = true;
        _wake.Set();
        var thread = _thread;
        if (thread is not null && thread != Thread.CurrentThread) thread.Join(2000);
        lock (_lock)
        {
            try { _decoder?.Dispose(); } catch (Exception) { }
            _decoder = null;
            _renderer = null;
        }
    }
}
