using System.Buffers.Binary;
using System.Runtime.InteropServices.ComTypes;
using Concentus;
using NVorbis;

namespace ExplorerNative;

/// <summary>
/// Vorbis and Opus in Ogg, decoded here rather than by Windows. Vorbis goes through NVorbis; Opus
/// is walked page by page here and its packets decoded by Concentus, at 48 kHz, with the stream's
/// pre-skip and the last page's granule position honoured so the length is exact.
/// </summary>
internal sealed class OggDecoder : ITrackDecoder
{
    /// <summary>Whether an extension is one this decoder opens.</summary>
    public static bool Handles(string extension) =>
        string.Equals(extension, ".ogg", StringComparison.OrdinalIgnoreCase)
        || string.Equals(extension, ".oga", StringComparison.OrdinalIgnoreCase)
        || string.Equals(extension, ".opus", StringComparison.OrdinalIgnoreCase);

    private const int OpusRate = 48000, MostPerPacket = 5760, Preroll = 3840;

    private readonly object _gate = new();
    private Stream? _source;
    private VorbisReader? _vorbis;
    private int _vorbisShift;       // how early NVorbis's seeks land, in frames
    private long _vorbisBias;       // how far the position it reports is ahead of the frame it gives

    // Opus: the pages of the first stream, the decoder, and where reading is.
    private readonly List<Page> _pages = [];
    private long _scanAt;           // where the next page not yet listed starts
    private int _serial;
    private bool _live;             // a station: no end, no length, no seeking
    private IOpusDecoder? _opus;
    private IOpusMultiStreamDecoder? _multi;
    private int _preSkip;
    private float _outputGain = 1;
    private long _total;            // frames after the pre-skip
    private long _frame;            // the next frame Read hands out
    private long _decodedAt;        // frames (counting the pre-skip) decoded so far
    private int _page;              // the next page to take packets from
    private readonly Queue<byte[]> _packets = new();
    private readonly MemoryStream _partial = new();
    private bool _skipContinued;    // a seek landed mid-packet: the piece carried over is dropped
    private float[] _pcm = [];
    private int _pcmFrames, _pcmTaken;

    private readonly record struct Page(long Offset, int HeaderLength, byte[] Lacing, long Granule, bool Continued);

    public string Diagnostic { get; private set; } = "not opened";
    public int SampleRate { get; private set; }
    public int Channels { get; private set; }
    /// <summary>Whether the first stream is FLAC rather than Vorbis or Opus (Rewrap reads it).</summary>
    public bool IsFlac { get; private set; }
    public double Duration => _live ? 0 : _vorbis is { } v ? v.TotalTime.TotalSeconds : SampleRate > 0 ? (double)_total / SampleRate : 0;
    public double Position
    {
        get
        {
            lock (_gate)
                return _vorbis is { } v ? (double)(v.SamplePosition - _vorbisBias) / Math.Max(1, SampleRate) : (double)_frame / Math.Max(1, SampleRate);
        }
    }

    public bool Open(string path, IStream? stream)
    {
        try
        {
            _source = stream is null
                ? new FileStream(NameRules.ExactPath(path), FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, 1 << 16)
                : new ComStream(stream);
            return Open(_source);
        }
        catch (Exception e)
        {
            Diagnostic = e.Message;
            return false;
        }
    }

    private bool Open(Stream source)
    {
        ReadPages(source);
        if (_pages.Count == 0) { Diagnostic = "it is not an Ogg file"; return false; }
        var first = FirstPacket(source);
        if (first.Length >= 7 && first[0] == 1 && first.AsSpan(1, 6).SequenceEqual("vorbis"u8))
        {
            source.Position = 0;
            _vorbis = new VorbisReader(source, false);
            // The identification header's short block size: NVorbis's seeks land half of one early.
            if (first.Length > 28) _vorbisShift = (1 << (first[28] & 0x0F)) / 2;
            SampleRate = _vorbis.SampleRate;
            Channels = _vorbis.Channels;
            Diagnostic = "ready";
            return true;
        }
        if (first.Length >= 19 && first.AsSpan(0, 8).SequenceEqual("OpusHead"u8))
            return OpenOpus(first);
        if (first.Length >= 5 && first[0] == 0x7F && first.AsSpan(1, 4).SequenceEqual("FLAC"u8))
        {
            IsFlac = true;
            Diagnostic = "it is FLAC in Ogg";
            return false;
        }
        Diagnostic = "it holds a kind of sound this player does not decode";
        return false;
    }

