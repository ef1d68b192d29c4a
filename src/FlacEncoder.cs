using System.Security.Cryptography;

namespace ExplorerNative;

/// Writes fixed blocks of FLAC at the source's own rate, depth, and
/// channel count, compressing each block as whichever is smallest of
/// constant, verbatim, or a fixed polynomial predictor.
internal sealed class FlacEncoder : IAudioEncoder
{
    private const int BlockSize = 4096;
    /// Deepest Rice partition level the cost search considers.
    private const int MaxPartitionOrder = 8;

    private readonly Stream _file;
    private readonly bool _owns;
    private readonly int _rate, _channels, _bits;
    private readonly int[][] _block;
    private int _filled;
    private long _totalSamples, _frameNumber;
    public bool TagsAfterwards => false;
    private int _minFrame = int.MaxValue, _maxFrame;
    private readonly IncrementalHash _md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
    private byte[] _md5Bytes = [];
    private readonly long _streamInfoAt;

    public FlacEncoder(string path, int rate, int channels, int bits, AudioTagSet? tags,
        Stream? output = null)
    {
        // A rate outside 1–655,350 hertz or a channel count outside 1–8
        // has no place in a FLAC STREAMINFO record.
        if (rate is <= 0 or > 655350)
            throw new AudioEncodeException(
                $"FLAC cannot hold audio at {rate} hertz", false);
        if (channels is < 1 or > 8)
            throw new AudioEncodeException(
                $"FLAC cannot hold {channels} channels", false);
        _rate = rate; _channels = channels; _bits = bits;
        _block = new int[channels][];
        for (int c = 0; c < channels; c++) _block[c] = new int[BlockSize];
        // The frames are streamed as they are produced; the MD5 in
        // STREAMINFO can only be written after them, so the record is
        // reserved as a gap and patched on Finish.
        _file = output ?? new FileStream(NameRules.ExactPath(path), FileMode.CreateNew,
            FileAccess.ReadWrite, FileShare.Read, 65536);
        _owns = output is null;
        _file.Write("fLaC"u8);
        _file.WriteByte(0);                // STREAMINFO record
        _file.Write([0, 0, 34]);
        // Remembered so Finish can seek back and overwrite STREAMINFO in place; the record's
        // length never changes, so later bytes do not move.
        _streamInfoAt = _file.Position;
        _file.Write(StreamInfo());
        byte[] comment = VorbisComment(tags);
        _file.WriteByte(4 | 0x80);         // VORBIS_COMMENT, last record
        // Block lengths are 24-bit big-endian, while the comment's own length fields are
        // little-endian per the Vorbis layout.
        _file.Write([(byte)(comment.Length >> 16), (byte)(comment.Length >> 8), (byte)comment.Length]);
        _file.Write(comment);
    }

    /// The STREAMINFO record from what has been encoded so far: block
    /// sizes, frame length range, rate, channels, depth, total samples,
    /// and the MD5 once Finish has computed it.
    private byte[] StreamInfo()
    {
        var b = new BitWriter();
        b.Write(BlockSize, 16);            // minimum block size, in samples
        b.Write(BlockSize, 16);            // maximum block size, in samples
        // Until a frame has been written _minFrame still holds int.MaxValue, which does not fit 24
        // bits, so 0 is written in its place.
        b.Write(_maxFrame is 0 ? 0 : _minFrame, 24);
        b.Write(_maxFrame, 24);
        b.Write(_rate, 20); b.Write(_channels - 1, 3); b.Write(_bits - 1, 5);
        // Total samples is a 36-bit field, written as its top 4 bits and then its low 32.
        b.Write((uint)(_totalSamples >> 32) & 0xF, 4); b.Write((uint)_totalSamples, 32);
        byte[] record = b.ToArray();
        byte[] info = new byte[34];
        // The packed fields come to 144 bits, exactly 18 bytes; the 16-byte MD5 fills the rest of
        // the 34-byte record and stays zero until Finish.
        Array.Copy(record, info, Math.Min(record.Length, 18));
        if (_md5Bytes.Length == 16) Array.Copy(_md5Bytes, 0, info, 18, 16);
        return info;
    }

