/*
 * Locates the first sound track in a fragmented MP4 init section and pulls its samples out of each
 * media segment. The constructor walks the box tree for the track's id, whether it holds MP3 or
 * AAC, and for AAC the profile, frequency index and channel count, plus the track's default sample
 * size. Feed walks each moof's traf boxes for that track and follows the tfhd and trun offsets and
 * sizes to every sample. Write copies each sample out, putting a seven-byte ADTS header before an
 * AAC frame. All and Find read box headers and give back body ranges.
 */
using System.Buffers.Binary;

namespace ExplorerNative;

/// <summary>
/// The sound in fragmented MP4 segments (HLS with an init section), handed on as bare MP3
/// frames or ADTS AAC frames.
/// </summary>
internal sealed class Fmp4Audio
{
    /// <summary>
    /// Stays 0 when no sound track is found.
    /// </summary>
    private readonly uint _track;
    /// <summary>
    /// Used when neither tfhd nor a trun gives a sample size.
    /// </summary>
    private readonly uint _defaultSize;
    private readonly int _profile, _frequency, _channels;

    /// <summary>Reads the init section: which track is the sound, and its codec.</summary>
    public Fmp4Audio(byte[] init)
    {
        // Stays Unsupported when there is no moov or no usable sound track.
        Kind = RadioStream.SoundKind.Unsupported;
        var moov = Find(init, 0, init.Length, "moov");
        if (moov is not (int moovAt, int moovEnd)) return;
        foreach (var (trakAt, trakEnd) in All(init, moovAt, moovEnd, "trak"))
        {
            if (Find(init, trakAt, trakEnd, "mdia") is not (int mdiaAt, int mdiaEnd)) continue;
            // The handler type follows the full box's four bytes and four pre-defined bytes.
            if (Find(init, mdiaAt, mdiaEnd, "hdlr") is not (int hdlrAt, _) || !init.AsSpan(hdlrAt + 8, 4).SequenceEqual("soun"u8)) continue;
            if (Find(init, trakAt, trakEnd, "tkhd") is not (int tkhdAt, _)) continue;
            // A version 1 tkhd has 64-bit creation and modification times, putting the track id at
            // 20 rather than 12.
            _track = BinaryPrimitives.ReadUInt32BigEndian(init.AsSpan(tkhdAt + (init[tkhdAt] == 1 ? 20 : 12)));
            if (Find(init, mdiaAt, mdiaEnd, "minf") is not (int minfAt, int minfEnd)
                || Find(init, minfAt, minfEnd, "stbl") is not (int stblAt, int stblEnd)
                || Find(init, stblAt, stblEnd, "stsd") is not (int stsdAt, int stsdEnd)) continue;
            // stsd: a full box's four bytes and an entry count, then the sample entries.
            int entry = stsdAt + 8;
            if (entry + 8 > stsdEnd) continue;
            int entrySize = (int)BinaryPrimitives.ReadUInt32BigEndian(init.AsSpan(entry));
            var format = init.AsSpan(entry + 4, 4);
            // Only the first sample entry of the first sound track is read; the loop ends once
            // such a track's codec has been looked at.
            if (format.SequenceEqual(".mp3"u8)) { Kind = RadioStream.SoundKind.Mp3; break; }
            if (!format.SequenceEqual("mp4a"u8)) break;
            // An audio sample entry's own fields take 28 bytes before its boxes.
            if (Find(init, entry + 8 + 28, Math.Min(stsdEnd, entry + entrySize), "esds") is not (int esdsAt, int esdsEnd)) break;
            // Skips the esds full box's version and flags.
            ReadEsds(init, esdsAt + 4, esdsEnd, out int objectType, out var config);
            // 0x69 and 0x6B are MPEG audio carried as MP3; 0x40 and 0x66 to 0x68 are AAC, which
            // needs at least two codec setup bytes.
            if (objectType is 0x69 or 0x6B) Kind = RadioStream.SoundKind.Mp3;
            else if (objectType is 0x40 or 0x66 or 0x67 or 0x68 && config.Length >= 2)
            {
                // The setup starts with a 5-bit object type, a 4-bit frequency index and a 4-bit
                // channel count: bytes 0x12 0x10 give object 2, index 4 and 2 channels.
                int audioObject = config[0] >> 3;
                _profile = Rewrap.Profile(audioObject);
                _frequency = ((config[0] & 7) << 1) | (config[1] >> 7);
                _channels = (config[1] >> 3) & 15;
                Kind = RadioStream.SoundKind.Aac;
            }
            break;
        }
        // A default sample size for the track, from mvex's trex.
        if (Find(init, moovAt, moovEnd, "mvex") is (int mvexAt, int mvexEnd))
            foreach (var (trexAt, _) in All(init, mvexAt, mvexEnd, "trex"))
                if (BinaryPrimitives.ReadUInt32BigEndian(init.AsSpan(trexAt + 4)) == _track)
                    _defaultSize = BinaryPrimitives.ReadUInt32BigEndian(init.AsSpan(trexAt + 16));
    }

