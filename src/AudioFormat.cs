using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ExplorerNative;

/// <summary>
/// One format and quality the converter can write. Each entry knows the extension it writes and the names it is listed under.
/// </summary>
internal sealed record AudioFormatChoice(string Id, AudioFormatKind Kind, int Kbps, int WavBits)
{
    /// <summary>the extension the file is written with</summary>
    public string Extension => AudioFormats.ExtensionOf(Kind);

    /// <summary>the name the box lists the format under</summary>
    public string FormatName => AudioFormats.NameOf(Kind);

    /// <summary>the rate as the person reads it. The lossless formats have no rate of their own</summary>
    public string QualityName => Kind switch
    {
        AudioFormatKind.Flac => "lossless",
        AudioFormatKind.Wav => WavBits == 16 ? "16-bit" : "same bit depth as the original",
        _ => $"{Kbps} kilobits per second",
    };

    /// <summary>the whole line the box shows, the format then the rate</summary>
    public string Label => FormatName + ", " + QualityName;
}

/// <summary>
/// Every format the converter offers, and one of them is the starting pick.
/// </summary>
internal static class AudioFormats
{
    /// <summary>the format the box opens on</summary>
    public const string DefaultId = "mp3-192";

    /// <summary>the highest AAC bit rate, in kilobits per second</summary>
    public const int MostAacKbps = 320;

    /// <summary>the highest Opus bit rate, in kilobits per second</summary>
    public const int MostOpusKbps = 510;

    /// <summary>
    /// Every speed one format offers to convert at, lowest first.
    /// </summary>
    /// <param name="kind">the format</param>
    /// <returns>its choices, by speed</returns>
    public static IEnumerable<AudioFormatChoice> QualitiesOf(AudioFormatKind kind)
        => All.Where(c => c.Kind == kind);

