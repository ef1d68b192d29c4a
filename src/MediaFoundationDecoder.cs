using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ExplorerNative;

/// <summary>
/// What Windows' own decoders read (MP3, AAC and M4A, FLAC, WMA, WAV and the rest), through Media
/// Foundation's source reader, as float samples at the file's own rate and channel count. Seeks
/// land on the exact frame: the reader seeks near it and the samples before it, by their time
/// stamps, are dropped.
/// </summary>
internal sealed class MediaFoundationDecoder : ITrackDecoder
{
    private const int MF_VERSION = 0x20070;
    private const int FirstAudioStream = unchecked((int)0xFFFFFFFD);
    private const int AllStreams = unchecked((int)0xFFFFFFFE);
    private const int MediaSource = unchecked((int)0xFFFFFFFF);
    private const int EndOfStream = 0x2;

    private static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid Audio = new("73647561-0000-0010-8000-00AA00389B71");
    private static readonly Guid Float = new("00000003-0000-0010-8000-00AA00389B71");
    private static readonly Guid SamplesPerSecond = new("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
    private static readonly Guid ChannelCount = new("37e48bf5-645e-4c5b-89de-ada9e29b696a");
    private static readonly Guid BitsPerSample = new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
    private static readonly Guid Duration_ = new("6c990d33-bb8e-477a-8598-0d5d96fcd88a"); // MF_PD_DURATION
    private static readonly Guid ContentType = new("fc358289-3cb6-460c-a424-b6681260375a"); // MF_BYTESTREAM_CONTENT_TYPE

    [DllImport("mfplat.dll")] private static extern int MFStartup(int version, int flags);
    [DllImport("mfplat.dll")] private static extern int MFCreateMediaType(out IMFMediaType type);
    [DllImport("mfplat.dll")]
    private static extern int MFCreateMFByteStreamOnStream([MarshalAs(UnmanagedType.Interface)] IStream stream, out nint byteStream);
    [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode)]
    private static extern int MFCreateSourceReaderFromURL(string url, nint attributes, out IMFSourceReader reader);
    [DllImport("mfreadwrite.dll")]
    private static extern int MFCreateSourceReaderFromByteStream(nint byteStream, nint attributes, out IMFSourceReader reader);

    private static readonly Lazy<bool> Started = new(() => MFStartup(MF_VERSION, 0) == 0);

    private readonly object _gate = new();
    private IMFSourceReader? _reader;
    private string _path = "";
    private IStream? _stream;
    private string? _contentType;
    private long _shift;             // frames a time stamp after a seek is behind the sound it comes with
    private float[] _held = [];      // decoded frames not yet handed out
    private int _heldFrames, _heldTaken;
    private long _frame;             // the next frame Read hands out
    private long _dropUntil = -1;    // after a seek: the frames before this one are thrown away
    private bool _ended;
    private long _frames;            // the length, in frames; exact once Settled

    public string Diagnostic { get; private set; } = "not opened";
    public int SampleRate { get; private set; }
    public int Channels { get; private set; }
    public double Duration => SampleRate > 0 ? (double)_frames / SampleRate : 0;
    public double Position { get { lock (_gate) return SampleRate > 0 ? (double)_frame / SampleRate : 0; } }

    /// <summary>How many bits a sample the file itself holds, where it says; 0 when it does not (a lossy codec).</summary>
    public int NativeBits { get; private set; }

    /// <summary>Whether the length was counted frame by frame rather than taken from the file's header.</summary>
    public bool Settled { get; private set; }