    /// <summary>Mp3 or Aac when the sound is one of those; anything else can't be played.</summary>
    public RadioStream.SoundKind Kind { get; }

    /// <summary>Writes the sound in one media segment to soundOut.</summary>
    public void Feed(byte[] segment, Stream soundOut)
    {
        foreach (var (moofAt, moofEnd) in All(segment, 0, segment.Length, "moof"))
        {
            // Box bodies start 8 bytes in, so this is the moof's first byte, which trun data
            // offsets count from unless tfhd gives a base.
            int moofStart = moofAt - 8;
            // The sound follows in the mdat after the moof, unless a run says where it is.
            int mdatData = Find(segment, moofEnd, segment.Length, "mdat") is (int mdatAt, _) ? mdatAt : moofEnd + 8;
            foreach (var (trafAt, trafEnd) in All(segment, moofAt, moofEnd, "traf"))
            {
                if (Find(segment, trafAt, trafEnd, "tfhd") is not (int tfhdAt, _)) continue;
                // The low 24 bits of a full box's first word are its flags.
                uint flags = BinaryPrimitives.ReadUInt32BigEndian(segment.AsSpan(tfhdAt)) & 0xFFFFFF;
                uint track = BinaryPrimitives.ReadUInt32BigEndian(segment.AsSpan(tfhdAt + 4));
                if (track != _track) continue;
                int at = tfhdAt + 8;
                long baseOffset = moofStart;
                // The optional tfhd fields come in a fixed order: a 64-bit base offset (0x01), a
                // sample description index (0x02), a default duration (0x08), then a default size
                // (0x10); with no size here, trex's is used.
                if ((flags & 0x01) != 0) { baseOffset = (long)BinaryPrimitives.ReadUInt64BigEndian(segment.AsSpan(at)); at += 8; }
                if ((flags & 0x02) != 0) at += 4;
                if ((flags & 0x08) != 0) at += 4;
                uint defaultSize = (flags & 0x10) != 0 ? BinaryPrimitives.ReadUInt32BigEndian(segment.AsSpan(at)) : _defaultSize;
                // Holds where the previous trun ended, so a trun without its own offset continues
                // from there.
                long next = -1;
                foreach (var (trunAt, _) in All(segment, trafAt, trafEnd, "trun"))
                {
                    uint trunFlags = BinaryPrimitives.ReadUInt32BigEndian(segment.AsSpan(trunAt)) & 0xFFFFFF;
                    int count = (int)BinaryPrimitives.ReadUInt32BigEndian(segment.AsSpan(trunAt + 4));
                    int p = trunAt + 8;
                    long data = next >= 0 ? next : mdatData;
                    // The signed data offset counts from the base.
                    if ((trunFlags & 0x01) != 0) { data = baseOffset + BinaryPrimitives.ReadInt32BigEndian(segment.AsSpan(p)); p += 4; }
                    // 0x04 adds first-sample flags, which are not needed.
                    if ((trunFlags & 0x04) != 0) p += 4;
                    for (int i = 0; i < count; i++)
                    {
                        // Duration (0x100), size (0x200), flags (0x400) and composition offset
                        // (0x800) are each present per sample by flag; only the size is kept.
                        if ((trunFlags & 0x100) != 0) p += 4;
                        uint size = defaultSize;
                        if ((trunFlags & 0x200) != 0) { size = BinaryPrimitives.ReadUInt32BigEndian(segment.AsSpan(p)); p += 4; }
                        if ((trunFlags & 0x400) != 0) p += 4;
                        if ((trunFlags & 0x800) != 0) p += 4;
                        // A sample of size 0 or reaching outside the segment is not written, but
                        // data still moves past it so later samples stay aligned.
                        if (size == 0 || data < 0 || data + size > segment.Length) { data += size; continue; }
                        Write(segment.AsSpan((int)data, (int)size), soundOut);
                        data += size;
                    }
                    next = data;
                }
            }
        }
    }

