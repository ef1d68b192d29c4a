using System.Buffers.Binary;

namespace ExplorerNative;

/// <summary>
/// An audio CD's table of contents, and the .cda files Windows shows for its tracks. A .cda file
/// holds no sound: it is a small RIFF "CDDA" file naming the track and where it lies on the disc.
/// </summary>
internal sealed class CdaFile
{
    /// <summary>The track a .cda file names, or null when it is not one.</summary>
    public static CdaTrack? Read(string path)
    {
        return Parse(File.ReadAllBytes(NameRules.ExactPath(path)));
    }

    /// <summary>
    /// RIFF, its size, CDDA, then a "fmt " chunk: version, track number, the disc's serial, the
    /// first sector and the sector count, each little-endian.
    /// </summary>
    public static CdaTrack? Parse(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 44 || !bytes[..4].SequenceEqual("RIFF"u8) || !bytes[8..12].SequenceEqual("CDDA"u8)) return null;
        int at = 12;
        while (at + 8 <= bytes.Length)
        {
            int size = BinaryPrimitives.ReadInt32LittleEndian(bytes[(at + 4)..]);
            if (bytes.Slice(at, 4).SequenceEqual("fmt "u8) && size >= 16 && at + 8 + 16 <= bytes.Length)
            {
                var fmt = bytes.Slice(at + 8, 16);
                int number = BinaryPrimitives.ReadUInt16LittleEndian(fmt[2..]);
                long first = BinaryPrimitives.ReadUInt32LittleEndian(fmt[8..]);
                long count = BinaryPrimitives.ReadUInt32LittleEndian(fmt[12..]);
                return count > 0 ? new CdaTrack(number, first, count) : null;
            }
            if (size < 0) break;
            at += 8 + size + (size & 1);
        }
        return null;
    }
}
