using System;
using System.IO;
using System.Text;

namespace ExplorerNative;

/// <summary>
/// Writes WAV: the RIFF header, a LIST INFO chunk of tags when there are any, and the samples. 16 and 24 bit are written as
/// signed integers, 32 bit as floating point.
/// </summary>
internal sealed class WavEncoder : IAudioEncoder, IDisposable
{
    private readonly Stream _file;
    private readonly bool _owns;
    private readonly int _channels;
    private readonly int _bits;
    private readonly long _dataSizeAt;
    private long _dataBytes;

    /// <summary>
    /// Tags go in the header at construction, in the LIST INFO chunk.
    /// </summary>
    public bool TagsAfterwards => true;

    private byte[] _bytes = [];

    /// <summary>
    /// Open the file and write the header with the tags already in it. The two sizes are filled in by Finish, or here when the
    /// length is known up front.
    /// </summary>
    public WavEncoder(string path, int rate, int channels, int bits, AudioTagSet tags, Stream? output = null,
                      long expectedFrames = 0)
    {
        _channels = channels;
        _bits = bits;
        // CreateNew fails on an existing file rather than overwriting it; ReadWrite is needed to
        // seek back and patch the sizes.
        _file = output ?? new FileStream(NameRules.ExactPath(path), FileMode.CreateNew, FileAccess.ReadWrite,
                                         FileShare.Read, 1 << 16);
        _owns = output is null;

        using var head = new BinaryWriter(_file, Encoding.ASCII, leaveOpen: true);
        // For 2 channels at 24 bits a frame is 6 bytes, and 48000 Hz gives a byte rate of 288000.
        int block = channels * bits / 8;
        head.Write("RIFF"u8);
        head.Write(0u);                         // the file's length less eight, set by Finish
        head.Write("WAVE"u8);
        head.Write("fmt "u8);
        head.Write(16);                         // the size of the fmt chunk
        head.Write((short)(bits == 32 ? 3 : 1)); // 3 is floating point, 1 is integer PCM
        head.Write((short)channels);
        head.Write(rate);
        head.Write(rate * block);
        head.Write((short)block);
        head.Write((short)bits);

        // tags after the format and before the data, and only when they hold anything
        var info = InfoChunk(tags);
        if (info.Length > 0) head.Write(info);

        head.Write("data"u8);
        // The position is kept so Finish can seek back and write the data length here.
        _dataSizeAt = _file.Position;
        head.Write(0u);                         // the data's length, set by Finish
        head.Flush();

        // when the length is known up front, both sizes are written now
        long body = expectedFrames * block;
        // 44.1 kHz stereo 16-bit runs 176400 bytes a second, so this limit is about 6 hours 45
        // minutes; longer bodies keep zero until Finish.
        if (expectedFrames > 0 && body < 4294966271L)
        {
            long after = _file.Position;
            _file.Position = 4;
            // The RIFF size counts the padding byte an odd-length body will get, less the eight
            // bytes of "RIFF" and the size itself.
            _file.Write(BitConverter.GetBytes((uint)(after + body + (body & 1) - 8)));
            _file.Position = _dataSizeAt;
            _file.Write(BitConverter.GetBytes((uint)body));
            _file.Position = after;
        }
    }

    /// <summary>The tags as a LIST INFO chunk, or nothing when there are none.</summary>
    private static byte[] InfoChunk(AudioTagSet tags)
    {
        if (tags is null || tags.IsEmpty) return [];
        var entries = new System.Collections.Generic.List<(string Id, string Value)>();

        if (tags.Title != null) entries.Add(("INAM", tags.Title));
        if (tags.Artist != null) entries.Add(("IART", tags.Artist));
        if (tags.Album != null) entries.Add(("IPRD", tags.Album));
        if (tags.Genre != null) entries.Add(("IGNR", tags.Genre));
        if (tags.Year != null) entries.Add(("ICRD", tags.Year.Value.ToString()));
        if (tags.Track != null) entries.Add(("ITRK", tags.Track.Value.ToString()));

        using var list = new MemoryStream();
        list.Write("INFO"u8);
        foreach (var (id, value) in entries)
        {
            // The value ends in a NUL and its length counts it; an odd length gets one padding
            // byte that the length leaves out, as RIFF requires.
            var text = Encoding.UTF8.GetBytes(value + "\0");
            list.Write(Encoding.ASCII.GetBytes(id));
            list.Write(BitConverter.GetBytes(text.Length));
            list.Write(text);
            if ((text.Length & 1) == 1)
                list.WriteByte(0);
        }

        using var chunk = new MemoryStream();
        chunk.Write("LIST"u8);
        // The LIST size covers "INFO" and every entry with its padding, but not "LIST" or this
        // size field.
        chunk.Write(BitConverter.GetBytes((int)list.Length));
        list.Position = 0;
        list.CopyTo(chunk);

        return chunk.ToArray();
    }

    /// <summary>Write interleaved samples, which is the shape every encoder is fed in.</summary>
    /// <param name="frames">the number of frames in interleaved; channels * frames is the length of the interleaved buffer</param>
    public void Write(float[] interleaved, int frames)
    {
        int count = frames * _channels;
        int sampleBytes = _bits / 8;
        int chunk = count * sampleBytes;
        // The buffer only grows and is reused between calls, so a smaller write reuses the larger
        // array.
        if (_bytes.Length < chunk)
            _bytes = new byte[chunk];

        int at = 0;
        for (int i = 0; i < count; i++)
        {
            float sample = interleaved[i];
            if (_bits == 32)
            {
                // floats are written as they are, IEEE 754 in little-endian
                BitConverter.TryWriteBytes(_bytes.AsSpan(at, 4), sample);
                at += 4;
            }
            else
            {
                int value = AudioEncoders.ToInt(sample, _bits);
                _bytes[at++] = (byte)value;
                _bytes[at++] = (byte)(value >> 8);
                // Value is two's complement, so the shifts write the low 16 or 24 bits
                // little-endian and negative samples keep their sign bits.
                if (_bits == 24) _bytes[at++] = (byte)(value >> 16);
            }
        }

        // a chunk size is unsigned 32-bit, so a WAV file stops just short of four gigabytes
        if (_dataBytes + chunk > 4294966271u)
            throw new AudioEncodeException("it is too long for a WAV file, which stops at 4 gigabytes");

        _file.Write(_bytes, 0, chunk);
        _dataBytes += chunk;
    }

    /// <summary>Pad to an even boundary and put the two sizes right, since both are unknown until every sample is written.</summary>
    public void Finish()
    {
        // The padding byte comes after the data and is not counted in the data size written below.
        if ((_dataBytes & 1) == 1)
            _file.WriteByte(0);

        long end = _file.Position;
        _file.Position = 4;
        // Finish always rewrites both sizes from the actual count, replacing any estimate made in
        // the constructor.
        _file.Write(BitConverter.GetBytes((uint)(end - 8)));
        _file.Position = _dataSizeAt;
        _file.Write(BitConverter.GetBytes((uint)_dataBytes));
        AudioEncoders.FlushToDisk(_file);
    }

    public void Dispose()
    {
        // A stream the caller passed in is left open for the caller to close.
        if (_owns) try { _file.Dispose(); } catch { }
    }
}
