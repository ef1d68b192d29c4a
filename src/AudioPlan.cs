/*
 * Sizes audio data from channels, frames and sample bits, plus a fixed 44-byte header.
 */
namespace ExplorerNative;

public sealed record AudioPlan(int Rate, int Channels, long Frames, int Bits = 24)
{
    public const int HeaderBytes = 44;
    /// <summary>
    /// Bytes per frame, e.g. 2 channels at 24 bits give 2 * 3 = 6.
    /// </summary>
    public int BlockAlign => Channels * (Bits / 8);
    public long DataBytes => Frames * BlockAlign;
    public long TotalBytes => HeaderBytes + DataBytes;
}
