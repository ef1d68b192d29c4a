/*
 * Decodes Apple Lossless (ALAC) packets into interleaved integer or float samples. FromCookie
 * finds the 24-byte codec configuration in a setup blob and builds a decoder whose buffers are
 * sized from its frame length and channel count. For each packet, DecodePacket walks the element
 * tags, DecodeElement reads each element's header, Rice decodes the adaptive Golomb residuals, and
 * Predict rebuilds samples with an adaptive linear predictor; stereo unmixing and low-bit restore
 * come last. All reads share one bit cursor over the current packet, and one set of scratch
 * buffers, so calls on one instance must not overlap.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;

namespace ExplorerNative;

internal sealed class AlacDecoder
{
    /// <summary>
    /// Values of the 3-bit id that starts each element. Ids 2 and 5 have no constant here, so they
    /// reach the default case, which rejects the packet.
    /// </summary>
    private const int Sce = 0;
    private const int Cpe = 1;
    private const int Lfe = 3;
    private const int Dse = 4;
    private const int Fil = 6;
    private const int End = 7;

    /// <summary>
    /// Taken from cookie bytes 6, 7 and 8; they tune the Rice history adaptation and cap its
    /// parameter k.
    /// </summary>
    private readonly int _historyMult;
    private readonly int _initialHistory;
    private readonly int _riceLimit;
    /// <summary>
    /// One buffer per output channel, each FrameLength long. Placement decides which buffer an
    /// element writes to.
    /// </summary>
    private readonly int[][] _planar;
    private int _bytes;
    /// <summary>
    /// Bit cursor counted from the start of the current packet. It is a long so that byte counts
    /// times eight cannot overflow.
    /// </summary>
    private long _at;

    public int Channels { get; }
    public int SampleRate { get; }
    public int BitDepth { get; }
    public int FrameLength { get; }

    /// <summary>
    /// Scratch space for one element of at most two channels (a pair). _residual holds Rice output,
    /// _shifted holds the low bits stripped by the shift field, and _coefs holds up to 31 predictor
    /// coefficients per channel, since order is a 5-bit field.
    /// </summary>
    private readonly int[][] _residual = new int[2][];
    private readonly int[][] _shifted = new int[2][];
    private readonly short[][] _coefs = { new short[32], new short[32] };
    private int[] _ints = Array.Empty<int>();
    private byte[] _data = Array.Empty<byte>();

    private AlacDecoder(int frameLength, int bitDepth, int pb, int mb, int kb, int channels, int sampleRate)
    {
        FrameLength = frameLength;
        BitDepth = bitDepth;
        _historyMult = pb;
        _initialHistory = mb;
        _riceLimit = kb;
        Channels = channels;
        SampleRate = sampleRate;
        _planar = new int[channels][];
        for (int channel = 0; channel < channels; channel++)
            _planar[channel] = new int[frameLength];
        for (int slot = 0; slot < 2; slot++)
        {
            _residual[slot] = new int[frameLength];
            _shifted[slot] = new int[frameLength];
        }
    }

    /// <summary>
    /// Returns null and sets why when no usable configuration is found. The 24-byte minimum matches
    /// the size of the configuration record.
    /// </summary>
    public static AlacDecoder? FromCookie(byte[]? cookie, out string why)
    {
        if (cookie == null || cookie.Length < 24)
        {
            why = "the Apple Lossless setup (magic cookie) is missing or too short";
            return null;
        }

        int config = FindConfig(cookie);
        if (config < 0)
        {
            why = "the Apple Lossless setup (magic cookie) does not describe a stream this player decodes";
            return null;
        }

        // Big-endian record layout: frame length at offset 0, version at 4 (checked by Plausible),
        // bit depth at 5, pb/mb/kb at 6–8, channels at 9 and sample rate at 20. Plausible caps the
        // frame length at 1048576, so the int cast cannot go negative.
        uint frameLength = BinaryPrimitives.ReadUInt32BigEndian(cookie.AsSpan(config));
        int bitDepth = cookie[config + 5];
        int pb = cookie[config + 6];
        int mb = cookie[config + 7];
        int kb = cookie[config + 8];
        int channels = cookie[config + 9];
        int sampleRate = (int)BinaryPrimitives.ReadUInt32BigEndian(cookie.AsSpan(config + 20));
        why = "";
        return new AlacDecoder((int)frameLength, bitDepth, pb, mb, kb, channels, sampleRate);
    }

    /// <summary>
    /// Tries three ways in turn. First it walks a chain of leading atoms: a "frma" atom is skipped
    /// by its own size, and an "alac" header is skipped as 12 bytes (size, tag and 4 more bytes).
    /// For example, a 12-byte frma followed by an alac header ends at offset 24. Next it looks for
    /// any "alac" tag with a config 8 bytes after it, and finally for any offset that passes
    /// Plausible.
    /// </summary>
    private static int FindConfig(byte[] cookie)
    {
        int at = 0;
        while (at + 12 <= cookie.Length)
        {
            if (Tag(cookie, at + 4, "frma"))
            {
                int size = (int)BinaryPrimitives.ReadUInt32BigEndian(cookie.AsSpan(at));
                // A size below 8 would stop the cursor from advancing, so the walk ends instead.
                if (size < 8 || at + size > cookie.Length)
                    break;
                at += size;
            }
            else
            {
                if (!Tag(cookie, at + 4, "alac"))
                    break;
                at += 12;
            }
        }

        if (Plausible(cookie, at))
            return at;

        for (int i = 0; i + 4 <= cookie.Length; i++)
        {
            if (Tag(cookie, i, "alac") && Plausible(cookie, i + 8))
                return i + 8;
        }

        for (int i = 0; i + 24 <= cookie.Length; i++)
        {
            if (Plausible(cookie, i))
                return i;
        }

        return -1;
    }

    private static bool Tag(byte[] b, int at, string tag)
    {
        return at >= 0 && at + 4 <= b.Length &&
            b[at] == tag[0] && b[at + 1] == tag[1] && b[at + 2] == tag[2] && b[at + 3] == tag[3];
    }

    /// <summary>
    /// Checks that the 24 bytes at at look like a configuration: version 0, a supported bit depth,
    /// 1–8 channels, and frame length and sample rate within bounds.
    /// </summary>
    private static bool Plausible(byte[] b, int at)
    {
        if (at < 0 || at + 24 > b.Length)
            return false;

        uint frameLength = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at));
        int version = b[at + 4];
        int bitDepth = b[at + 5];
        int channels = b[at + 9];
        uint sampleRate = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at + 20));

        bool ok = frameLength >= 1u && frameLength <= 1048576u && version == 0;
        if (ok)
            ok = bitDepth is 16 or 20 or 24 or 32;

        return ok && channels >= 1 && channels <= 8 && sampleRate >= 1u && sampleRate <= 1536000u;
    }

    public int Decode(byte[] packet, int length, float[] output)
    {
        // Grows the interleave buffer only when needed, so it is reused across packets.
        if (_ints.Length < FrameLength * Channels)
            _ints = new int[FrameLength * Channels];

        int frames = DecodeSamples(packet, length, _ints);
        // If output is too small, 0 is returned even though the packet was decoded.
        if (output == null || output.Length < frames * Channels)
            return 0;

        // Maps full scale to ±1; for 16-bit audio the scale is 1/32768. A long shift is used so
        // that BitDepth 32 does not overflow.
        float scale = 1f / (1L << (BitDepth - 1));
        int count = frames * Channels;
        for (int i = 0; i < count; i++)
            output[i] = _ints[i] * scale;
        return frames;
    }

    internal int DecodeSamples(byte[] packet, int length, int[] output)
    {
        // Any exception from malformed data, such as an out-of-range index, is reported as 0
        // frames.
        try
        {
            if (packet == null || output == null || length <= 0 || length > packet.Length)
                return 0;

            int frames = DecodePacket(packet, length);
            if (frames <= 0 || output.Length < frames * Channels)
                return 0;

            for (int channel = 0; channel < Channels; channel++)
            {
                int[] source = _planar[channel];
                // Interleaves frame by frame: sample (frame, channel) goes to index
                // frame*Channels+channel.
                for (int frame = 0, index = channel; frame < frames; frame++, index += Channels)
                    output[index] = source[frame];
            }
            return frames;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Returns the shared frame count, or 0 if an element fails, the bits run out, or not every
    /// channel was filled.
    /// </summary>
    private int DecodePacket(byte[] packet, int length)
    {
        _data = packet;
        _bytes = length;
        _at = 0L;
        long totalBits = length * 8L;
        int channelIndex = 0;
        int frames = 0;

        while (true)
        {
            if (_at + 3L > totalBits)
                return 0;

            int tag = (int)Read(3);
            if (tag == End)
                break;

            switch (tag)
            {
                case Sce:
                case Cpe:
                case Lfe:
                {
                    int count = tag == Cpe ? 2 : 1;
                    if (channelIndex + count > Channels)
                        return 0;
                    // Only the first channel of a pair is looked up; the pair fills place and
                    // place+1.
                    int place = Placement[Channels - 1][channelIndex];
                    if (place + count > Channels)
                        return 0;
                    int decoded = DecodeElement(count, place, frames);
                    if (decoded <= 0)
                        return 0;
                    frames = decoded;
                    channelIndex += count;
                    break;
                }
                case Dse:
                {
                    // The 4-bit instance tag is skipped, then a byte count is read; a count of 255
                    // is extended by a second byte. The optional alignment rounds the cursor up to
                    // the next byte boundary before the payload is skipped.
                    Skip(4);
                    bool aligned = Read(1) != 0u;
                    int size = (int)Read(8);
                    if (size == 255)
                        size += (int)Read(8);
                    if (aligned)
                        _at = (_at + 7L) & ~7L;
                    _at += size * 8L;
                    break;
                }
                case Fil:
                {
                    int size = (int)Read(4);
                    if (size == 15)
                        size += (int)Read(8) - 1;
                    _at += size * 8L;
                    break;
                }
                default:
                    return 0;
            }

            // Skips are not bounds-checked, so overruns are caught here.
            if (_at > totalBits)
                return 0;
        }

        return channelIndex == Channels ? frames : 0;
    }

    private int DecodeElement(int count, int place, int framesSoFar)
    {
        // Skips the 4-bit instance tag and 12 unused header bits.
        Skip(4);
        Skip(12);
        bool hasSize = Read(1) != 0u;
        // The 2-bit field counts bytes of low bits sent raw, so it is turned into a bit count. A
        // clear bit (not a set one) marks a compressed element.
        int shift = (int)Read(2) << 3;
        // A pair carries one extra bit for its difference channel. For example, 24-bit stereo with
        // shift 8 gives 24−8+1 = 17.
        int chanBits = BitDepth - shift + count - 1;
        bool compressed = Read(1) == 0u;
        if (compressed && (chanBits > 32 || chanBits < 1))
            return -1;

        uint frameCount = hasSize ? Read(32) : (uint)FrameLength;
        if (frameCount == 0u || frameCount > (uint)FrameLength)
            return -1;
        int frames = (int)frameCount;
        // Every element in a packet must have the same frame count as the first one.
        if (framesSoFar != 0 && frames != framesSoFar)
            return -1;

        long totalBits = _bytes * 8L;
        int mixBits = 0;
        int mixRes = 0;

        if (compressed)
        {
            if (_riceLimit == 0)
                return -1;

            mixBits = (int)Read(8);
            mixRes = (int)Read(8);
            // mixBits is used as a shift count during unmixing, so values above 31 are rejected.
            if (count == 2 && mixRes != 0 && mixBits > 31)
                return -1;

            Span<int> mode = stackalloc int[2];
            Span<int> quant = stackalloc int[2];
            Span<int> pbFactor = stackalloc int[2];
            Span<int> order = stackalloc int[2];
            for (int ch = 0; ch < count; ch++)
            {
                mode[ch] = (int)Read(4);
                quant[ch] = (int)Read(4);
                pbFactor[ch] = (int)Read(3);
                order[ch] = (int)Read(5);
                // quant 0 is rejected because the rounding term uses 1 << (quant−1).
                if (order[ch] >= FrameLength || quant[ch] == 0)
                    return -1;
                // Coefficients arrive last first, so coefs[order−1] weights the most recent
                // sample.
                for (int i = order[ch] - 1; i >= 0; i--)
                    _coefs[ch][i] = (short)Read(16);
            }

            if (shift != 0)
            {
                // The raw low bits are interleaved by frame and come before the residuals.
                if (totalBits - _at < (long)frames * count * shift)
                    return -1;
                for (int frame = 0; frame < frames; frame++)
                {
                    for (int ch = 0; ch < count; ch++)
                        _shifted[ch][frame] = (int)Read(shift);
                }
            }

            for (int ch = 0; ch < count; ch++)
            {
                // The effective multiplier is pbFactor*pb/4; for example, pbFactor 4 and pb 40
                // give 40.
                if (!Rice(_residual[ch], frames, chanBits, pbFactor[ch] * _historyMult / 4))
                    return -1;
                // Mode 15 first integrates the residuals once in place, then runs the normal
                // predictor on the result.
                if (mode[ch] == 15)
                    Predict(_residual[ch], _residual[ch], frames, chanBits, null, 31, 0);
                Predict(_residual[ch], _planar[place + ch], frames, chanBits, _coefs[ch], order[ch], quant[ch]);
            }
        }
        else
        {
            if (totalBits - _at < (long)frames * count * BitDepth)
                return -1;
            for (int frame = 0; frame < frames; frame++)
            {
                for (int ch = 0; ch < count; ch++)
                    _planar[place + ch][frame] = ReadSigned(BitDepth);
            }
            // Uncompressed samples are already full width, so no low bits are added back.
            shift = 0;
        }

        if (_at > totalBits)
            return -1;

        // Undoes the stereo mix. With first 10, second 4, mixRes 1 and mixBits 1: right = 10−2 = 8
        // and left = 4+8 = 12, so first becomes 12 and second becomes 8.
        if (count == 2 && mixRes != 0)
        {
            int[] first = _planar[place];
            int[] second = _planar[place + 1];
            for (int i = 0; i < frames; i++)
            {
                int right = first[i];
                int left = second[i];
                right -= (left * mixRes) >> mixBits;
                left += right;
                first[i] = left;
                second[i] = right;
            }
        }

        if (shift != 0)
        {
            for (int ch = 0; ch < count; ch++)
            {
                int[] samples = _planar[place + ch];
                int[] low = _shifted[ch];
                for (int i = 0; i < frames; i++)
                    samples[i] = (samples[i] << shift) | low[i];
            }
        }

        return frames;
    }

    /// <summary>
    /// Adaptive Golomb decoding. k grows with the running history, each value maps from an unsigned
    /// to a signed form, and a low history switches to a run of zeros. Returns false if the cursor
    /// runs past the packet.
    /// </summary>
    private bool Rice(int[] output, int frames, int bps, int historyMult)
    {
        long totalBits = _bytes * 8L;
        uint history = (uint)_initialHistory;
        uint multiplier = (uint)historyMult;
        uint signModifier = 0u;

        for (int i = 0; i < frames; i++)
        {
            if (_at >= totalBits)
                return false;

            int k = Math.Min(BitOperations.Log2((history >> 9) + 3u), _riceLimit);
            uint value = Scalar(k, bps) + signModifier;
            signModifier = 0u;
            // Maps even values to positive and odd values to negative: 4 gives 2 and 5 gives −3.
            output[i] = (int)(value >> 1) ^ -(int)(value & 1u);

            if (value > 65535u)
                history = 65535u;
            else
                history += value * multiplier - ((history * multiplier) >> 9);

            // A quiet stretch: a run length of zero samples is read next, capped so the run cannot
            // pass the last frame, and the history restarts from 0.
            if (history < 128u && i + 1 < frames)
            {
                k = Math.Min(7 - BitOperations.Log2(history) + (int)((history + 16u) >> 6), _riceLimit);
                int zeros = (int)Scalar(k, 16);
                if (zeros > 0)
                {
                    if (zeros >= frames - i)
                        zeros = frames - i - 1;
                    Array.Clear(output, i + 1, zeros);
                    i += zeros;
                }
                if (zeros <= 65535)
                    signModifier = 1u;
                history = 0u;
            }
        }

        return _at <= totalBits;
    }

    private uint Scalar(int k, int bps)
    {
        // Counts leading one bits, up to 9. The shift fills the low 23 bits with ones after the
        // inversion, so the count stops at 9.
        int prefix = BitOperations.LeadingZeroCount(~(Peek(9) << 23));
        // Nine ones form an escape, and the value follows raw in bps bits.
        if (prefix >= 9)
        {
            Skip(9);
            return Read(bps);
        }

        Skip(prefix + 1);
        uint value = (uint)prefix;
        // The value is prefix*(2^k−1) plus suffix−1 when the k-bit suffix is above 1; otherwise
        // only k−1 bits are used. For k=3, prefix 2 and suffix 5, the result is 14+4 = 18.
        if (k != 1)
        {
            uint extra = Peek(k);
            value = (value << k) - value;
            if (extra > 1u)
            {
                value += extra - 1u;
                Skip(k);
            }
            else
            {
                Skip(k - 1);
            }
        }
        return value;
    }

    /// <summary>
    /// Rebuilds samples from residuals. The first sample is copied as is, order 0 copies
    /// everything, and order 31 or null coefs is plain first-difference integration. This works in
    /// place when error and output are the same array.
    /// </summary>
    private static void Predict(int[] error, int[] output, int frames, int bps, short[]? coefs, int order, int quant)
    {
        output[0] = error[0];
        if (frames <= 1)
            return;

        if (order == 0)
        {
            if (error != output)
                Array.Copy(error, 1, output, 1, frames - 1);
            return;
        }

        if (order == 31 || coefs == null)
        {
            for (int i = 1; i < frames; i++)
                output[i] = SignExtend(output[i - 1] + error[i], bps);
            return;
        }

        // Samples 1 through order are integrated as differences, before enough history exists to
        // predict.
        int index = 1;
        for (; index <= order && index < frames; index++)
            output[index] = SignExtend(output[index - 1] + error[index], bps);

        long round = 1L << (quant - 1);
        for (; index < frames; index++)
        {
            // The prediction uses the order samples that follow a baseline sample, each measured
            // relative to that baseline and rounded by 2^(quant−1) before the shift by quant.
            int start = index - order - 1;
            int baseline = output[start];
            int sum = 0;
            for (int i = 0; i < order; i++)
                sum += (output[start + 1 + i] - baseline) * coefs[i];

            int predicted = (int)((sum + round) >> quant);
            int residual = error[index];
            predicted += baseline + residual;
            output[index] = SignExtend(predicted, bps);

            // Sign-sign adaptation: coefficients are nudged from oldest to newest while the
            // residual keeps its sign. This changes _coefs in place.
            int sign = Math.Sign(residual);
            if (sign != 0)
            {
                for (int j = 0; j < order && residual * sign > 0; j++)
                {
                    int diff = baseline - output[start + 1 + j];
                    int step = Math.Sign(diff) * sign;
                    coefs[j] = (short)(coefs[j] - step);
                    diff *= step;
                    residual -= (diff >> quant) * (j + 1);
                }
            }
        }
    }

    /// <summary>
    /// Wraps a value to bits bits as two's complement; with 16 bits, 32768 becomes −32768.
    /// </summary>
    private static int SignExtend(int value, int bits)
    {
        if (bits < 32)
            return (value << (32 - bits)) >> (32 - bits);
        return value;
    }

    /// <summary>
    /// Reads 8 bytes from the byte the cursor is in, drops the bits already consumed (up to 7), and
    /// keeps the top n. Bytes past _bytes read as zero. n ≤ 0 returns early because a 64-bit shift
    /// would wrap to a shift of zero.
    /// </summary>
    private uint Peek(int n)
    {
        if (n <= 0)
            return 0u;

        long byteIndex = _at >> 3;
        ulong window;
        if (byteIndex + 8L <= _bytes)
        {
            window = BinaryPrimitives.ReadUInt64BigEndian(_data.AsSpan((int)byteIndex, 8));
        }
        else
        {
            window = 0ul;
            for (int i = 0; i < 8; i++)
            {
                long position = byteIndex + i;
                int next = position >= _bytes ? 0 : _data[position];
                window = (window << 8) | (uint)next;
            }
        }

        return (uint)((window << (int)(_at & 7L)) >> (64 - n));
    }

    private uint Read(int n)
    {
        uint value = Peek(n);
        _at += n;
        return value;
    }

    private int ReadSigned(int n)
    {
        uint value = Read(n);
        if (n < 32)
            return ((int)value << (32 - n)) >> (32 - n);
        return (int)value;
    }

    /// <summary>
    /// Not bounds-checked; callers compare _at with the total bit count afterward.
    /// </summary>
    private void Skip(int n)
    {
        _at += n;
    }

    /// <summary>
    /// One row per channel count minus one. Each entry gives the output channel for the channel at
    /// that position in decode order. For 8 channels, the second element starts at index 1, so a
    /// pair there fills outputs 6 and 7.
    /// </summary>
    private static readonly byte[][] Placement =
    {
        new byte[] { 0 },
        new byte[] { 0, 1 },
        new byte[] { 2, 0, 1 },
        new byte[] { 2, 0, 1, 3 },
        new byte[] { 2, 0, 1, 3, 4 },
        new byte[] { 2, 0, 1, 4, 5, 3 },
        new byte[] { 2, 0, 1, 4, 5, 6, 3 },
        new byte[] { 2, 6, 7, 0, 1, 4, 5, 3 },
    };
}
