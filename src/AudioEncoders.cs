using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ExplorerNative;

/// <summary>
/// An encode that could not be made, and why, in terms the person can act on.
/// </summary>
internal sealed class AudioEncodeException(string message, bool typeRefused = false) : Exception(message)
{
    /// <summary>
    /// whether the encoder refused the requested output type, as opposed to failing for another reason
    /// </summary>
    public bool TypeRefused { get; } = typeRefused;
}

/// <summary>
/// All the encoders, and the sample rate and channel count each format can be written at.
/// </summary>
internal static class AudioEncoders
{
    /// <summary>
    /// Pick the PCM shape a format can be encoded at from a sample rate and channel count, so that a format is never handed
    /// a shape it does not accept.
    /// </summary>
    /// <param name="kind">the format</param>
    /// <param name="rate">the source's sample rate</param>
    /// <param name="channels">the source's channel count</param>
    /// <returns>the sample rate and the channel count to encode at</returns>
    public static (int Rate, int Channels) ShapeFor(AudioFormatKind kind, int rate, int channels)
    {
        switch (kind)
        {

            // MP3 is written at 32, 44.1 or 48 kHz and in mono or stereo; anything else is resampled or folded to stereo
            case AudioFormatKind.Mp3:
                {
                    // Nearest reads rate from the enclosing method; a 22050 Hz source goes to 44.1
                    // kHz and a 96000 Hz one to 48 kHz.
                    int r = Nearest([32000, 44100, 48000]);
                    int c = Math.Clamp(channels, 1, 2);
                    return (r, c);
                }

            // M4A is written at 44.1 or 48 kHz, in mono, stereo or 5.1; any other channel count is folded to stereo
            case AudioFormatKind.M4a:
                {
                    int r = Nearest([44100, 48000]);
                    // A 4-channel source becomes stereo, while 6 channels stay as 5.1.
                    int c = channels is 1 or 2 or 6 ? channels : 2;
                    return (r, c);
                }

            // Opus only takes 48 kHz and no more than 2 channels
            case AudioFormatKind.Opus:
                return (48000, Math.Clamp(channels, 1, 2));

            // FLAC keeps the rate and holds up to 8 channels
            case AudioFormatKind.Flac:
                return (rate, Math.Clamp(channels, 1, 8));

            // WAV keeps the rate and the channel count
            default:
                // Max keeps a channel count of zero or less from reaching the header as an empty
                // block.
                return (rate, Math.Max(1, channels));
        }

        // a rate the format accepts stays; a multiple of 11025 Hz goes to 44.1 kHz, anything else to 48 kHz
        int Nearest(int[] accepted)
        {
            if (accepted.Contains(rate)) return rate;

            // The rate > 0 test keeps a zero rate, which divides 11025 evenly, from being taken as
            // 44.1 kHz; it goes to 48 kHz instead.
            if (rate > 0 && rate % 11025 == 0) return 44100;

            return 48000;
        }
    }

    /// <summary>
    /// Work out a lossless format's bit depth, from what the person asked for and what the source holds.
    /// </summary>
    /// <param name="choice">the format and its entry</param>
    /// <param name="sourceBits">the source's own bit depth</param>
    /// <returns>the bit depth</returns>
    public static int LosslessBits(AudioFormatChoice choice, int sourceBits)
    {
        // the 16-bit WAV entry is always 16 bit
        if (choice.Kind == AudioFormatKind.Wav && choice.WavBits == 16) return 16;

        // FLAC is written at 16 or 24 bit
        if (choice.Kind == AudioFormatKind.Flac) return sourceBits <= 16 ? 16 : 24;

        // WAV keeps the source's depth as 16, 24 or 32 bit
        return sourceBits <= 24 ? (sourceBits > 16 ? 24 : 16) : 32;
    }

    /// <summary>why a format cannot be written on this machine, in a sentence, or null when it can be. The answer is cached so
    /// Windows is asked once per format.</summary>
    public static string? WhyUnavailable(AudioFormatKind kind)
    {
        // the library writes these itself
        if (kind is AudioFormatKind.Opus or AudioFormatKind.Flac or AudioFormatKind.Wav)
            return null;

        // The dictionary is not thread-safe, so both the lookup and the store are under the lock;
        // the Windows query also runs inside it, once per format.
        lock (_why)
        {
            if (_why.TryGetValue(kind, out var cached))
                return cached;

            var reason = MediaFoundationEncoder.HasEncoder(kind) ? null : $"Windows on this PC has no {AudioFormats.NameOf(kind)} encoder";

            // A null answer is stored too, so a format found available is not asked about again.
            return _why[kind] = reason;
        }
    }