    /// One Vorbis-comment record: the vendor string identifies this
    /// encoder; the fields are the tag set's, in Vorbis's single-value form.
    private static byte[] VorbisComment(AudioTagSet? tags)
    {
        using MemoryStream cs = new();
        byte[] vendor = System.Text.Encoding.UTF8.GetBytes("Explorer Native");
        cs.Write(BitConverter.GetBytes(vendor.Length));
        cs.Write(vendor);
        List<byte[]> fields = tags?.VorbisFields()
            .Select(f => System.Text.Encoding.UTF8.GetBytes(f.Item1 + "=" + f.Item2)).ToList() ?? [];
        cs.Write(BitConverter.GetBytes(fields.Count));
        foreach (byte[] f in fields) { cs.Write(BitConverter.GetBytes(f.Length)); cs.Write(f); }
        return cs.ToArray();
    }

    public void Write(float[] interleaved, int frames)
    {
        int i = 0;
        while (i < frames)
        {
            int n = Math.Min(frames - i, BlockSize - _filled);
            for (int k = 0; k < n; k++)
                for (int c = 0; c < _channels; c++)
                    _block[c][_filled + k] = AudioEncoders.ToInt(interleaved[(i + k) * _channels + c], _bits);
            _filled += n; i += n;
            if (_filled == BlockSize) EncodeFrame();
        }
    }

    public void Finish()
    {
        // A partial final block becomes a shorter last frame; its length goes into that frame's
        // header.
        if (_filled > 0) EncodeFrame();
        // The hash covers only blocks already encoded, so it is taken after the final frame.
        _md5Bytes = _md5.GetHashAndReset();
        _file.Position = _streamInfoAt;
        _file.Write(StreamInfo());
        AudioEncoders.FlushToDisk(_file);
    }

    public void Dispose()
    {
        if (_owns)
            try { _file.Dispose(); } catch { }
        _md5.Dispose();
    }

    /// Feeds the block being encoded into the whole-stream MD5, as
    /// little-endian bytes of the signal's own depth, interleaved by
    /// frame — the layout the format's checksum is defined over.
    private void HashBlock(int n)
    {
        int width = _bits / 8;
        var bytes = new byte[n * _channels * width];
        int at = 0;
        for (int i = 0; i < n; i++)
            for (int c = 0; c < _channels; c++)
            {
                int v = _block[c][i];
                for (int b = 0; b < width; b++) bytes[at++] = (byte)(v >> b * 8);
            }
        _md5.AppendData(bytes);
    }

    private void EncodeFrame()
    {
        int n = _filled;
        HashBlock(n);
        BitWriter f = _out;
        f.Reset();
        f.Write(0xFFF8, 16);                         // sync + reserved + fixed strategy
        // Code 7 puts the block size in a 16-bit field after the frame number, as n - 1, so a
        // short final block can be written.
        f.Write(7, 4);                               // block length follows in the header
        // Rate code 0 leaves the decoder to take the rate from STREAMINFO.
        f.Write(RateCode(_rate), 4);
        f.Write(_channels - 1, 4);
        // Sample-size code 6 means 24 bits and 4 means 16 bits in the frame header.
        f.Write(_bits == 24 ? 6 : 4, 3);
        f.Write(0, 1);
        foreach (uint b in Utf8Number(_frameNumber)) f.Write((int)b, 8);
        f.Write(n - 1, 16);
        // The CRC-8 covers the header bytes so far; the header ends on a byte boundary here, so
        // every bit is counted.
        byte crc8 = Crc8(f.Bytes, f.ByteCount);
        f.Write(crc8, 8);
        for (int c = 0; c < _channels; c++) Subframe(f, _block[c], n);
        f.AlignToByte();
        // The CRC-16 covers the whole frame after byte alignment, header and header CRC included.
        ushort crc16 = Crc16(f.Bytes, f.ByteCount);
        f.Write(crc16, 16);
        _file.Write(f.Bytes, 0, f.ByteCount);
        int frameBytes = f.ByteCount;
        _minFrame = Math.Min(_minFrame, frameBytes);
        _maxFrame = Math.Max(_maxFrame, frameBytes);
        _totalSamples += n; _frameNumber++; _filled = 0;
    }