    /// <summary>
    /// Opens a file, or a stream when one is given (contentType, such as audio/mpeg, then tells
    /// Windows what it holds). False, with Diagnostic saying why, when Windows can't decode it.
    /// </summary>
    public bool Open(string path, IStream? stream, string? contentType = null)
    {
        try
        {
            // Started once for the whole run and never shut down: a shutdown while Windows' decoders
            // still wind down their own threads can stall for good.
            _ = Started.Value;
            _path = path;
            _stream = stream;
            _contentType = contentType;
            if (Connect() is not { } reader) return false;
            int hr;
            if (reader.GetNativeMediaType(FirstAudioStream, 0, out var native) == 0 && native is not null)
            {
                var bits = BitsPerSample;
                if (native.GetUINT32(ref bits, out uint b) == 0) NativeBits = (int)b;
                Marshal.ReleaseComObject(native);
            }
            hr = reader.GetCurrentMediaType(FirstAudioStream, out var type);
            if (hr != 0) { Diagnostic = $"Windows could not say how the sound is made (0x{hr:X8})"; return false; }
            try
            {
                var rate = SamplesPerSecond; var channels = ChannelCount;
                type.GetUINT32(ref rate, out uint r);
                type.GetUINT32(ref channels, out uint c);
                SampleRate = (int)r;
                Channels = (int)c;
            }
            finally { Marshal.ReleaseComObject(type); }
            if (SampleRate <= 0 || Channels <= 0) { Diagnostic = "its sound has no rate or no channels"; return false; }

            // The length, from the file's header: 100-nanosecond units in a PROPVARIANT's value.
            var variant = Marshal.AllocCoTaskMem(24);
            try
            {
                for (int i = 0; i < 24; i++) Marshal.WriteByte(variant, i, 0);
                var key = Duration_;
                if (reader.GetPresentationAttribute(MediaSource, ref key, variant) == 0)
                    _frames = (long)Math.Round(Marshal.ReadInt64(variant, 8) / 1e7 * SampleRate);
                PropVariantClear(variant);
            }
            finally { Marshal.FreeCoTaskMem(variant); }
            Diagnostic = "ready";
            return true;
        }
        catch (Exception e)
        {
            Diagnostic = e.Message;
            return false;
        }
    }

    // One reader is made or read at a time: two at once can stall each other for good (as they
    // do under Wine's Media Foundation). Each call is short, so readers in turn lose little.
    private static readonly object Making = new();

    // A source reader on the file or the stream, giving floats from its first sound stream.
    private IMFSourceReader? Connect()
    {
        lock (Making) return ConnectOne();
    }

    private IMFSourceReader? ConnectOne()
    {
        int hr;
        IMFSourceReader reader;
        if (_stream is null)
            hr = MFCreateSourceReaderFromURL(NameRules.ExactPath(_path), 0, out reader);
        else
        {
            hr = MFCreateMFByteStreamOnStream(_stream, out nint byteStream);
            if (hr != 0) { Diagnostic = $"Windows could not read the stream (0x{hr:X8})"; return null; }
            try
            {
                if (_contentType is not null)
                {
                    // Released here rather than by the finalizer, which may run after MFShutdown.
                    var wrapper = Marshal.GetObjectForIUnknown(byteStream);
                    try
                    {
                        if (wrapper is IMFAttributes attributes)
                        {
                            var key = ContentType;
                            attributes.SetString(ref key, _contentType);
                        }
                    }
                    finally { Marshal.ReleaseComObject(wrapper); }
                }
                hr = MFCreateSourceReaderFromByteStream(byteStream, 0, out reader);
            }
            finally { Marshal.Release(byteStream); }
        }
        if (hr != 0 || reader is null)
        {
            Diagnostic = $"Windows has no decoder for it that could open it (0x{hr:X8})";
            return null;
        }
        _reader = reader;
        reader.SetStreamSelection(AllStreams, 0);
        hr = reader.SetStreamSelection(FirstAudioStream, 1);
        if (hr != 0) { Diagnostic = "it has no sound in it"; return null; }

        if (MFCreateMediaType(out var wanted) != 0) { Diagnostic = "Windows could not describe the sound"; return null; }
        try
        {
            var major = MajorType; var audio = Audio; var sub = Subtype; var pcm = Float;
            wanted.SetGUID(ref major, ref audio);
            wanted.SetGUID(ref sub, ref pcm);
            hr = reader.SetCurrentMediaType(FirstAudioStream, 0, wanted);
            if (hr != 0) { Diagnostic = $"Windows could not decode its sound (0x{hr:X8})"; return null; }
        }
        finally { Marshal.ReleaseComObject(wanted); }
        return reader;
    }

    [DllImport("ole32.dll")] private static extern int PropVariantClear(nint variant);

    public int Read(float[] destination, int frames)
    {
        lock (_gate)
        {
            int written = 0;
            while (written < frames)
            {
                if (_heldTaken >= _heldFrames && !Decode()) break;
                int take = Math.Min(frames - written, _heldFrames - _heldTaken);
                Array.Copy(_held, _heldTaken * Channels, destination, written * Channels, take * Channels);
                _heldTaken += take;
                written += take;
                _frame += take;
            }
            // A length the header understated grows to what was really there.
            if (_frame > _frames) _frames = _frame;
            return written;
        }
    }