    /// <summary>
    /// Create the encoder for a format. WAV and Opus are written by the library; FLAC goes through Windows when it can and
    /// falls back to the library's own; MP3 and M4A go through Windows, stepping down to a lower bit rate when Windows
    /// refuses the one asked for.
    /// </summary>
    /// <param name="choice">the format and quality</param>
    /// <param name="path">the file to write</param>
    /// <param name="rate">the sample rate it will be written at</param>
    /// <param name="channels">the channel count it will be written at</param>
    /// <param name="sourceBits">the source's bit depth, for the lossless formats</param>
    /// <param name="tags">the tags to embed</param>
    /// <param name="notes">collects a sentence for each bit rate that had to be lowered</param>
    /// <param name="output">where it is written when it is not a file of its own</param>
    /// <param name="expectedFrames">its length in frames, when known</param>
    public static IAudioEncoder Create(AudioFormatChoice choice, string path, int rate, int channels,
                                       int sourceBits, AudioTagSet tags, ICollection<string> notes,
                                       Stream? output = null, long expectedFrames = 0)
    {
        switch (choice.Kind)
        {

            // WAV needs no encoder; its samples are laid down as they are
            case AudioFormatKind.Wav:
                {
                    int bits = LosslessBits(choice, sourceBits);
                    return new WavEncoder(path, rate, channels, bits, tags, output, expectedFrames);
                }

            // Opus is written by the library's own encoder
            case AudioFormatKind.Opus:
                return new OpusFileEncoder(path, channels, choice.Kbps, tags, output);

            // Windows' FLAC encoder is tried first; when it is missing or fails, the library's own one writes the file
            case AudioFormatKind.Flac:
                // Flac falls out of the switch only by returning, so the lossy code below is
                // reached by MP3 and M4A alone.
                int bitsF = LosslessBits(choice, sourceBits);
                if (MediaFoundationEncoder.HasEncoder(AudioFormatKind.Flac))
                    try
                    {
                        return new MediaFoundationEncoder(path, AudioFormatKind.Flac, rate, channels, 0, bitsF, output);
                    }
                    catch (AudioEncodeException) when (output is null)
                    {
                        // the file the failed attempt left is deleted before the next encoder creates it
                        TryDelete(path);
                    }

                return new FlacEncoder(path, rate, channels, bitsF, tags, output);
        }

        // the lossy formats go through Windows' own encoders
        string? missing = WhyUnavailable(choice.Kind);
        if (missing != null) throw new AudioEncodeException(missing);

        try
        {
            return new MediaFoundationEncoder(path, choice.Kind, rate, channels, choice.Kbps, 16, output);
        }
        catch (AudioEncodeException refused) when (refused.TypeRefused)
        {
            // A caller's stream may already hold the refused attempt's bytes, so no fallback is
            // tried on it.
            if (output != null)
                throw;
            // an empty one holding the bit rate Windows said no to would be taken for a finished file, so it is deleted before trying again
            TryDelete(path);

            // a bit rate Windows refuses is stepped down to the next lower one the format offers

            foreach (var fallback in AudioFormats.QualitiesOf(choice.Kind).Where(c => c.Kbps < choice.Kbps).OrderByDescending(c => c.Kbps))
                try
                {
                    // Fallbacks pass null output, which is safe here because output was checked to
                    // be null above.
                    IAudioEncoder fewer = new MediaFoundationEncoder(path, choice.Kind, rate, channels, fallback.Kbps, 16, null);
                    // Notes may be shared by encodes running at once, so adding is locked and a
                    // repeated sentence is kept only once.
                    lock (notes)
                    {
                        string note = $"Windows' {choice.FormatName} encoder does not offer {choice.Kbps} kilobits, so {fallback.Kbps} was used";
                        if (!notes.Contains(note)) notes.Add(note);
                    }
                    return fewer;
                }
                catch (AudioEncodeException alsoRefused) when (alsoRefused.TypeRefused)
                {
                    TryDelete(path);
                }

            // When every lower rate is refused too, the first refusal is rethrown, naming the rate
            // that was asked for.
            throw;
        }
    }

    /// <summary>Flush a stream's writes through to the disk; a file stream also flushes the system's buffers.</summary>
    internal static void FlushToDisk(Stream file)
    {
        if (file is FileStream handle)
            handle.Flush(true);
        else
            file.Flush();
    }

    /// <summary>delete a file the caller is not going to continue with, ignoring any failure</summary>
    internal static void TryDelete(string path)
    {
        // The same exact-path form the encoders create with is used, so the file deleted is the
        // one they made.
        var name = NameRules.ExactPath(path);
        try
        {
            if (File.Exists(name)) File.Delete(name);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Turn one sample in range -1..1 into its integer for a bit depth, rounded to nearest and held inside the range so nothing
    /// overflows at the ends.
    /// </summary>
    internal static int ToInt(float sample, int bits)
    {
        // For 16 bits full is 32768; a sample of 1.0 rounds to 32768 and is held at 32767, and
        // -1.0 stays -32768.
        double full = 1L << (bits - 1);
        double v = Math.Round(sample * full);

        return v >= full
            ? (int)(full - 1)
            : v < -full ? (int)-full : (int)v;
    }

    /// <summary>
    /// Why each format that cannot be written is unavailable, so the question is Windows' once and the answer can be looked
    /// up for the rest of the run.
    /// </summary>
    private static readonly Dictionary<AudioFormatKind, string?> _why = [];
}