    private static uint RateCode(int rate) => rate switch
    {
        88200 => 1, 176400 => 2, 192000 => 3, 8000 => 4, 16000 => 5, 22050 => 6,
        24000 => 7, 32000 => 8, 44100 => 9, 48000 => 10, 96000 => 11,
        _ => 0,   // 0: the rate is taken from STREAMINFO
    };

    /// UTF-8 coding of the frame number, as the format writes it.
    private static IEnumerable<uint> Utf8Number(long v)
    {
        if (v < 0x80) { yield return (uint)v; yield break; }
        // Each continuation byte carries 6 bits; the lead byte carries what remains. Example: 200
        // takes two bytes, 0xC3 0x88.
        int extra = v < 0x800 ? 1 : v < 0x10000 ? 2 : v < 0x200000 ? 3 : v < 0x4000000 ? 4 : 5;
        uint lead = extra switch { 1 => 0xC0u, 2 => 0xE0u, 3 => 0xF0u, 4 => 0xF8u, _ => 0xFCu };
        yield return lead | (uint)(v >> (6 * extra));
        for (int i = extra - 1; i >= 0; i--)
            yield return 0x80 | (uint)(v >> (6 * i) & 0x3F);
    }

    /// Reused across every candidate encoding of a subframe and across
    /// every frame in the stream: buffers sized once at construction and
    /// reverted with Reset() rather than reallocated per candidate and
    /// per frame.
    private readonly BitWriter _out = new();
    private int[] _residual = new int[BlockSize], _bestResidual = new int[BlockSize];

    private void Subframe(BitWriter w, int[] x, int n)
    {
        bool constant = true;
        // A block of a single sample counts as constant.
        for (int i = 1; i < n && constant; i++) constant = x[i] == x[0];
        if (constant)
        {
            w.Write(0, 8);                            // constant subframe
            w.WriteSigned(x[0], _bits);
            return;
        }

        // Verbatim is the baseline, so a predictor is chosen only when it is strictly cheaper; on
        // a tie the raw samples are kept.
        long best = (long)n * _bits;                 // verbatim cost
        int bestKind = -1, bestPartition = 0;

        // Fixed predictors 0–4.
        for (int order = 0; order <= 4 && order < n; order++)
        {
            Residual(x, n, order, _residual);
            long cost = RiceCost(_residual, n, order, out int p) + order * _bits;
            // The two residual buffers are swapped rather than copied, so _bestResidual keeps the
            // winning order's residual while the next order writes over the other array.
            if (cost < best) { best = cost; bestKind = order; bestPartition = p; (_residual, _bestResidual) = (_bestResidual, _residual); }
        }

        // No predictor beat the verbatim cost, so the samples are written raw.
        if (bestKind < 0) { w.Write(2, 8); for (int i = 0; i < n; i++) w.WriteSigned(x[i], _bits); return; }
        // A fixed-predictor subframe type is 0b001xxx with the order in the low three bits,
        // shifted past the wasted-bits flag. Example: order 2 gives 0x14.
        w.Write((uint)(16 | bestKind << 1), 8);
        // The first 'order' samples are warm-up values stored raw, since there are too few earlier
        // samples to predict them from.
        for (int i = 0; i < bestKind; i++) w.WriteSigned(x[i], _bits);
        WriteResidual(w, _bestResidual, n, bestKind, bestPartition);
    }

