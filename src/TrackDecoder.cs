using System.Runtime.InteropServices.ComTypes;

namespace ExplorerNative;

/// <summary>
/// Chooses and opens the decoder for a file or a stream.
/// </summary>
internal static class TrackDecoder
{
    /// <summary>
    /// A decoder giving the asked rate and channel count, or the file's own when they are 0; null,
    /// with why, when nothing can decode it.
    /// </summary>
    public static ITrackDecoder? Open(string path, IStream? stream, int sampleRate, int channels, out string why) =>
        throw new NotImplementedException("Audio playback");

    /// <summary>
    /// Waits, up to the given time, until the decoder's seeks land on the exact frame asked for.
    /// </summary>
    public static void WaitForExactSeek(ITrackDecoder decoder, TimeSpan wait) =>
        throw new NotImplementedException("Audio playback");
}