    /// <summary>Reads the next sample into _held, dropping what lies before a seek's target.</summary>
    private bool Decode()
    {
        var reader = _reader;
        if (reader is null || _ended) return false;
        while (true)
        {
            int hr, flags;
            long time;
            nint samplePointer;
            lock (Making) hr = reader.ReadSample(FirstAudioStream, 0, out _, out flags, out time, out samplePointer);
            if (hr != 0) { Diagnostic = $"Windows stopped decoding (0x{hr:X8})"; _ended = true; return false; }
            if (samplePointer == 0)
            {
                if ((flags & EndOfStream) != 0) { _ended = true; return false; }
                continue;
            }
            var sample = (IMFSample)Marshal.GetObjectForIUnknown(samplePointer);
            Marshal.Release(samplePointer);
            try
            {
                if (sample.ConvertToContiguousBuffer(out var buffer) != 0 || buffer is null) { _heldFrames = 0; continue; }
                try
                {
                    buffer.Lock(out nint data, out _, out uint length);
                    try
                    {
                        int count = (int)(length / 4 / Channels);
                        if (_held.Length < count * Channels) _held = new float[count * Channels];
                        Marshal.Copy(data, _held, 0, count * Channels);
                        _heldFrames = count;
                        _heldTaken = 0;
                    }
                    finally { buffer.Unlock(); }
                }
                finally { Marshal.ReleaseComObject(buffer); }
            }
            finally { Marshal.ReleaseComObject(sample); }
            long start = (long)Math.Round(time / 1e7 * SampleRate) + _shift;
            if (_dropUntil >= 0)
            {
                // The first sample after a seek says where the reader really landed.
                if (start + _heldFrames <= _dropUntil) continue;
                int skip = (int)Math.Clamp(_dropUntil - start, 0, _heldFrames);
                _heldTaken = skip;
                _frame = start + skip;
                _dropUntil = -1;
            }
            if ((flags & EndOfStream) != 0 && _heldFrames == 0) { _ended = true; return false; }
            if (_heldFrames > 0) return true;
        }
    }

    public bool SeekTo(double seconds)
    {
        lock (_gate)
        {
            var reader = _reader;
            if (reader is null) return false;
            long target = (long)Math.Round(Math.Max(0, seconds) * SampleRate);
            if (_frames > 0) target = Math.Min(target, _frames);
            if (target == 0)
            {
                // The start, from a reader made afresh: a seek there can lose a decoder's first frame.
                Marshal.ReleaseComObject(reader);
                _reader = null;
                _heldFrames = _heldTaken = 0;
                _ended = false;
                _dropUntil = -1;
                _frame = 0;
                return Connect() is not null;
            }
            // A little before the target, so a reader that lands after where it was asked still
            // starts before the frame wanted.
            long ask = Math.Max(0, target - SampleRate / 2);
            var variant = Marshal.AllocCoTaskMem(24);
            try
            {
                for (int i = 0; i < 24; i++) Marshal.WriteByte(variant, i, 0);
                Marshal.WriteInt16(variant, 0, 20); // VT_I8
                Marshal.WriteInt64(variant, 8, (long)(ask * 1e7 / SampleRate));
                var format = Guid.Empty;
                lock (Making)
                    if (reader.SetCurrentPosition(ref format, variant) != 0) return false;
            }
            finally { Marshal.FreeCoTaskMem(variant); }
            _heldFrames = _heldTaken = 0;
            _ended = false;
            _dropUntil = target;
            _frame = target;
            return true;
        }
    }

    /// <summary>
    /// Counts the frames by decoding to the end, up to the given time, so the length is exact
    /// rather than the header's estimate; then goes back to the start.
    /// </summary>
    public void Settle(TimeSpan wait)
    {
        if (Settled || _reader is null) return;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var scratch = new float[16384 * Channels];
        const int Span = 4096, Probe = 256;
        lock (_gate)
        {
            if (_frame != 0 || _heldTaken != 0) SeekTo(0);
            // A stretch from the middle, as the file read from its start gives it, for the seek to be checked against.
            long middle = Math.Max(Span, _frames / 2);
            var reference = new float[(2 * Span + Probe) * Channels];
            long counted = 0;
            int got;
            while ((got = Read(scratch, 16384)) > 0)
            {
                long from = Math.Max(counted, middle - Span), to = Math.Min(counted + got, middle + Span + Probe);
                if (to > from)
                    Array.Copy(scratch, (from - counted) * Channels, reference, (from - middle + Span) * Channels, (to - from) * Channels);
                counted += got;
                if (clock.Elapsed > wait) { SeekTo(0); return; }
            }
            _frames = counted;
            Settled = true;
            if (counted >= middle + Span + Probe) Calibrate(middle, reference, Span, Probe);
            SeekTo(0);
        }
    }

