/*
 * Turns AIFF/AIFC, .au/.snd, CAF, Creative Voice, Wave64 and headerless CD audio into interleaved
 * floats in -1..1. Open reads the first 20 bytes and, once Recognises accepts them, hands the
 * stream to one header reader chosen by the first byte. That reader sets the sample shape through
 * SetPcm and records runs of sample bytes with their frame counts, and Open sums those runs into
 * the total. Read finds the run holding the current frame, fills a reused byte buffer and has
 * Convert decode each sample. Read, SeekTo, Position and Dispose all lock _gate, so stream access
 * and the frame position are serialised.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices.ComTypes;

namespace ExplorerNative;

/// <summary>
/// Formats read here rather than by Windows: AIFF and its kin. Each holds plain samples after a
/// header, so reading is finding where they are and how they are written: AIFF and AIFC, Sun's
/// .au and .snd, Apple's .caf, Creative's .voc and Sony's Wave64 (.w64); and the bare 16-bit
/// stereo of an audio CD's track.
/// </summary>
internal sealed class AudioDecoder : ITrackDecoder
{
    /// <summary>Whether an extension is AIFF's (.aif, .aiff, or the compressed .aifc).</summary>
    public static bool IsAiffName(string extension) =>
        string.Equals(extension, ".aif", StringComparison.OrdinalIgnoreCase)
        || string.Equals(extension, ".aiff", StringComparison.OrdinalIgnoreCase)
        || string.Equals(extension, ".aifc", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// How one sample's bytes become a float: integers read as signed or unsigned, IEEE floats, or
    /// one-byte mu-law/A-law codes that Convert expands.
    /// </summary>
    private enum Coding { Signed, Unsigned, Float, MuLaw, ALaw }

    /// <summary>
    /// Locked around every use of _source, _frame and _totalFrames that can come from outside, so a
    /// seek or dispose cannot land in the middle of a read.
    /// </summary>
    private readonly object _gate = new();
    private Stream? _source;
    private Coding _coding;
    private bool _bigEndian;
    private int _bytes;                                  // bytes in one sample
    /// <summary>
    /// Each entry is the byte offset of a contiguous block of samples and the whole frames it
    /// holds. Frames are numbered across runs in list order, so Creative Voice's separate blocks
    /// play as one stream.
    /// </summary>
    private readonly List<(long Offset, long Frames)> _runs = []; // where the samples are, in order
    /// <summary>
    /// _totalFrames starts as the sum of the runs and is lowered by Read if the stream ends early;
    /// _frame is the next frame Read returns.
    /// </summary>
    private long _totalFrames, _frame;
    /// <summary>
    /// Reused across Read calls and grown only when a pass needs more bytes than it holds.
    /// </summary>
    private byte[] _raw = [];

    public string Diagnostic { get; private set; } = "not opened";
    public int SampleRate { get; private set; }
    public int Channels { get; private set; }
    /// <summary>How many bits a sample holds in the file.</summary>
    public int NativeBits => _coding is Coding.MuLaw or Coding.ALaw ? 16 : _bytes * 8;
    /// <summary>
    /// For example, 441000 frames at 44100 Hz give 10.0 seconds.
    /// </summary>
    public double Duration => SampleRate > 0 ? (double)_totalFrames / SampleRate : 0;
    public double Position { get { lock (_gate) return SampleRate > 0 ? (double)_frame / SampleRate : 0; } }

    /// <summary>Whether the first bytes are one of the formats read here.</summary>
    public static bool Recognises(ReadOnlySpan<byte> head) =>
        head.Length >= 12 && (head[..4].SequenceEqual("FORM"u8) && (head[8..12].SequenceEqual("AIFF"u8) || head[8..12].SequenceEqual("AIFC"u8))
            || head[..4].SequenceEqual(".snd"u8) || head[..4].SequenceEqual("caff"u8)
            || head.Length >= 19 && head[..19].SequenceEqual("Creative Voice File"u8)
            || head.Length >= 16 && head[..16].SequenceEqual(W64Riff));

    /// <summary>
    /// The 16-byte identifiers of Wave64's outer chunk, its fmt chunk and its data chunk; chunks
    /// are matched on all 16 bytes, not just the readable first four.
    /// </summary>
    private static ReadOnlySpan<byte> W64Riff => [0x72, 0x69, 0x66, 0x66, 0x2E, 0x91, 0xCF, 0x11, 0xA5, 0xD6, 0x28, 0xDB, 0x04, 0xC1, 0x00, 0x00];
    private static ReadOnlySpan<byte> W64Fmt => [0x66, 0x6D, 0x74, 0x20, 0xF3, 0xAC, 0xD3, 0x11, 0x8C, 0xD1, 0x00, 0xC0, 0x4F, 0x8E, 0xDB, 0x8A];
    private static ReadOnlySpan<byte> W64Data => [0x64, 0x61, 0x74, 0x61, 0xF3, 0xAC, 0xD3, 0x11, 0x8C, 0xD1, 0x00, 0xC0, 0x4F, 0x8E, 0xDB, 0x8A];

    /// <summary>Opens a file, or the stream when one is given. False, with Diagnostic, when it can't.</summary>
    public bool Open(string path, IStream? stream)
    {
        // Any failure, such as a missing file or a throwing COM stream, ends as Diagnostic and
        // false instead of an exception.
        try
        {
            // With no COM stream the path is opened for reading only, with a 64 KiB buffer, while
            // still allowing others to write, rename or delete the file.
            var source = stream is null
                ? new FileStream(NameRules.ExactPath(path), FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, 1 << 16)
                : (Stream)new ComStream(stream);
            // Ownership of the stream passes to the decoder here, even when the header then fails,
            // and Dispose releases it.
            return Open(source);
        }
        catch (Exception e)
        {
            Diagnostic = e.Message;
            return false;
        }
    }

    /// <summary>Reads the header of a stream this decoder then owns.</summary>
    public bool Open(Stream source)
    {
        // Stored before any parsing so that Dispose still closes it when the header is rejected or
        // a reader throws.
        _source = source;
        try
        {
            var head = new byte[20];
            source.Position = 0;
            // Twenty bytes cover the longest signature, Creative Voice's 19. A shorter file passes
            // only what it had, and anything under 12 bytes is never recognised.
            int got = ReadFully(source, head, 20);
            // Once Recognises has accepted the bytes, the first byte alone is enough to tell the
            // formats apart, and anything else falls through to Wave64.
            string? why = !Recognises(head.AsSpan(0, got)) ? "it is not a format this player reads itself"
                : head[0] == 'F' ? ReadAiff(source)
                : head[0] == '.' ? ReadAu(source)
                : head[0] == 'c' ? ReadCaf(source)
                : head[0] == 'C' ? ReadVoc(source)
                : ReadW64(source);
            // Readers can return no error yet leave a zero field or no runs, for example AIFF with
            // a COMM chunk but no SSND. This check turns those into a failure.
            if (why is null && (SampleRate <= 0 || Channels <= 0 || _bytes <= 0 || _runs.Count == 0))
                why = "its header makes no sense";
            if (why is not null) { Diagnostic = why; return false; }
            // For example, Creative Voice blocks of 1000 and 500 frames give 1500.
            _totalFrames = _runs.Sum(r => r.Frames);
            Diagnostic = "ready";
            return true;
        }
        catch (Exception e)
        {
            Diagnostic = e.Message;
            return false;
        }
    }

    /// <summary>Plain little-endian signed samples from a stream's start to its end, as a CD track is.</summary>
    public bool OpenRaw(Stream source, int rate, int channels, int bits)
    {
        _source = source;
        SampleRate = rate;
        Channels = channels;
        _bytes = bits / 8;
        _coding = Coding.Signed;
        // No header is checked. For 16-bit stereo a frame is 4 bytes, so a 176400-byte track gives
        // 44100 frames; any trailing partial frame is dropped.
        _runs.Add((0, source.Length / (_bytes * channels)));
        _totalFrames = _runs[0].Frames;
        Diagnostic = "ready";
        return true;
    }

    /// <summary>
    /// Only records the shape. Readers call it before adding runs, because a run's frame count
    /// divides by _bytes * Channels.
    /// </summary>
    private void SetPcm(int channels, int rate, int bits, Coding coding, bool bigEndian)
    {
        Channels = channels;
        SampleRate = rate;
        // Companded codes always take one byte whatever bits says. Other widths round up to whole
        // bytes, so 12-bit samples take 2 bytes and 24-bit take 3.
        _bytes = coding is Coding.MuLaw or Coding.ALaw ? 1 : (bits + 7) / 8;
        _coding = coding;
        _bigEndian = bigEndian;
    }

    // FORM, then chunks: COMM says the shape, SSND holds the samples (big-endian unless AIFC says otherwise).
    private string? ReadAiff(Stream s)
    {
        var header = new byte[12];
        s.Position = 0;
        ReadFully(s, header, 12);
        // AIFC differs here only in the 4-byte compression type that follows COMM's standard 18
        // bytes.
        bool aifc = header[8..12].AsSpan().SequenceEqual("AIFC"u8);
        // The FORM size counts the bytes after its own 8-byte header, so the walk ends at 8 +
        // size, clipped to the real stream length.
        long at = 12, end = Math.Min(s.Length, 8 + BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(4)));
        long frames = 0;
        bool haveComm = false;
        var chunk = new byte[8];
        while (at + 8 <= end)
        {
            s.Position = at;
            if (ReadFully(s, chunk, 8) < 8) break;
            var id = System.Text.Encoding.ASCII.GetString(chunk, 0, 4);
            long size = BinaryPrimitives.ReadUInt32BigEndian(chunk.AsSpan(4));
            if (id == "COMM")
            {
                // At most 64 bytes are read. A COMM body under 18 bytes makes a field read throw,
                // which Open reports as the diagnostic.
                var comm = new byte[Math.Min(size, 64)];
                ReadFully(s, comm, comm.Length);
                int channels = BinaryPrimitives.ReadInt16BigEndian(comm);
                frames = BinaryPrimitives.ReadUInt32BigEndian(comm.AsSpan(2));
                int bits = BinaryPrimitives.ReadInt16BigEndian(comm.AsSpan(6));
                // Bytes 8..18 hold the sample rate as an 80-bit extended number, rounded to a
                // whole number of Hz.
                int rate = (int)Math.Round(Extended(comm.AsSpan(8, 10)));
                var coding = Coding.Signed;
                bool big = true;
                if (aifc && comm.Length >= 22)
                {
                    // Codes are compared exactly, so both spellings are listed. NONE and twos stay
                    // big-endian signed, sowt is little-endian, and the float codes force bits so
                    // that _bytes becomes 4 or 8.
                    switch (System.Text.Encoding.ASCII.GetString(comm, 18, 4))
                    {
                        case "NONE" or "twos": break;
                        case "sowt": big = false; break;
                        case "fl32" or "FL32": coding = Coding.Float; bits = 32; break;
                        case "fl64" or "FL64": coding = Coding.Float; bits = 64; break;
                        case "ulaw" or "ULAW": coding = Coding.MuLaw; break;
                        case "alaw" or "ALAW": coding = Coding.ALaw; break;
                        case var other: return $"it is AIFC compressed as {other.Trim()}, which this player does not decode";
                    }
                }
                SetPcm(channels, rate, bits, coding, big);
                haveComm = true;
            }
            else if (id == "SSND" && haveComm)
            {
                // SSND begins with a 4-byte offset and a 4-byte block size. Samples start 16 bytes
                // past the chunk start plus that offset, so a chunk at 54 with offset 0 has its
                // samples at 70.
                var offset = new byte[8];
                ReadFully(s, offset, 8);
                long data = at + 16 + BinaryPrimitives.ReadUInt32BigEndian(offset);
                // The run is bounded three ways: the chunk's size less those 8 bytes, what the
                // stream really holds, and COMM's frame count. With 4-byte frames, COMM saying
                // 1000 and a file holding only 2000 bytes of samples gives 500.
                long fit = Math.Max(0, Math.Min(size - 8, s.Length - data)) / (_bytes * Channels);
                _runs.Add((data, Math.Min(frames, fit)));
            }
            // Chunks are padded to even length, so a 7-byte chunk moves the walk 16 bytes on.
            at += 8 + size + (size & 1);
        }
        return haveComm ? null : "it has no COMM chunk";
    }

    // An 80-bit IEEE extended number, as AIFF writes its sample rate.
    private static double Extended(ReadOnlySpan<byte> b)
    {
        // The top bit is the sign, the next 15 bits are the exponent with a bias of 16383, and 64
        // bits of mantissa follow, including an explicit leading 1. For 44100 the exponent is
        // 16398 and the mantissa is 44100 << 48, giving 44100 × 2^48 × 2^−48.
        int exponent = ((b[0] & 0x7F) << 8) | b[1];
        ulong mantissa = BinaryPrimitives.ReadUInt64BigEndian(b[2..]);
        if (exponent == 0 && mantissa == 0) return 0;
        double value = mantissa * Math.Pow(2, exponent - 16383 - 63);
        return (b[0] & 0x80) != 0 ? -value : value;
    }

    private string? ReadAu(Stream s)
    {
        // The header is six big-endian 32-bit words: signature, data offset, data size, encoding,
        // rate and channels.
        var h = new byte[24];
        s.Position = 0;
        if (ReadFully(s, h, 24) < 24) return "it ends inside its header";
        long offset = BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(4));
        long size = BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(8));
        int encoding = BinaryPrimitives.ReadInt32BigEndian(h.AsSpan(12));
        int rate = BinaryPrimitives.ReadInt32BigEndian(h.AsSpan(16));
        int channels = BinaryPrimitives.ReadInt32BigEndian(h.AsSpan(20));
        switch (encoding)
        {
            case 1: SetPcm(channels, rate, 8, Coding.MuLaw, true); break;
            case 2: SetPcm(channels, rate, 8, Coding.Signed, true); break;
            case 3: SetPcm(channels, rate, 16, Coding.Signed, true); break;
            case 4: SetPcm(channels, rate, 24, Coding.Signed, true); break;
            case 5: SetPcm(channels, rate, 32, Coding.Signed, true); break;
            case 6: SetPcm(channels, rate, 32, Coding.Float, true); break;
            case 7: SetPcm(channels, rate, 64, Coding.Float, true); break;
            case 27: SetPcm(channels, rate, 8, Coding.ALaw, true); break;
            default: return $"it is a kind of .au ({encoding}) this player does not decode";
        }
        long available = s.Length - offset;
        // 0xFFFFFFFF is "unknown size": the samples run to the end.
        if (size != 0xFFFFFFFF) available = Math.Min(available, size);
        // Dividing by at least 1 keeps a zero channel count from throwing here; Open's check
        // rejects such a header afterwards.
        _runs.Add((offset, Math.Max(0, available) / (_bytes * Math.Max(1, channels))));
        return null;
    }

    private string? ReadCaf(Stream s)
    {
        // Walks the chunks after the 8-byte file header. Each chunk header is a 4-byte type and a
        // signed 64-bit big-endian size.
        long at = 8;
        var chunk = new byte[12];
        bool haveDesc = false;
        while (at + 12 <= s.Length)
        {
            s.Position = at;
            if (ReadFully(s, chunk, 12) < 12) break;
            var id = System.Text.Encoding.ASCII.GetString(chunk, 0, 4);
            long size = BinaryPrimitives.ReadInt64BigEndian(chunk.AsSpan(4));
            if (id == "desc")
            {
                var d = new byte[32];
                ReadFully(s, d, 32);
                double rate = BinaryPrimitives.ReadDoubleBigEndian(d);
                var format = System.Text.Encoding.ASCII.GetString(d, 8, 4);
                // Flag bit 1 marks float samples and bit 2 marks little-endian ones, so a clear
                // bit 2 means big-endian.
                uint flags = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(12));
                int channels = (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(24));
                int bits = (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(28));
                // -1 is used only as a marker for formats this class does not read, and is
                // rejected on the next line.
                var coding = format switch { "lpcm" => (flags & 1) != 0 ? Coding.Float : Coding.Signed, "ulaw" => Coding.MuLaw, "alaw" => Coding.ALaw, _ => (Coding)(-1) };
                if ((int)coding < 0) return $"it is CAF holding {format.Trim()}, which this player does not decode";
                SetPcm(channels, (int)Math.Round(rate), bits, coding, (flags & 2) == 0);
                haveDesc = true;
            }
            else if (id == "data" && haveDesc)
            {
                // Four bytes of edit count come before the samples; -1 means "to the end".
                long bytes = size < 0 ? s.Length - at - 16 : Math.Min(size - 4, s.Length - at - 16);
                // Samples start 16 bytes into the chunk: its 12-byte header, then the edit count.
                _runs.Add((at + 16, Math.Max(0, bytes) / (_bytes * Channels)));
                // Only the first data chunk is used.
                break;
            }
            // A size of -1 is only meaningful for the last chunk and cannot be stepped over, so
            // the walk stops.
            if (size < 0) break;
            at += 12 + size;
        }
        return haveDesc ? null : "it has no desc chunk";
    }

    // Creative Voice: blocks after the header; type 1 is 8-bit sound at a coded rate, type 9 says its own shape.
    private string? ReadVoc(Stream s)
    {
        var h = new byte[26];
        s.Position = 0;
        if (ReadFully(s, h, 26) < 26) return "it ends inside its header";
        // The header's little-endian word at byte 20 gives the offset of the first block.
        long at = BinaryPrimitives.ReadUInt16LittleEndian(h.AsSpan(20));
        var block = new byte[16];
        while (at + 4 <= s.Length)
        {
            s.Position = at;
            if (ReadFully(s, block, 1) < 1 || block[0] == 0) break;
            ReadFully(s, block.AsSpan(1, 3));
            // After the type byte comes a 3-byte little-endian size that counts the bytes
            // following these 4.
            long size = block[1] | block[2] << 8 | block[3] << 16;
            // Type 1 is sound with its own rate, type 2 is more samples in the shape already set,
            // and type 9 carries a full shape. Other types are skipped by size, and only the first
            // sound block sets the shape.
            if (block[0] == 1)
            {
                ReadFully(s, block.AsSpan(4, 2));
                if (block[5] != 0) return "it is compressed Creative Voice, which this player does not decode";
                // The rate comes from a time-constant byte: 1,000,000 / (256 − 166) gives 11111
                // Hz.
                if (_runs.Count == 0) SetPcm(1, (int)Math.Round(1_000_000.0 / (256 - block[4])), 8, Coding.Unsigned, false);
                // Samples follow the 4-byte block header and 2 bytes of rate and codec, so they
                // are size − 2 bytes.
                _runs.Add((at + 6, (size - 2) / (_bytes * Channels)));
            }
            else if (block[0] == 2 && _runs.Count > 0)
                _runs.Add((at + 4, size / (_bytes * Channels)));
            else if (block[0] == 9)
            {
                // Type 9's 12-byte header holds the rate as 4 bytes, then one byte each of bits
                // and channels, then a 2-byte codec number.
                ReadFully(s, block.AsSpan(4, 12));
                int rate = (int)BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(4));
                int bits = block[8], channels = block[9];
                int codec = BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(10));
                // Codec 0 is unsigned, 4 signed, 6 A-law and 7 mu-law; anything else counts as
                // compressed.
                var coding = codec switch { 0 => Coding.Unsigned, 4 => Coding.Signed, 6 => Coding.ALaw, 7 => Coding.MuLaw, _ => (Coding)(-1) };
                if ((int)coding < 0) return "it is compressed Creative Voice, which this player does not decode";
                if (_runs.Count == 0) SetPcm(channels, rate, bits, coding, false);
                _runs.Add((at + 16, (size - 12) / (_bytes * Channels)));
            }
            at += 4 + size;
        }
        return _runs.Count > 0 ? null : "it has no sound in it";
    }

    private string? ReadW64(Stream s)
    {
        // The first chunk starts right after the 40-byte outer header. Each chunk header is a
        // 16-byte identifier and a 64-bit size that includes those 24 bytes.
        long at = 40;
        var chunk = new byte[24];
        bool haveFormat = false;
        while (at + 24 <= s.Length)
        {
            s.Position = at;
            if (ReadFully(s, chunk, 24) < 24) break;
            long size = (long)BinaryPrimitives.ReadUInt64LittleEndian(chunk.AsSpan(16));
            // A size below 24 cannot contain its own header, and stepping by it would not move the
            // walk forward.
            if (size < 24) break;
            if (chunk.AsSpan(0, 16).SequenceEqual(W64Fmt))
            {
                var f = new byte[40];
                // The fmt body follows the WAV layout: tag at 0, channels at 2, rate at 4, bits at
                // 14. Tag 0xFFFE puts the real tag in the first two bytes of the sub-format at 24.
                ReadFully(s, f, (int)Math.Min(40, size - 24));
                int tag = BinaryPrimitives.ReadUInt16LittleEndian(f);
                if (tag == 0xFFFE) tag = BinaryPrimitives.ReadUInt16LittleEndian(f.AsSpan(24));
                int channels = BinaryPrimitives.ReadUInt16LittleEndian(f.AsSpan(2));
                int rate = (int)BinaryPrimitives.ReadUInt32LittleEndian(f.AsSpan(4));
                int bits = BinaryPrimitives.ReadUInt16LittleEndian(f.AsSpan(14));
                // As in WAV, 8-bit PCM is unsigned and wider PCM is signed.
                var coding = tag switch { 1 => bits == 8 ? Coding.Unsigned : Coding.Signed, 3 => Coding.Float, 6 => Coding.ALaw, 7 => Coding.MuLaw, _ => (Coding)(-1) };
                if ((int)coding < 0) return $"it is Wave64 in a format ({tag}) this player does not decode";
                SetPcm(channels, rate, bits, coding, false);
                haveFormat = true;
            }
            else if (chunk.AsSpan(0, 16).SequenceEqual(W64Data) && haveFormat)
            {
                long bytes = Math.Min(size - 24, s.Length - at - 24);
                _runs.Add((at + 24, bytes / (_bytes * Channels)));
                break;
            }
            // Chunks are aligned to 8 bytes, so a size of 30 moves the walk 32 bytes on.
            at += (size + 7) & ~7L;
        }
        return haveFormat ? null : "it has no fmt chunk";
    }

    public int Read(float[] destination, int frames)
    {
        lock (_gate)
        {
            var s = _source;
            if (s is null) return 0;
            int written = 0, frameBytes = _bytes * Channels;
            // Each pass reads at most 8192 frames and stays inside one run, so a request spanning
            // two runs takes at least two passes.
            while (written < frames && _frame < _totalFrames)
            {
                // The run the frame is in, and where in it.
                long skipped = 0;
                int run = 0;
                while (run < _runs.Count && skipped + _runs[run].Frames <= _frame) skipped += _runs[run++].Frames;
                if (run >= _runs.Count) break;
                long within = _frame - skipped;
                int take = (int)Math.Min(Math.Min(frames - written, _runs[run].Frames - within), 8192);
                if (_raw.Length < take * frameBytes) _raw = new byte[take * frameBytes];
                s.Position = _runs[run].Offset + within * frameBytes;
                // Bytes of a trailing partial frame are dropped by the integer division.
                int got = ReadFully(s, _raw, take * frameBytes) / frameBytes;
                // A short or empty read means the file ends before its header said it would. The
                // total is cut to here so Duration and later reads agree.
                if (got <= 0) { _totalFrames = _frame; break; }
                // The destination is indexed in samples, frames × Channels, so it must hold frames
                // * Channels floats.
                Convert(_raw, destination, written * Channels, got * Channels);
                written += got;
                _frame += got;
                if (got < take) { _totalFrames = _frame; break; }
            }
            return written;
        }
    }

    private void Convert(byte[] raw, float[] into, int at, int samples)
    {
        int b = _bytes;
        for (int i = 0; i < samples; i++)
        {
            // Every sample is _bytes wide. Companded and unsigned codings read only its first
            // byte.
            var one = raw.AsSpan(i * b, b);
            into[at + i] = _coding switch
            {
                Coding.MuLaw => MuLaw(one[0]),
                Coding.ALaw => ALaw(one[0]),
                Coding.Unsigned => (one[0] - 128) / 128f,
                Coding.Float when b == 4 => _bigEndian ? BinaryPrimitives.ReadSingleBigEndian(one) : BinaryPrimitives.ReadSingleLittleEndian(one),
                Coding.Float => (float)(_bigEndian ? BinaryPrimitives.ReadDoubleBigEndian(one) : BinaryPrimitives.ReadDoubleLittleEndian(one)),
                _ => Signed(one),
            };
        }
    }

    private float Signed(ReadOnlySpan<byte> one)
    {
        int value = 0, b = one.Length;
        // Builds the value most significant byte first, taking the bytes in reverse for
        // little-endian files.
        for (int k = 0; k < b; k++) value = (value << 8) | one[_bigEndian ? k : b - 1 - k];
        // Shifted up to the top of an int, so the sign comes with it, then scaled to -1..1.
        value <<= 32 - 8 * b;
        // For example, big-endian FF FE is 0xFFFE, which shifted by 16 is −131072, and divided by
        // 2^31 that is −2/32768.
        return value / 2147483648f;
    }

    private static float MuLaw(byte coded)
    {
        // The mu-law byte is stored inverted. Its low 4 bits are the mantissa, the next 3 the
        // exponent and the top bit the sign, and the bias 0x84 is removed at the end. 0xFF
        // therefore gives exactly 0.
        int u = ~coded & 0xFF;
        int magnitude = (((u & 0x0F) << 3) + 0x84) << ((u & 0x70) >> 4);
        return ((u & 0x80) != 0 ? 0x84 - magnitude : magnitude - 0x84) / 32768f;
    }

    private static float ALaw(byte coded)
    {
        // A-law toggles alternate bits, which the XOR with 0x55 undoes. Segments 0 and 1 are
        // linear and each higher segment doubles the step. 0xD5 gives +8/32768; a set top bit
        // means positive.
        int a = coded ^ 0x55;
        int t = (a & 0x0F) << 4;
        int segment = (a & 0x70) >> 4;
        t = segment == 0 ? t + 8 : segment == 1 ? t + 0x108 : (t + 0x108) << (segment - 1);
        return ((a & 0x80) != 0 ? t : -t) / 32768f;
    }

    public bool SeekTo(double seconds)
    {
        lock (_gate)
        {
            // Negative times go to 0 and times past the end go to the end. 2.5 s at 44100 Hz gives
            // frame 110250.
            _frame = Math.Clamp((long)Math.Round(Math.Max(0, seconds) * SampleRate), 0, _totalFrames);
            return true;
        }
    }

    /// <summary>
    /// Changes nothing: output keeps the file's own SampleRate and Channels.
    /// </summary>
    public bool Reopen(int sampleRate, int channels) => true; // fixed for the file

    /// <summary>
    /// Stream.Read may return fewer bytes than asked for, so this loops until the span is full or a
    /// read returns 0. The result falls short only at the end of the stream.
    /// </summary>
    private static int ReadFully(Stream s, Span<byte> into)
    {
        int total = 0;
        while (total < into.Length)
        {
            int n = s.Read(into[total..]);
            if (n <= 0) break;
            total += n;
        }
        return total;
    }

    private static int ReadFully(Stream s, byte[] into, int count) => ReadFully(s, into.AsSpan(0, count));

    public void Dispose()
    {
        // A Read already inside the lock finishes before the stream closes. Later reads find no
        // source and return 0.
        lock (_gate) { _source?.Dispose(); _source = null; }
    }
}
