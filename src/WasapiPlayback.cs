using System.Runtime.InteropServices.ComTypes;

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

    /// <summary>The multiplier applied to every sample; 1 plays the file as it is.</summary>
    public float Gain { get; set; } = 1f;

    /// <summary>Where the decoder comes from when Start is asked to use it.</summary>
    public DecoderOpener? DecoderFactory { get; set; }

    /// <summary>Raised, possibly on the player's own thread, when the sound has run out.</summary>
    public event Action? Finished;

    /// <summary>Why the last Start failed, or what it opened.</summary>
    public string Diagnostic { get; private set; } = "not started";

    /// <summary>Where playback is, in seconds of the source.</summary>
    public double Position => throw new NotImplementedException("Audio playback");

    /// <summary>
    /// Opens the device (the default one when deviceId is null) and plays from the given second.
    /// With useFactory the decoder comes from DecoderFactory, else from the path or the stream.
    /// False when it could not start; Diagnostic says why.
    /// </summary>
    public bool Start(string path, bool useFactory, double from, IStream? stream, string? deviceId) =>
        throw new NotImplementedException("Audio playback");

    public void Pause() => throw new NotImplementedException("Audio playback");

    public void Resume() => throw new NotImplementedException("Audio playback");

    public void SeekTo(double seconds) => throw new NotImplementedException("Audio playback");

    public void Dispose() => throw new NotImplementedException("Audio playback");
}
