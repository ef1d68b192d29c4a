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
    private MMDevice? _device;
    private WasapiPlayer? _player;
    private WasapiRenderer? _renderer;
    private ITrackDecoder? _decoder;
    private bool _stopping;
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
    public double Position
    {
        get
        {
            lock (_lock)
            {
                if (_renderer is not { } renderer || _player is not { } player) return 0;
                long played;
                try { played = player.GetPosition() / renderer.WaveFormat.BlockAlign; }
                catch (Exception) { played = long.MaxValue; }
                return renderer.SourceSecondsAt(played);
            }
        }
    }

    /// <summary>
    /// Opens the device (the default one when deviceId is null) and plays from the given second.
    /// With useFactory the decoder comes from DecoderFactory, else from the path or the stream.
    /// False when it could not start; Diagnostic says why.
    /// </summary>
    public bool Start(string path, bool useFactory, double from, IStream? stream, string? deviceId)
    {
        lock (_lock)
        {
            try
            {
                var device = OpenDevice(deviceId, out string why);
                if (device is null) { Diagnostic = why; return false; }
                _device = device;
                var format = device.AudioClient.MixFormat;
                var decoder = useFactory
                    ? DecoderFactory?.Invoke(format.SampleRate, format.Channels, out why)
                    : TrackDecoder.Open(path, stream, format.SampleRate, format.Channels, out why);
                if (decoder is null) { Diagnostic = useFactory && DecoderFactory is null ? "there is nothing to play" : why; return false; }
                _decoder = decoder;
                if (from > 0) decoder.SeekTo(from);
                var renderer = new WasapiRenderer(decoder, format) { Gain = _gain, Effects = _effects };
                renderer.Skipping += skipping => Skipping?.Invoke(skipping);
                _renderer = renderer;
                var player = new WasapiPlayerBuilder().WithDevice(device).WithSharedMode().WithLatency(100).Build();
                player.Init(renderer);
                player.PlaybackStopped += (_, _) =>
                {
                    // Only the sound running out is a finish; a stop asked for is not.
                    if (!_stopping && renderer.Ended) Finished?.Invoke();
                };
                _player = player;
                player.Play();
                Diagnostic = $"playing on {device.FriendlyName} at {format.SampleRate} hertz";
                return true;
            }
            catch (Exception e)
            {
                Diagnostic = e is COMException com ? $"the sound device could not be used (0x{com.HResult:X8})" : e.Message;
                return false;
            }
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
        lock (_lock) { _player?.Pause(); }
    }

    public void Resume()
    {
        lock (_lock)
        {
            if (_player is { } player && player.PlaybackState != PlaybackState.Playing) player.Play();
        }
    }

    public void SeekTo(double seconds)
    {
        lock (_lock)
        {
            if (_renderer is not { } renderer || _player is not { } player) return;
            renderer.Seek(seconds);
            // A player that ran out and stopped is started again for the sound after the seek.
            if (player.PlaybackState == PlaybackState.Stopped) player.Play();
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _stopping = true;
            try { _player?.Stop(); } catch (Exception) { }
            try { _player?.Dispose(); } catch (Exception) { }
            _player = null;
            try { _decoder?.Dispose(); } catch (Exception) { }
            _decoder = null;
            _renderer = null;
            _device?.Dispose();
            _device = null;
        }
    }
}
