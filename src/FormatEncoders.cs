/*
 * Declares the internal list of audio output formats and the disposable contracts for encoding
 * whole files, encoding Opus packets and decoding a track by frames with seeking.
 */
using System;

namespace ExplorerNative;

enum AudioFormatKind
{
    Mp3,
    M4a,
    Opus,
    Flac,
    Wav
}

/// <summary>
/// Finish is a separate member from Dispose, so finishing and releasing are two distinct calls.
/// </summary>
interface IAudioEncoder : IDisposable
{
    void Write(float[] interleaved, int frames);
    void Finish();
    bool TagsAfterwards { get; }
}

interface IOpusSection : IDisposable
{
    int Lookahead { get; }
    bool PredictionDisabled { set; }
    int Encode(ReadOnlySpan<float> interleaved, int frames, byte[] packet);
}

interface ITrackDecoder : IDisposable
{
    int SampleRate { get; }
    int Channels { get; }
    double Duration { get; }
    double Position { get; }
    int Read(float[] destination, int frames);
    bool SeekTo(double seconds);
    bool Reopen(int sampleRate, int channels);
}
