/*
 * Wraps a track decoder so that disposing it also disposes a second object the decoder depends on,
 * while every other member is forwarded unchanged to the wrapped decoder.
 */
using System;

namespace ExplorerNative;

// A track decoder that also disposes what it was built on (a stream, a rewrapped buffer).
internal sealed class OwningDecoder : ITrackDecoder, IDisposable
{
    private readonly ITrackDecoder _inner;
    private readonly IDisposable _owned;

    public OwningDecoder(ITrackDecoder inner, IDisposable owned)
    {
        _inner = inner;
        _owned = owned;
    }

    public ITrackDecoder Inner => _inner;

    public int SampleRate => _inner.SampleRate;
    public int Channels => _inner.Channels;
    public double Duration => _inner.Duration;
    public double Position => _inner.Position;

    public int Read(float[] destination, int frames) => _inner.Read(destination, frames);
    public bool SeekTo(double seconds) => _inner.SeekTo(seconds);
    public bool Reopen(int sampleRate, int channels) => _inner.Reopen(sampleRate, channels);

    public void Dispose()
    {
        // The decoder goes first, before what it reads from; each disposal swallows its own
        // exception so the second still runs.
        try { _inner.Dispose(); } catch { }
        try { _owned.Dispose(); } catch { }
    }
}