    private static void Residual(int[] x, int n, int order, int[] r)
    {
        for (int i = order; i < n; i++)
        {
            long e = order switch
            {
                0 => x[i],
                1 => x[i] - (long)x[i - 1],
                2 => x[i] - 2L * x[i - 1] + x[i - 2],
                3 => x[i] - 3L * x[i - 1] + 3L * x[i - 2] - x[i - 3],
                _ => x[i] - 4L * x[i - 1] + 6L * x[i - 2] - 4L * x[i - 3] + x[i - 4],
            };
            // The residual is computed in long and then truncated to int.
            r[i - order] = (int)e;
        }
    }

    /// <summary>
    /// Maps signed residuals to unsigned so small magnitudes stay small: 0, -1, 1, -2 become 0, 1,
    /// 2, 3.
    /// </summary>
    private static uint ZigZag(int r) => (uint)(r << 1 ^ r >> 31);

    private static int Parameter(long sum, int count)
    {
        if (count <= 0) return 0;
        long mean = sum / count;
        int k = 0;
        while (k < 30 && mean >> k + 1 > 0) k++;
        return k;
    }

    /// <summary>
    /// Unary stop bit plus k low bits per value, plus the sum of the quotients, estimated as sum
    /// &gt;&gt; k.
    /// </summary>
    private static long PartitionCost(long sum, int count, int k) => count * (k + 1L) + (sum >> k);

    /// Deepest partition level whose blocks all have at least one
    /// residual sample: n >> level > order and 2^level divides n.
    private static int MaxPartition(int n, int order)
    {
        int max = 0;
        while (max < MaxPartitionOrder && n % (1 << max + 1) == 0 && n >> max + 1 > order) max++;
        return max;
    }

    private static long RiceCost(int[] r, int n, int order, out int bestPartition)
    {
        int maxLevel = MaxPartition(n, order);
        int deepest = 1 << maxLevel;
        var sums = new long[deepest];
        int block = n >> maxLevel;
        for (int p = 0; p < deepest; p++)
        {
            // Residuals start at sample 'order', so the first partition holds 'order' fewer values
            // and every later boundary is shifted back by 'order'. Example: n = 4096, level 8,
            // order 2 gives a first partition of 0–14 and a second of 14–30.
            int from = p == 0 ? 0 : p * block - order;
            int to = (p + 1) * block - order;
            long sum = 0;
            for (int i = from; i < to; i++) sum += ZigZag(r[i]);
            sums[p] = sum;
        }
        long best = long.MaxValue; bestPartition = 0;
        // Every level up to the deepest is evaluable from the same
        // partition sums, with nothing recoded: each shallower level's
        // sums are the pairwise totals of the level below.
        for (int level = maxLevel; ; level--)
        {
            int partitions = 1 << level;
            int blockSize = n >> level;
            long cost = 0; bool escape = false;
            for (int p = 0; p < partitions; p++)
            {
                int count = p == 0 ? blockSize - order : blockSize;
                int k = Parameter(sums[p], count);
                // Parameters above 14 do not fit the 4-bit field, so one such partition forces
                // 5-bit parameters for every partition at this level; the cost below charges them
                // all at 5 bits.
                if (k > 14) escape = true;
                cost += PartitionCost(sums[p], count, k);
            }
            // The 6 bits are the 2-bit method and 4-bit partition order; each partition adds its
            // own parameter field.
            cost += 6 + partitions * (escape ? 5 : 4);
            if (cost < best) { best = cost; bestPartition = level; }
            if (level == 0) break;
            // The pairwise totals are folded into the front half of the same array, so this must
            // run after the level's cost is taken and before the next, shallower level reads it.
            for (int p = 0; p < partitions / 2; p++) sums[p] = sums[2 * p] + sums[2 * p + 1];
        }
        return best;
    }