    // Seeks to the middle and finds where the sound that came really was: a decoder whose time
    // stamps run behind its sound (as AAC's can, by its priming) has every later seek put right.
    private void Calibrate(long middle, float[] reference, int span, int probe)
    {
        SeekTo((double)middle / SampleRate);
        var landed = new float[probe * Channels];
        if (Read(landed, probe) < probe) return;
        var errors = new double[2 * span + 1];
        long best = 0;
        double least = double.MaxValue;
        for (int shift = -span; shift <= span; shift++)
        {
            double worst = 0;
            int at = (span + shift) * Channels;
            for (int i = 0; i < landed.Length; i++) worst = Math.Max(worst, Math.Abs(landed[i] - reference[at + i]));
            errors[shift + span] = worst;
            if (worst < least) { least = worst; best = shift; }
        }
        // Only a clear match is taken: silence, or a sound that repeats (a steady tone matches
        // itself a period away), proves nothing.
        float loudest = 0;
        foreach (var v in landed) loudest = Math.Max(loudest, Math.Abs(v));
        if (loudest <= 1e-3 || least >= loudest / 100) return;
        for (int shift = -span; shift <= span; shift++)
            if (Math.Abs(shift - best) > 8 && errors[shift + span] < least * 4 + loudest / 200) return;
        _shift += best;
    }

    public bool Reopen(int sampleRate, int channels) => true; // the player converts

    public void Dispose()
    {
        lock (_gate)
        {
            if (_reader is not null) { try { Marshal.ReleaseComObject(_reader); } catch { } _reader = null; }
        }
    }

    // Every slot is declared up to the last one used, so the ones after it are not shifted.

    [ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFAttributes
    {
        void A00(); void A01(); void A02(); void A03(); void A04(); void A05(); void A06(); void A07();
        void A08(); void A09(); void A10(); void A11(); void A12(); void A13(); void A14(); void A15();
        void A16(); void A17(); void A18(); void A19(); void A20(); void A21();
        [PreserveSig] int SetString(ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
    }

    [ComImport, Guid("44AE0FA8-EA31-4109-8D2E-4CAE4997C555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFMediaType
    {
        void R00(); void R01(); void R02(); void R03();
        [PreserveSig] int GetUINT32(ref Guid key, out uint value);
        void R05(); void R06(); void R07(); void R08(); void R09(); void R10(); void R11();
        void R12(); void R13(); void R14(); void R15(); void R16(); void R17();
        [PreserveSig] int SetUINT32(ref Guid key, uint value);
        void R19(); void R20();
        [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
    }

    [ComImport, Guid("C40A00F2-B93A-4D80-AE8C-5A1C634F58E4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFSample
    {
        void A00(); void A01(); void A02(); void A03(); void A04(); void A05(); void A06(); void A07();
        void A08(); void A09(); void A10(); void A11(); void A12(); void A13(); void A14(); void A15();
        void A16(); void A17(); void A18(); void A19(); void A20(); void A21(); void A22(); void A23();
        void A24(); void A25(); void A26(); void A27(); void A28(); void A29();
        void S30(); void S31(); void S32(); void S33(); void S34(); void S35(); void S36(); void S37();
        [PreserveSig] int ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
    }

    [ComImport, Guid("045FA593-8799-42B8-BC8D-8968C6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFMediaBuffer
    {
        [PreserveSig] int Lock(out nint buffer, out uint maxLength, out uint currentLength);
        [PreserveSig] int Unlock();
    }

    [ComImport, Guid("70ae66f2-c809-4e4f-8915-bdcb406b7993"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFSourceReader
    {
        [PreserveSig] int GetStreamSelection(int stream, out int selected);
        [PreserveSig] int SetStreamSelection(int stream, int selected);
        [PreserveSig] int GetNativeMediaType(int stream, int index, out IMFMediaType type);
        [PreserveSig] int GetCurrentMediaType(int stream, out IMFMediaType type);
        [PreserveSig] int SetCurrentMediaType(int stream, nint reserved, IMFMediaType type);
        [PreserveSig] int SetCurrentPosition(ref Guid format, nint position);
        [PreserveSig] int ReadSample(int stream, int flags, out int actualStream, out int streamFlags, out long timestamp, out nint sample);
        [PreserveSig] int Flush(int stream);
        [PreserveSig] int GetServiceForStream(int stream, ref Guid service, ref Guid riid, out nint result);
        [PreserveSig] int GetPresentationAttribute(int stream, ref Guid key, nint value);
    }
}