    private void Write(ReadOnlySpan<byte> frame, Stream soundOut)
    {
        if (Kind == RadioStream.SoundKind.Aac)
        {
            // The ADTS header, as Rewrap writes it for FLV: its length counts its own 7 bytes.
            int length = frame.Length + 7;
            // 0xFF 0xF1 is the sync word without a checksum, followed by the profile less one, the
            // frequency index, the channel count, the 13-bit length and all-ones buffer fullness;
            // a 300-byte frame gives length 307, stored as 0 in the fourth byte's low bits, 38 in
            // the fifth and 0x7F as the sixth.
            Span<byte> header =
            [
                0xFF, 0xF1,
                (byte)(((_profile - 1 & 3) << 6) | ((_frequency & 15) << 2) | ((_channels >> 2) & 1)),
                (byte)(((_channels & 3) << 6) | ((length >> 11) & 3)),
                (byte)((length >> 3) & 0xFF),
                (byte)(((length & 7) << 5) | 0x1F),
                0xFC,
            ];
            soundOut.Write(header);
        }
        soundOut.Write(frame);
    }

    // The ES descriptor's decoder config: the object type and the codec's own setup.
    private static void ReadEsds(byte[] b, int at, int end, out int objectType, out byte[] config)
    {
        objectType = 0;
        config = [];
        while (at + 2 <= end)
        {
            // A descriptor tag, then a length of up to four bytes holding seven bits each, where a
            // set top bit means another byte follows: 0x80 0x80 0x80 0x22 is 34.
            int tag = b[at++];
            int length = 0;
            for (int i = 0; i < 4 && at < end; i++)
            {
                int v = b[at++];
                length = (length << 7) | (v & 0x7F);
                if ((v & 0x80) == 0) break;
            }
            switch (tag)
            {
                // The ES descriptor: after its 2-byte id and a flags byte, the dependency, URL and
                // OCR fields are stepped over by flag, and the loop then reads the descriptors
                // nested inside rather than skipping its length.
                case 3:
                    int flags = b[at + 2];
                    at += 3 + ((flags & 0x80) != 0 ? 2 : 0) + ((flags & 0x40) != 0 ? 1 + b[at + 3] : 0) + ((flags & 0x20) != 0 ? 2 : 0);
                    break;
                // The decoder config: the object type byte, then 12 bytes of stream type, buffer
                // size and bit rates, before the nested codec setup.
                case 4:
                    objectType = b[at];
                    at += 13;
                    break;
                // The codec setup, cut short at the span's end; reading stops here.
                case 5:
                    config = b.AsSpan(at, Math.Min(length, end - at)).ToArray();
                    return;
                // Any other descriptor is skipped whole.
                default:
                    at += length;
                    break;
            }
        }
    }

    // The boxes of a type directly inside a span: where each one's body starts and where it ends.
    private static IEnumerable<(int Body, int End)> All(byte[] b, int at, int end, string type)
    {
        while (at + 8 <= end)
        {
            // A size of 1 means a 64-bit size follows the type; 0 means the box runs to the end of
            // the span.
            long size = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at));
            int header = 8;
            if (size == 1 && at + 16 <= end) { size = (long)BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(at + 8)); header = 16; }
            else if (size == 0) size = end - at;
            // A size smaller than its own header, or one reaching past the end, stops the scan.
            if (size < header || at + size > end) yield break;
            // The type is compared byte against character, so it must be four ASCII characters.
            if (b[at + 4] == type[0] && b[at + 5] == type[1] && b[at + 6] == type[2] && b[at + 7] == type[3])
                yield return (at + header, (int)(at + size));
            at += (int)size;
        }
    }

    private static (int Body, int End)? Find(byte[] b, int at, int end, string type)
    {
        // The first box of that type, or null when there is none.
        foreach (var box in All(b, at, end, type)) return box;
        return null;
    }
}