    /// Emits a block's residual in the method the cost search chose: one
    /// for 5-bit Rice parameters, zero for 4-bit ones.
    private static void WriteResidual(BitWriter w, int[] r, int n, int order, int partition)
    {
        int partitions = 1 << partition;
        int blockSize = n >> partition;
        var parameters = new int[partitions];
        bool five = false;
        int at = 0;
        for (int p = 0; p < partitions; p++)
        {
            int count = p == 0 ? blockSize - order : blockSize;
            long sum = 0;
            for (int i = 0; i < count; i++) sum += ZigZag(r[at + i]);
            parameters[p] = Parameter(sum, count);
            if (parameters[p] > 14) five = true;
            at += count;
        }
        w.Write(five ? 1 : 0, 2); w.Write(partition, 4);
        at = 0;
        for (int p = 0; p < partitions; p++)
        {
            int count = p == 0 ? blockSize - order : blockSize;
            int k = parameters[p];
            w.Write((uint)k, five ? 5 : 4);
            for (int i = 0; i < count; i++) w.WriteRice(ZigZag(r[at + i]), k);
            at += count;
        }
    }

    private static byte Crc8(byte[] d, int n)
    {
        int c = 0;
        for (int i = 0; i < n; i++) { c ^= d[i]; for (int b = 0; b < 8; b++) c = (c & 0x80) != 0 ? (c << 1 ^ 0x07) & 0xFF : c << 1 & 0xFF; }
        return (byte)c;
    }

    private static ushort[] MakeCrc16Table()
    {
        var table = new ushort[256];
        for (int i = 0; i < 256; i++)
        {
            int c = i << 8;
            for (int b = 0; b < 8; b++) c = (c & 0x8000) != 0 ? c << 1 ^ 0x8005 : c << 1;
            table[i] = (ushort)c;
        }
        return table;
    }

    private static readonly ushort[] Crc16Table = MakeCrc16Table();

    private static ushort Crc16(byte[] d, int n)
    {
        int c = 0;
        for (int i = 0; i < n; i++) c = (c << 8 ^ Crc16Table[(c >> 8 ^ d[i]) & 0xFF]) & 0xFFFF;
        return (ushort)c;
    }

    /// Most-significant-bit-first packer into a growable byte buffer.
    private sealed class BitWriter
    {
        private byte[] _bytes = new byte[65536];
        private int _count;
        private ulong _acc;
        private int _bits;

        public byte[] Bytes => _bytes;
        public int ByteCount => _count;

        public void Reset() { _count = 0; _acc = 0; _bits = 0; }

        public void Write(uint value, int bits)
        {
            if (bits == 0) return;
            ulong mask = bits == 32 ? 0xFFFFFFFFUL : (1UL << bits) - 1;
            _acc = _acc << bits | value & mask;
            _bits += bits;
            while (_bits >= 8) { _bits -= 8; Put((byte)(_acc >> _bits)); }
            // Only the bits not yet flushed are kept, so the 64-bit accumulator never overflows
            // across writes of up to 32 bits.
            _acc &= (1UL << _bits) - 1;
        }

        public void Write(int value, int bits) => Write((uint)value, bits);

        public void WriteSigned(int value, int bits) => Write((uint)value, bits);

        /// Unary quotient (zeros closed by a one) followed by k low bits.
        public void WriteRice(uint u, int k)
        {
            uint q = u >> k;
            // The unary run is written in chunks of up to 31 zeros; the final Write adds the
            // closing one after the remaining zeros.
            for (; q >= 31; q -= 31) Write(0u, 31);
            Write(1u, (int)q + 1);
            if (k > 0) Write(u & (1u << k) - 1, k);
        }

        public void AlignToByte()
        {
            if (_bits > 0) Write(0u, 8 - _bits);
        }

        private void Put(byte b)
        {
            // Doubling keeps appends amortized constant time for frames larger than the starting
            // 64 KiB.
            if (_count == _bytes.Length) Array.Resize(ref _bytes, _bytes.Length * 2);
            _bytes[_count++] = b;
        }

        public byte[] ToArray()
        {
            AlignToByte();
            byte[] result = new byte[_count];
            Array.Copy(_bytes, result, _count);
            return result;
        }
    }
}