    private bool OpenOpus(byte[] head)
    {
        Channels = head[9];
        _preSkip = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(10));
        _outputGain = (float)Math.Pow(10, BinaryPrimitives.ReadInt16LittleEndian(head.AsSpan(16)) / 256.0 / 20);
        int family = head[18];
        SampleRate = OpusRate;
        if (family == 0)
        {
            if (Channels is < 1 or > 2) { Diagnostic = "its channel layout makes no sense"; return false; }
            _opus = OpusCodecFactory.CreateDecoder(OpusRate, Channels);
        }
        else
        {
            if (head.Length < 21 + Channels) { Diagnostic = "its channel layout makes no sense"; return false; }
            _multi = OpusCodecFactory.CreateMultiStreamDecoder(OpusRate, Channels, head[19], head[20], head.AsSpan(21, Channels).ToArray());
        }
        long last = _pages.LastOrDefault(p => p.Granule >= 0).Granule;
        _total = _live ? long.MaxValue : Math.Max(0, last - _preSkip);
        _pcm = new float[MostPerPacket * Channels];
        Seek(0);
        Diagnostic = "ready";
        return true;
    }

    // Every page of the first stream: where it is and what it says, without its body. A live
    // stream has no end to read to, so its pages are found as reading reaches them.
    private void ReadPages(Stream s)
    {
        _live = s.Length >= RadioStream.FakeLength;
        if (_live) { ScanOne(s); return; }
        while (ScanOne(s)) { }
    }

    private bool ScanOne(Stream s)
    {
        var header = new byte[27];
        while (true)
        {
            s.Position = _scanAt;
            if (ReadFully(s, header, 27) < 27) return false;
            if (!header.AsSpan(0, 4).SequenceEqual("OggS"u8))
            {
                if (_pages.Count == 0) return false;
                _scanAt++;   // damage: look for the next page
                continue;
            }
            int count = header[26];
            var lacing = new byte[count];
            if (ReadFully(s, lacing, count) < count) return false;
            int pageSerial = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(14));
            if (_pages.Count == 0) _serial = pageSerial;
            long at = _scanAt;
            _scanAt += 27 + count + lacing.Sum(l => l);
            if (pageSerial != _serial) continue;
            _pages.Add(new Page(at, 27 + count, lacing, BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(6)), (header[5] & 1) != 0));
            return true;
        }
    }

    private byte[] FirstPacket(Stream s)
    {
        _page = 0;
        _packets.Clear();
        _partial.SetLength(0);
        _skipContinued = false;
        while (_packets.Count == 0 && TakePage(s)) { }
        return _packets.Count > 0 ? _packets.Dequeue() : [];
    }

    // The packets that end on the next page go onto the queue; a packet's start carries over.
    private bool TakePage(Stream s)
    {
        if (_page >= _pages.Count && !(_live && ScanOne(s))) return false;
        var page = _pages[_page++];
        var body = new byte[page.Lacing.Sum(l => l)];
        s.Position = page.Offset + page.HeaderLength;
        ReadFully(s, body, body.Length);
        int at = 0;
        bool first = true;
        foreach (var length in page.Lacing)
        {
            bool drop = first && page.Continued && _skipContinued;
            if (!drop) _partial.Write(body, at, length);
            at += length;
            if (length < 255)
            {
                if (!drop) _packets.Enqueue(_partial.ToArray());
                _partial.SetLength(0);
                first = false;
            }
        }
        _skipContinued = false;
        return true;
    }

    public int Read(float[] destination, int frames)
    {
        lock (_gate)
        {
            if (_vorbis is { } v)
            {
                int got = v.ReadSamples(destination, 0, frames * Channels);
                return got / Math.Max(1, Channels);
            }
            if (_source is null) return 0;
            int written = 0;
            while (written < frames && _frame < _total)
            {
                if (_pcmTaken >= _pcmFrames && !DecodePacket()) break;
                int take = (int)Math.Min(Math.Min(frames - written, _pcmFrames - _pcmTaken), _total - _frame);
                Array.Copy(_pcm, _pcmTaken * Channels, destination, written * Channels, take * Channels);
                _pcmTaken += take;
                written += take;
                _frame += take;
            }
            return written;
        }
    }

    // The next packet decoded into _pcm, with what comes before the frame wanted left out.
    private bool DecodePacket()
    {
        while (true)
        {
            while (_packets.Count == 0)
                if (!TakePage(_source!)) return false;
            var packet = _packets.Dequeue();
            // The header packets are not sound.
            if (packet.Length >= 8 && (packet.AsSpan(0, 8).SequenceEqual("OpusHead"u8) || packet.AsSpan(0, 8).SequenceEqual("OpusTags"u8)))
                continue;
            int got;
            try
            {
                got = _multi is not null
                    ? _multi.DecodeMultistream(packet, _pcm, MostPerPacket, false)
                    : _opus!.Decode(packet, _pcm, MostPerPacket, false);
            }
            catch (Exception e)
            {
                Diagnostic = "a packet could not be decoded: " + e.Message;
                continue;
            }
            if (got <= 0) continue;
            if (_outputGain != 1)
                for (int i = 0; i < got * Channels; i++) _pcm[i] *= _outputGain;
            long start = _decodedAt - _preSkip;     // the frame the packet's first sample is
            _decodedAt += got;
            long skip = Math.Clamp(_frame - start, 0, got);
            if (skip >= got) continue;
            _pcmFrames = got;
            _pcmTaken = (int)skip;
            return true;
        }
    }

    public bool SeekTo(double seconds)
    {
        lock (_gate)
        {
            if (_live) return false;
            if (_vorbis is { } v)
            {
                try
                {
                    long frame = (long)Math.Round(Math.Max(0, seconds) * SampleRate);
                    long ask = Math.Min(frame + _vorbisShift, v.TotalSamples);
                    v.SeekTo(ask, SeekOrigin.Begin);
                    _vorbisBias = ask - frame;
                    return true;
                }
                catch { return false; }
            }
            if (_source is null) return false;
            Seek(Math.Clamp((long)Math.Round(Math.Max(0, seconds) * SampleRate), 0, _total));
            return true;
        }
    }

    private void Seek(long frame)
    {
        // Decoding starts far enough before the frame for the decoder to have settled: the last
        // page whose granule lies before that point ends where the packets of the next one begin.
        long granule = frame + _preSkip - Preroll;
        int from = 0;
        long startsAt = 0;
        for (int i = 0; i < _pages.Count; i++)
        {
            if (_pages[i].Granule < 0 || _pages[i].Granule > granule || _pages[i].Granule == 0) continue;
            from = i + 1;
            startsAt = _pages[i].Granule;
        }
        _page = from;
        _packets.Clear();
        _partial.SetLength(0);
        _skipContinued = from > 0;
        _decodedAt = startsAt;
        _frame = frame;
        _pcmFrames = _pcmTaken = 0;
        _opus?.ResetState();
        _multi?.ResetState();
    }

    public bool Reopen(int sampleRate, int channels) => true; // the player converts

    private static int ReadFully(Stream s, byte[] into, int count)
    {
        int total = 0;
        while (total < count)
        {
            int n = s.Read(into, total, count - total);
            if (n <= 0) break;
            total += n;
        }
        return total;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _vorbis?.Dispose();
            _vorbis = null;
            _source?.Dispose();
            _source = null;
        }
    }
}
