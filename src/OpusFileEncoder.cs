/*
 * Encodes interleaved 48 kHz float PCM into an Ogg Opus stream, cutting the audio into fixed-size
 * sections that separate encoder instances encode in parallel and that are written back in order.
 * Write fills the current section and hands each full one to Submit, which queues a background
 * task. WriteNext waits for the oldest task and packs its packets into Ogg pages, so output order
 * matches input order. Each section's encoder is first primed with the tail of the previous
 * section, and those priming packets are thrown away. Finish must run after the last Write to pad
 * the audio, drain the queue and end the stream.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text;
using Concentus;
using Concentus.Enums;

namespace ExplorerNative;

/// <summary>Sectioned parallel 48 kHz Ogg Opus archive writer.</summary>
internal sealed class OpusFileEncoder : IAudioEncoder
{
    /// <summary>
    /// Packets per section: 1500 × 960 frames is 1,440,000 frames, or 30 seconds at 48 kHz, per
    /// background task.
    /// </summary>
    internal static int SectionPackets = 1500;
    /// <summary>
    /// Static, so across all instances no more encoding tasks run at once than there are
    /// processors.
    /// </summary>
    private static readonly SemaphoreSlim Cores = new(Math.Max(1, Environment.ProcessorCount));
    private static readonly ArrayPool<float> Pool = ArrayPool<float>.Shared;
    /// <summary>
    /// Section tasks in submit order; only the head is ever awaited, which keeps packets in stream
    /// order.
    /// </summary>
    private readonly Queue<Task<List<byte[]>>> _pending = new();
    private readonly Stream _file;
    private readonly bool _owns;
    /// <summary>
    /// _ahead caps how many sections may be queued before Submit waits on the oldest; _capacity is
    /// the section size in frames.
    /// </summary>
    private readonly int _channels, _bitrate, _preSkip, _ahead, _capacity;
    private float[] _section;
    private int _filled;
    /// <summary>
    /// Copy of the previous section's last packets, used to warm up the next section's encoder;
    /// empty before the first Submit.
    /// </summary>
    private float[] _roll = [];
    private int _rollFrames;
    /// <summary>
    /// Frames received so far, not counting padding; Finish uses it to cut the final granule back
    /// to real audio.
    /// </summary>
    private long _totalFrames;
    private readonly uint _serial = (uint)Random.Shared.Next(1, int.MaxValue);
    private uint _pageNumber;
    /// <summary>
    /// Granule at the end of the last packet placed in _page, advanced by one Frame per packet.
    /// </summary>
    private long _granule;
    internal const int RollPackets = 25;
    /// <summary>
    /// 960 frames is one 20 ms packet at 48 kHz; a page is flushed after 50 packets, about one
    /// second.
    /// </summary>
    private const int Frame = 960, PagePackets = 50;
    private readonly List<byte[]> _page = [];
    /// <summary>
    /// Lacing values that _page will need, tracked so a page never exceeds its 255-entry segment
    /// table.
    /// </summary>
    private int _pageSegments;
    /// <summary>Testing switch for the bundled managed encoder.</summary>
    internal static bool ManagedOnly;

    /// <summary>
    /// For example, 128,000 bps gives complexity 10 and 256,000 gives 5; both encoder types use
    /// this.
    /// </summary>
    internal static int ComplexityFor(int bitrate) => bitrate < 192_000 ? 10 : 5;

    public OpusFileEncoder(string path, int channels, int kbps, AudioTagSet? tags, Stream? output = null)
    {
        _channels = channels;
        _bitrate = Math.Min(kbps, channels == 1 ? 300 : 510) * 1000;
        _capacity = SectionPackets * Frame;
        _section = Pool.Rent(_capacity * channels);
        _ahead = Math.Max(2, Environment.ProcessorCount + 1);
        // CreateNew makes construction fail rather than overwrite an existing file; a caller-given
        // stream is written to but not disposed here.
        _file = output ?? new FileStream(NameRules.ExactPath(path), FileMode.CreateNew, FileAccess.Write, FileShare.Read, 64 * 1024);
        _owns = output == null;
        try
        {
            // A throwaway encoder supplies the lookahead, written as pre-skip so decoders drop the
            // encoder's delay.
            using (var probe = NewEncoder()) _preSkip = probe.Lookahead;
            // OpusHead: version 1 at byte 8, channel count at 9, pre-skip at 10, input rate at 12;
            // output gain and mapping family stay zero from the new array.
            var head = new byte[19];
            "OpusHead"u8.CopyTo(head);
            head[8] = 1; head[9] = (byte)channels;
            BitConverter.TryWriteBytes(head.AsSpan(10), (ushort)_preSkip);
            BitConverter.TryWriteBytes(head.AsSpan(12), 48000u);
            // Flag 2 marks the first page of the stream.
            WriteWholePacket(head, 2);
            // OpusTags: vendor length and string, comment count, then each NAME=value comment
            // preceded by its byte length, every length a 4-byte integer.
            using var vc = new MemoryStream();
            vc.Write("OpusTags"u8);
            var vendorText = Encoding.UTF8.GetBytes("Explorer Native");
            vc.Write(BitConverter.GetBytes(vendorText.Length)); vc.Write(vendorText);
            var comments = new List<byte[]>();
            if (tags != null) foreach (var (name, value) in tags.VorbisFields()) comments.Add(Encoding.UTF8.GetBytes(name + "=" + value));
            vc.Write(BitConverter.GetBytes(comments.Count));
            foreach (var c in comments) { vc.Write(BitConverter.GetBytes(c.Length)); vc.Write(c); }
            WriteWholePacket(vc.ToArray(), 0);
        }
        catch { if (_owns) _file.Dispose(); throw; }
    }

    /// <summary>
    /// libopus is used when its self-test passed and ManagedOnly is off, otherwise Concentus; each
    /// section task calls this for its own instance.
    /// </summary>
    private IOpusSection NewEncoder() => NativeOpus.Available && !ManagedOnly
        ? new NativeOpus(_channels, _bitrate)
        : new ManagedOpus(_channels, _bitrate);

    public bool TagsAfterwards => false;

    public void Write(float[] interleaved, int frames)
    {
        int offset = 0;
        while (offset < frames)
        {
            // Each pass copies at most the room left in the section. A 2,000,000-frame call into
            // an empty section fills and submits 1,440,000 frames and leaves 560,000 buffered.
            int n = Math.Min(frames - offset, _capacity - _filled);
            Array.Copy(interleaved, offset * _channels, _section, _filled * _channels, n * _channels);
            _filled += n; offset += n; _totalFrames += n;
            if (_filled == _capacity) Submit(false);
        }
    }

    private void Submit(bool last)
    {
        int frames = _filled;
        if (last)
        {
            // Pads to whole packets covering the audio plus pre-skip. With 1,000 frames, all still
            // buffered, and a pre-skip of 312: end is 1,920 and start is 0, so 1,920 frames are
            // encoded, 920 of them zeros.
            long end = (_totalFrames + _preSkip + Frame - 1) / Frame * Frame;
            long start = _totalFrames - _filled;
            frames = (int)Math.Max(0, end - start);
            // Padding can outgrow the rented section, so a larger buffer takes over the data.
            if (frames * _channels > _section.Length)
            {
                var bigger = Pool.Rent(frames * _channels);
                Array.Copy(_section, bigger, _filled * _channels);
                Pool.Return(_section);
                _section = bigger;
            }
            // Zeroes the padding, since pooled arrays may hold old samples.
            Array.Clear(_section, _filled * _channels, (frames - _filled) * _channels);
        }
        // The fields are replaced below, so the task works on these locals and returns the
        // captured buffers to the pool itself.
        var section = _section; var roll = _roll; int rolls = _rollFrames / Frame; int ch = _channels;
        if (!last)
        {
            // Keeps up to the last 25 packets of this section to prime the next encoder, then
            // rents a fresh section so Write can go on filling.
            var n = Math.Min(RollPackets * Frame, frames);
            _roll = Pool.Rent(n * ch);
            _rollFrames = n;
            Array.Copy(section, (frames - n) * ch, _roll, 0, n * ch);
            _section = Pool.Rent(_capacity * ch);
        }
        _filled = 0;
        if (last) _section = [];
        if (frames == 0) { if (section.Length != 0) Pool.Return(section); return; }
        _pending.Enqueue(ArchiveWorkers.RunLong(() =>
        {
            Cores.Wait();
            try
            {
                using var enc = NewEncoder();
                var buffer = new byte[1500];
                // Priming: encodes the previous section's tail and discards the packets, so the
                // fresh encoder has seen the audio leading into this section.
                for (int r = 0; r < rolls; r++)
                {
                    enc.PredictionDisabled = r == rolls - 1;
                    enc.Encode(roll.AsSpan(r * Frame * ch, Frame * ch), Frame, buffer);
                }
                int packets = frames / Frame;
                var output = new List<byte[]>(packets);
                for (int p = 0; p < packets; p++)
                {
                    // Prediction is disabled on the first packet after priming and on the last
                    // packet of a non-final section, the two packets beside a seam between encoder
                    // instances.
                    enc.PredictionDisabled = p == 0 && rolls > 0 || p == packets - 1 && !last;
                    int size = enc.Encode(section.AsSpan(p * Frame * ch, Frame * ch), Frame, buffer);
                    // The buffer is reused, so each packet is copied out at its real size.
                    output.Add(buffer.AsSpan(0, size).ToArray());
                }
                return output;
            }
            finally { Cores.Release(); Pool.Return(section); if (roll.Length != 0) Pool.Return(roll); }
        }));
        while (_pending.Count > _ahead) WriteNext();
    }

    private void WriteNext()
    {
        List<byte[]> packets;
        // Blocks until the oldest section is done; any failure surfaces here as
        // AudioEncodeException.
        try { packets = _pending.Dequeue().GetAwaiter().GetResult(); }
        catch (Exception error) { throw new AudioEncodeException("the Opus encoder stopped: " + error.Message, false); }
        foreach (var packet in packets)
        {
            // Ogg lacing: a packet needs length/255 + 1 segments, so 300 bytes is 255+45 (2) and
            // 510 bytes is 255+255+0 (3).
            int segments = packet.Length / 255 + 1;
            // Flushing before adding the packet means the page's granule is the end of its last
            // packet.
            if (_page.Count >= PagePackets || _pageSegments + segments > 255)
                FlushPage(0, _granule);
            _page.Add(packet); _pageSegments += segments; _granule += Frame;
        }
    }

    public void Finish()
    {
        Submit(true);
        while (_pending.Count > 0) WriteNext();
        // 0x04 marks end of stream; the granule is trimmed to pre-skip plus real frames, so with
        // 1,000 frames and pre-skip 312 it becomes 1,312 instead of 1,920.
        if (_page.Count > 0) FlushPage(0x04, Math.Min(_granule, _preSkip + _totalFrames));
        AudioEncoders.FlushToDisk(_file);
    }

    /// <summary>
    /// Closes only a stream it opened, ignoring errors while closing.
    /// </summary>
    public void Dispose() { if (_owns) try { _file.Dispose(); } catch { } }

    /// <summary>
    /// Builds one page from all buffered packets: 27-byte header, a lacing value per full 255 bytes
    /// plus a remainder value, then the bodies in order.
    /// </summary>
    private void FlushPage(byte flags, long granule)
    {
        int bodyBytes = 0;
        foreach (var p in _page) bodyBytes += p.Length;
        var table = new List<byte>(_pageSegments);
        foreach (var p in _page)
        {
            int left = p.Length;
            while (left >= 255) { table.Add(255); left -= 255; }
            table.Add((byte)left);
        }
        var page = new byte[27 + table.Count + bodyBytes];
        int at = 27 + table.Count;
        table.CopyTo(page, 27);
        foreach (var p in _page) { p.CopyTo(page, at); at += p.Length; }
        WritePage(page, table.Count, flags, granule);
        _page.Clear(); _pageSegments = 0;
    }

    /// <summary>
    /// Writes a packet alone, spreading it over as many pages as needed at up to 255 lacing values
    /// each.
    /// </summary>
    private void WriteWholePacket(byte[] packet, byte firstFlags)
    {
        int offset = 0; bool first = true, done = false;
        while (!done)
        {
            var table = new List<byte>();
            int start = offset;
            // A 65,025-byte packet fills one page with 255 values of 255, then needs a second page
            // holding only a 0 terminator.
            while (table.Count < 255)
            {
                int left = packet.Length - offset;
                if (left >= 255) { table.Add(255); offset += 255; }
                else { table.Add((byte)left); offset += left; done = true; break; }
            }
            var page = new byte[27 + table.Count + (offset - start)];
            table.CopyTo(page, 27);
            Array.Copy(packet, start, page, 27 + table.Count, offset - start);
            // Continuation pages get flag 1; granule 0 goes on the page where the packet ends and
            // -1 on pages where no packet ends.
            WritePage(page, table.Count, first ? firstFlags : (byte)1, done ? 0 : -1);
            first = false;
        }
    }

    /// <summary>
    /// page[4] (version) and the CRC field are still zero from the new array, which the checksum
    /// needs, so the CRC is computed after every other field is set.
    /// </summary>
    private void WritePage(byte[] page, int segments, byte flags, long granule)
    {
        "OggS"u8.CopyTo(page);
        page[5] = flags;
        BitConverter.TryWriteBytes(page.AsSpan(6), granule);
        BitConverter.TryWriteBytes(page.AsSpan(14), _serial);
        BitConverter.TryWriteBytes(page.AsSpan(18), _pageNumber++);
        page[26] = (byte)segments;
        BitConverter.TryWriteBytes(page.AsSpan(22), OggCrc(page));
        _file.Write(page, 0, page.Length);
    }

    private static readonly uint[] CrcTable = MakeCrcTable();
    /// <summary>
    /// Table for the Ogg CRC-32: polynomial 0x04C11DB7, most significant bit first.
    /// </summary>
    private static uint[] MakeCrcTable()
    {
        var t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint r = i << 24;
            for (int j = 0; j < 8; j++) r = (r & 0x80000000) != 0 ? (r << 1) ^ 0x04C11DB7 : r << 1;
            t[i] = r;
        }
        return t;
    }
    /// <summary>
    /// Starts at zero with no final inversion, over the whole page including its zeroed CRC field.
    /// </summary>
    private static uint OggCrc(byte[] page)
    {
        uint sum = 0;
        foreach (var b in page) sum = (sum << 8) ^ CrcTable[((sum >> 24) ^ b) & 0xFF];
        return sum;
    }
}

/// <summary>The bundled Concentus encoder, used where the native library cannot load.</summary>
internal sealed class ManagedOpus : IOpusSection
{
    private readonly IOpusEncoder _encoder;
    public ManagedOpus(int channels, int bitrate)
    {
        // 48 kHz, general audio mode, with the same bitrate and complexity rule as the native
        // path.
        _encoder = OpusCodecFactory.CreateEncoder(48000, channels, OpusApplication.OPUS_APPLICATION_AUDIO);
        _encoder.Bitrate = bitrate;
        _encoder.Complexity = OpusFileEncoder.ComplexityFor(bitrate);
    }
    public int Lookahead => _encoder.Lookahead;
    public bool PredictionDisabled { set => _encoder.PredictionDisabled = value; }
    public int Encode(ReadOnlySpan<float> interleaved, int frames, byte[] packet) =>
        _encoder.Encode(interleaved, frames, packet, packet.Length);
    public void Dispose() { }
}

/// <summary>The native libopus, loaded from opus.dll.</summary>
internal sealed class NativeOpus : IOpusSection
{
    /// <summary>
    /// Function pointers into libopus, set once by the static constructor; if the library cannot
    /// load they are never set and Available stays false.
    /// </summary>
    private static readonly unsafe delegate* unmanaged[Cdecl]<int, int, int, int*, nint> _create;
    private static readonly unsafe delegate* unmanaged[Cdecl]<nint, float*, int, byte*, int, int> _encode;
    private static readonly unsafe delegate* unmanaged[Cdecl]<nint, int, int, int> _set;
    /// <summary>
    /// opus_encoder_ctl is variadic, so the same export is cast as a setter taking an int and a
    /// getter taking an int pointer.
    /// </summary>
    private static readonly unsafe delegate* unmanaged[Cdecl]<nint, int, int*, int> _get;
    private static readonly unsafe delegate* unmanaged[Cdecl]<nint, void> _destroy;
    private nint _encoder;
    public static bool Available { get; }
    /// <summary>
    /// Count of packets encoded natively, shared by all instances.
    /// </summary>
    internal static long Packets;

    /// <summary>
    /// libopus codes for the audio application type and the ctl requests used here.
    /// </summary>
    private const int Audio = 2049, SetBitrate = 4002, SetComplexity = 4010, GetLookahead = 4027, SetPredictionDisabled = 4042;

    static unsafe NativeOpus()
    {
        try
        {
            // Tries the default search relative to the assembly first, then a file next to the
            // application.
            if (!NativeLibrary.TryLoad("opus.dll", typeof(NativeOpus).Assembly, null, out var lib))
            {
                var besideApp = Path.Combine(AppContext.BaseDirectory, "opus.dll");
                if (!NativeLibrary.TryLoad(besideApp, out lib)) return;
            }
            _create = (delegate* unmanaged[Cdecl]<int, int, int, int*, nint>)NativeLibrary.GetExport(lib, "opus_encoder_create");
            _encode = (delegate* unmanaged[Cdecl]<nint, float*, int, byte*, int, int>)NativeLibrary.GetExport(lib, "opus_encode_float");
            _set = (delegate* unmanaged[Cdecl]<nint, int, int, int>)NativeLibrary.GetExport(lib, "opus_encoder_ctl");
            _get = (delegate* unmanaged[Cdecl]<nint, int, int*, int>)NativeLibrary.GetExport(lib, "opus_encoder_ctl");
            _destroy = (delegate* unmanaged[Cdecl]<nint, void>)NativeLibrary.GetExport(lib, "opus_encoder_destroy");
            // Prove it actually works before anything depends on it.
            using var test = new NativeOpus(2, 96000);
            var silence = new float[1920];
            Available = test.Lookahead > 0 && test.Encode(silence, 960, new byte[1500]) > 0;
        }
        catch { Available = false; }
    }

    public NativeOpus(int channels, int bitrate)
    {
        unsafe
        {
            int error;
            // Throws if libopus reports an error or returns no encoder.
            _encoder = _create(48000, channels, Audio, &error);
            if (_encoder == 0 || error != 0) throw new AudioEncodeException("Opus error " + error, false);
            _set(_encoder, SetBitrate, bitrate);
            _set(_encoder, SetComplexity, OpusFileEncoder.ComplexityFor(bitrate));
        }
    }
    public int Lookahead { get { unsafe { int v; _get(_encoder, GetLookahead, &v); return v; } } }
    public bool PredictionDisabled { set { unsafe { _set(_encoder, SetPredictionDisabled, value ? 1 : 0); } } }
    public int Encode(ReadOnlySpan<float> interleaved, int frames, byte[] packet)
    {
        unsafe
        {
            // Pins the samples and output buffer for the call; a negative return is a libopus
            // error code.
            fixed (float* pcm = interleaved) fixed (byte* data = packet)
            {
                int bytes = _encode(_encoder, pcm, frames, data, packet.Length);
                if (bytes < 0) throw new AudioEncodeException("Opus error " + bytes, false);
                Packets++;
                return bytes;
            }
        }
    }
    /// <summary>
    /// Zeroes the handle so a second Dispose does nothing.
    /// </summary>
    public void Dispose() { if (_encoder != 0) { unsafe { _destroy(_encoder); } _encoder = 0; } }
}