    /// <summary>the choice with an id, or the starting pick when there is no such one</summary>
    /// <param name="id">the id, case-insensitive</param>
    /// <returns>the choice</returns>
    public static AudioFormatChoice ById(string id)
        => All.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase))
           ?? All.First(c => c.Id == DefaultId);

    /// <summary>
    /// The extension a format writes its files with.
    /// </summary>
    /// <param name="kind">the format</param>
    /// <returns>the extension</returns>
    public static string ExtensionOf(AudioFormatKind kind) => kind switch
    {
        AudioFormatKind.Mp3 => ".mp3",
        AudioFormatKind.M4a => ".m4a",
        AudioFormatKind.Opus => ".opus",
        AudioFormatKind.Flac => ".flac",
        _ => ".wav",
    };

    /// <summary>
    /// The name a format goes by in the box.
    /// </summary>
    /// <param name="kind">the format</param>
    /// <returns>the name</returns>
    public static string NameOf(AudioFormatKind kind) => kind switch
    {
        AudioFormatKind.Mp3 => "MP3",
        AudioFormatKind.M4a => "M4A (AAC)",
        AudioFormatKind.Opus => "Opus",
        AudioFormatKind.Flac => "FLAC",
        _ => "WAV",
    };

    /// <summary>
    /// Whether an M4A holds Apple Lossless rather than AAC, found by looking for an "alac" entry in its sample description.
    /// </summary>
    /// <param name="path">the .m4a</param>
    /// <returns>true when it is Apple Lossless</returns>
    public static bool IsAppleLossless(string path)
    {
        // The whole check is wrapped so that a missing or locked file only yields false.
        try
        {
            // Only the extension is checked first, so an Apple Lossless stream under any other
            // extension is never looked for.
            if (!string.Equals(Path.GetExtension(path), ".m4a", StringComparison.OrdinalIgnoreCase))
                return false;

            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The buffer is at most 2 MiB (2L << 20 is 2,097,152 bytes), so a 10 MB file is
            // searched in its first and last 2 MiB and never in its middle.
            var head = new byte[(int)Math.Min(file.Length, 2L << 20)];
            for (int pass = 0; pass < 2; pass++)
            {
                // a file that fits in the buffer is read whole; a larger one is read at its head and then at its tail
                if (pass == 1 && file.Length <= head.Length)
                    break;

                // On the second pass the window ends at the file's last byte, so the tail overlaps
                // the head when the file is less than twice the buffer.
                file.Position = pass == 0 ? 0 : file.Length - head.Length;
                int got = 0;
                while (got < head.Length)
                {
                    int n = file.Read(head, got, head.Length - got);
                    if (n <= 0)
                        break;
                    got += n;
                }

                var span = head.AsSpan(0, got);
                var stsd = "stsd"u8;
                // each read is searched on its own
                for (int from = 0; from < span.Length;)
                {
                    // The search starts at from, so the index it returns is relative and has from
                    // added back below.
                    int at = span[from..].IndexOf(stsd);
                    if (at < 0)
                        break;
                    at += from;

                    // after the atom's type come its version and flags, its entry count and the first entry's size, then that entry's format
                    if (at + 16 + 4 <= span.Length && span.Slice(at + 16, 4).SequenceEqual("alac"u8))
                        return true;

                    // Stepping four bytes past the match lets a later "stsd" be found when this
                    // one was only that word inside other data.
                    from = at + 4;
                }
            }
        }
        catch
        {
        }
        // A file that cannot be opened or read counts as not Apple Lossless, since every exception
        // is swallowed.
        return false;
    }

    /// <summary>
    /// The entry that keeps a source's own kind and takes the bit rate of the recording, capped at our finest for what it is.
    /// </summary>
    /// <param name="extension">the source's extension</param>
    /// <param name="sourceKbps">the rate it was recorded at, when it is known</param>
    /// <param name="sourceLossless">whether the source is lossless whatever its extension says</param>
    /// <returns>its format, or null for an extension there is no entry of</returns>
    public static AudioFormatChoice? SameFormatAs(string? extension, int? sourceKbps, bool sourceLossless = false) => extension?.ToLowerInvariant() switch
    {
        ".mp3" => QualityFor(AudioFormatKind.Mp3, sourceKbps),
        ".flac" => ById("flac"),
        ".wav" => ById("wav-keep"),
        ".m4a" => sourceLossless || sourceKbps > MostAacKbps ? null : QualityFor(AudioFormatKind.M4a, sourceKbps),
        ".opus" => QualityFor(AudioFormatKind.Opus, sourceKbps),
        _ => null,
    };

    /// <summary>the format's entry at a speed, the next faster one when it has none at that speed and the fastest when its own is above it</summary>
    /// <returns>the entry</returns>
    private static AudioFormatChoice QualityFor(AudioFormatKind kind, int? kbps)
    {
        var qualities = QualitiesOf(kind).ToList();
        // With no known rate the third entry is taken, so MP3 gets 256, M4A 256 and Opus 128; Min
        // keeps a format with fewer than three entries from going out of range.
        if (kbps is null or <= 0)
            return qualities[Math.Min(2, qualities.Count - 1)];

        // Entries are in ascending order, so this picks the first at or above the rate: an MP3 at
        // 200 kbps gets 256, and one at 400 gets 320 through the last entry.
        return qualities.FirstOrDefault(c => c.Kbps >= kbps.Value) ?? qualities[^1];
    }

    /// <summary>
    /// every choice the box lists, in the order it lists them, lowest speed first within each format.
    /// </summary>
    public static readonly IReadOnlyList<AudioFormatChoice> All =
    [
        new("mp3-128", AudioFormatKind.Mp3, 128, 0), new("mp3-192", AudioFormatKind.Mp3, 192, 0),
        new("mp3-256", AudioFormatKind.Mp3, 256, 0), new("mp3-320", AudioFormatKind.Mp3, 320, 0),

        new("m4a-128", AudioFormatKind.M4a, 128, 0), new("m4a-192", AudioFormatKind.M4a, 192, 0),
        new("m4a-256", AudioFormatKind.M4a, 256, 0),

        new("opus-64", AudioFormatKind.Opus, 64, 0), new("opus-96", AudioFormatKind.Opus, 96, 0),
        new("opus-128", AudioFormatKind.Opus, 128, 0), new("opus-160", AudioFormatKind.Opus, 160, 0),
        new("opus-192", AudioFormatKind.Opus, 192, 0), new("opus-256", AudioFormatKind.Opus, 256, 0),
        new("opus-320", AudioFormatKind.Opus, 320, 0), new("opus-510", AudioFormatKind.Opus, 510, 0),

        new("flac", AudioFormatKind.Flac, 0, 0),
        new("wav-16", AudioFormatKind.Wav, 0, 16), new("wav-keep", AudioFormatKind.Wav, 0, 0),
    ];

    /// <summary>the formats in the order their choices are listed</summary>
    public static readonly IReadOnlyList<AudioFormatKind> Kinds =
        [AudioFormatKind.Mp3, AudioFormatKind.M4a, AudioFormatKind.Opus, AudioFormatKind.Flac, AudioFormatKind.Wav];
}
