/*
 * Encodes interleaved float audio into a compressed file through the Windows Media Foundation sink
 * writer, using hand-declared COM interfaces and P/Invoke into mfplat and mfreadwrite. The static
 * HasEncoder lists the registered encoders for a kind and caches the answer. The constructor
 * starts Media Foundation, describes the compressed output and the integer PCM input, creates a
 * sink writer on a path or on a wrapped .NET stream, and begins writing. Write converts each block
 * to PCM, wraps it in a buffer and a timestamped sample, and hands it to the writer. Finish
 * finalizes the file, and Dispose releases the writer and shuts Media Foundation down.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ExplorerNative;

internal sealed class MediaFoundationEncoder : IAudioEncoder, IDisposable
{
    /// <summary>
    /// Set only when the constructor is given a stream. Its Failure is checked after every
    /// WriteSample and DoFinalize, so an error raised inside the wrapped stream surfaces as an
    /// IOException rather than as a bare HRESULT.
    /// </summary>
    private WritableIStream _through;

    private const int MF_VERSION = 0x20070;
    private const uint MFT_ENUM_FLAG_ALL = 0x3F;
    private const int MF_E_TOPO_CODEC_NOT_FOUND = -1072868846; // 0xC00D5212
    private const int MF_E_INVALIDMEDIATYPE = -1072875852;     // 0xC00D36B4
    private const int MF_E_UNSUPPORTED_D3D_TYPE = -1072861834; // 0xC00D6D76

    [DllImport("mfplat.dll")] static extern int MFStartup(int version, int flags);
    [DllImport("mfplat.dll")] static extern int MFShutdown();
    [DllImport("mfplat.dll")] static extern int MFCreateMediaType(out IMFMediaType type);
    [DllImport("mfplat.dll")] static extern int MFCreateSample(out IMFSample sample);
    [DllImport("mfplat.dll")] static extern int MFCreateMemoryBuffer(uint maxLength, out IMFMediaBuffer buffer);
    [DllImport("mfplat.dll")]
    static extern int MFTEnumEx(Guid category, uint flags,
                                nint inputType, ref RegisterTypeInfo outputType,
                                out nint activates, out uint count);
    [DllImport("mfplat.dll")]
    static extern int MFCreateMFByteStreamOnStream(
        [MarshalAs(UnmanagedType.Interface)] IStream stream, out nint byteStream);
    [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode)]
    static extern int MFCreateSinkWriterFromURL(string url, nint byteStream, nint attributes,
                                                out IMFSinkWriter writer);

    /// <summary>
    /// Maps each supported kind to the subtype GUID used both to find encoders and to describe the
    /// output. Any other kind gives Guid.Empty, which HasEncoder reports as having no encoder.
    /// </summary>
    static Guid SubtypeFor(AudioFormatKind kind) => kind switch
    {
        AudioFormatKind.Mp3 => new Guid("00000055-0000-0010-8000-00AA00389B71"),
        AudioFormatKind.M4a => new Guid("00001610-0000-0010-8000-00AA00389B71"),
        AudioFormatKind.Flac => new Guid("0000F1AC-0000-0010-8000-00AA00389B71"),
        _ => Guid.Empty,
    };

    private static readonly Guid AudioEncoderCategory = new("91c64bd0-f91e-4d8c-9276-db248279d975");
    private static Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static Guid Audio = new("73647561-0000-0010-8000-00AA00389B71");
    private static Guid Pcm = new("00000001-0000-0010-8000-00AA00389B71");
    private static Guid SamplesPerSecond = new("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
    private static Guid ChannelCount = new("37e48bf5-645e-4c5b-89de-ada9e29b696a");
    private static Guid BitsPerSample = new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
    private static Guid BlockAlignment = new("322de230-9eeb-43bd-ab7a-ff412251541d");
    private static Guid BytesPerSecond = new("1aab75c8-cfef-451c-ab95-ac034b8e1731");
    private static Guid AacPayloadType = new("bfbabe79-7434-4d1c-94f0-72a3b9e17188");

    /// <summary>
    /// Cache for HasEncoder, keyed by kind. The dictionary is also the lock object, so lookups and
    /// inserts from different threads run one at a time.
    /// </summary>
    private static readonly Dictionary<AudioFormatKind, bool> _has = new();

    /// <summary>
    /// Whether Windows has an encoder registered for this kind. The answer is worked out once
    /// per kind and kept.
    /// </summary>
    public static bool HasEncoder(AudioFormatKind kind)
    {
        lock (_has)
        {
            if (_has.TryGetValue(kind, out bool known)) return known;

            bool has = false;
            var subtype = SubtypeFor(kind);
            if (subtype != Guid.Empty)
            {
                // Media Foundation is started just for the probe and shut down in finally, but
                // only if startup returned zero, so startups and shutdowns stay paired even when
                // enumeration throws.
                bool started = false;
                try
                {
                    started = MFStartup(MF_VERSION, 0) == 0;
                    // Only the major type and subtype are filled in. The value is passed as the
                    // output-type filter with no input filter, so MFTEnumEx returns only encoders
                    // that produce this subtype.
                    RegisterTypeInfo input = new() { Major = Audio, Sub = subtype };
                    int hr = MFTEnumEx(AudioEncoderCategory, MFT_ENUM_FLAG_ALL,
                                        IntPtr.Zero, ref input, out nint mfts, out uint count);
                    if (hr == 0 && mfts != IntPtr.Zero)
                    {
                        has = count > 0;
                        // The result is a CoTaskMem array of count activation pointers. Each
                        // non-null pointer is released before the array itself is freed, so the
                        // probe keeps no objects alive.
                        for (int i = 0; i < count; i++)
                        {
                            nint p = Marshal.ReadIntPtr(mfts, i * IntPtr.Size);
                            if (p != IntPtr.Zero) Marshal.Release(p);
                        }
                        Marshal.FreeCoTaskMem(mfts);
                    }
                }
                catch { has = false; }
                finally { if (started) MFShutdown(); }
            }
            // Exceptions and unknown kinds are cached as false just like real answers, so later
            // calls for this kind return without starting Media Foundation again.
            _has[kind] = has;
            return has;
        }
    }

    public bool TagsAfterwards => true;

    private IMFSinkWriter _writer;
    private uint _stream;
    private readonly int _rate, _channels, _bits;
    private readonly string _format;
    /// <summary>
    /// Count of frames already handed to the writer. Timestamps are derived from it, and it
    /// advances only after a successful write.
    /// </summary>
    private long _frames;
    /// <summary>
    /// Held as an int so Dispose can clear it with Interlocked.Exchange. A value of 1 means this
    /// instance owns one MFStartup that it must undo.
    /// </summary>
    private int _started;

    /// <summary>
    /// Scratch PCM buffer reused between Write calls. It only grows, up to the largest block seen.
    /// </summary>
    private byte[] _pcm = Array.Empty<byte>();

    public MediaFoundationEncoder(string path, AudioFormatKind kind,
                                  int rate, int channels, int kbps, int bits, Stream through = null)
    {
        _rate = rate; _channels = channels; _bits = bits; _format = AudioFormats.NameOf(kind);

        // A nonzero result is not thrown here; _started stays 0, so Dispose will not call
        // MFShutdown for it.
        if (MFStartup(MF_VERSION, 0) == 0) _started = 1;

        IMFMediaType output = null, input = null;
        try
        {
            Check(MFCreateMediaType(out output), "could not describe the output");
            Guid sub = SubtypeFor(kind);
            output.SetGUID(ref MajorType, ref Audio);
            output.SetGUID(ref Subtype, ref sub);
            output.SetUINT32(ref SamplesPerSecond, (uint)rate);
            output.SetUINT32(ref ChannelCount, (uint)channels);
            switch (kind)
            {
                case AudioFormatKind.Mp3:
                    // Bitrate is given in bytes per second: 128 kbps gives 128 * 1000 / 8 = 16000.
                    output.SetUINT32(ref BytesPerSecond, (uint)(kbps * 1000 / 8));
                    output.SetUINT32(ref BlockAlignment, 1);
                    break;
                case AudioFormatKind.M4a:
                    // For M4a the output also gets 16 bits per sample and a payload type of 0. For
                    // Flac only the bit depth is added, and it matches the input's.
                    output.SetUINT32(ref BitsPerSample, 16);
                    output.SetUINT32(ref BytesPerSecond, (uint)(kbps * 1000 / 8));
                    output.SetUINT32(ref AacPayloadType, 0);
                    break;
                case AudioFormatKind.Flac:
                    output.SetUINT32(ref BitsPerSample, (uint)bits);
                    break;
            }

            Check(MFCreateMediaType(out input), "could not describe the input");
            input.SetGUID(ref MajorType, ref Audio);
            input.SetGUID(ref Subtype, ref Pcm);
            input.SetUINT32(ref BitsPerSample, (uint)bits);
            input.SetUINT32(ref SamplesPerSecond, (uint)rate);
            input.SetUINT32(ref ChannelCount, (uint)channels);
            // The input is packed integer PCM. At 16 bits and 2 channels a block is 16 / 8 * 2 = 4
            // bytes, and at 44100 hertz that is 44100 * 16 / 8 * 2 = 176400 bytes per second.
            input.SetUINT32(ref BlockAlignment, (uint)(bits / 8 * channels));
            input.SetUINT32(ref BytesPerSecond, (uint)(rate * bits / 8 * channels));

            int hr;
            IMFSinkWriter writer;
            // With no stream, the sink writer opens the file itself at the exact path.
            if (through == null)
                hr = MFCreateSinkWriterFromURL(NameRules.ExactPath(path), IntPtr.Zero, IntPtr.Zero, out writer);
            else
            {
                _through = new WritableIStream(through);
                // The wrapper is kept in _through so its failures can be read later. This method
                // drops its own reference to the byte stream once writer creation has been
                // attempted, whether or not it succeeded.
                hr = MFCreateMFByteStreamOnStream(_through, out nint byteStream);
                if (hr != 0 || byteStream == IntPtr.Zero)
                    throw new AudioEncodeException(
                        $"Windows could not write the {_format} file through a stream (0x{hr:X8})", false);
                try
                {
                    // Only the file name is passed as the URL; the bytes themselves go to the byte
                    // stream.
                    hr = MFCreateSinkWriterFromURL(Path.GetFileName(path), byteStream, IntPtr.Zero, out writer);
                }
                finally { Marshal.Release(byteStream); }
            }
            if (hr != 0 || writer == null)
                throw new AudioEncodeException(
                    $"Windows could not create the {_format} file (0x{hr:X8})", false);
            // Stored before the stream setup, so that if a later step throws, Dispose in the catch
            // can release it.
            _writer = writer;

            // These three calls must run in this order: add the stream with the compressed type,
            // set the PCM input type on the returned index, then begin writing. Each nonzero
            // result is turned into an exception by Refusal.
            hr = writer.AddStream(output, out _stream);
            if (hr != 0) throw Refusal(hr, rate, channels, kbps);
            hr = writer.SetInputMediaType(_stream, input, IntPtr.Zero);
            if (hr != 0) throw Refusal(hr, rate, channels, kbps);
            hr = writer.BeginWriting();
            if (hr != 0) throw Refusal(hr, rate, channels, kbps);
        }
        catch
        {
            // Dispose releases any writer that was created and undoes MFStartup, and then the
            // original exception is rethrown unchanged.
            Dispose();
            throw;
        }
        finally
        {
            // The two media types are released on every path. The writer, if one was made, is held
            // in _writer instead.
            if (output != null) { try { Marshal.ReleaseComObject(output); } catch { /* finished with */ } }
            if (input != null) { try { Marshal.ReleaseComObject(input); } catch { /* finished with */ } }
        }
    }

    /// <summary>
    /// Turns a setup HRESULT into a message. Codec-not-found names the rate, the channels and, when
    /// kbps is positive, the bitrate. The two media-type errors share one message, and anything
    /// else is reported as a plain failure. The first two cases pass true, the last passes false.
    /// </summary>
    private AudioEncodeException Refusal(int hr, int rate, int channels, int kbps)
    {
        if (hr == MF_E_TOPO_CODEC_NOT_FOUND)
            return new AudioEncodeException(kbps > 0
                ? $"Windows' {_format} encoder will not take {rate} hertz, {channels} channels at {kbps} kilobits"
                : $"Windows' {_format} encoder will not take {rate} hertz, {channels} channels", true);
        if (hr == MF_E_INVALIDMEDIATYPE || hr == MF_E_UNSUPPORTED_D3D_TYPE)
            return new AudioEncodeException($"Windows' {_format} encoder will not take this shape of audio (0x{hr:X8})", true);
        return new AudioEncodeException($"Windows' {_format} encoder failed (0x{hr:X8})", false);
    }

    /// <summary>
    /// Any nonzero HRESULT throws with its hex value appended, including success codes above zero.
    /// </summary>
    private static void Check(int hr, string what)
    {
        if (hr != 0) throw new AudioEncodeException($"{what} (0x{hr:X8})", false);
    }

    public void Write(float[] interleaved, int frames)
    {
        // After Dispose the writer is null, so Write throws instead of calling into a released
        // object. An empty or negative block returns without touching the writer.
        IMFSinkWriter writer = _writer ?? throw new ObjectDisposedException(nameof(MediaFoundationEncoder));
        if (frames <= 0) return;

        int samples = frames * _channels;
        int bytesPer = _bits / 8;
        int byteLength = samples * bytesPer;

        if (_pcm.Length < byteLength) _pcm = new byte[byteLength];
        int n = 0;
        // Each float is converted to a signed integer of _bits and written low byte first. For
        // example, 0x1234 at 16 bits becomes 0x34 then 0x12; a third byte is added only for 3-byte
        // samples.
        for (int i = 0; i < samples; i++)
        {
            int v = AudioEncoders.ToInt(interleaved[i], _bits);
            _pcm[n++] = (byte)v;
            _pcm[n++] = (byte)(v >> 8);
            if (bytesPer == 3) _pcm[n++] = (byte)(v >> 16);
        }

        // The PCM is copied into a new Media Foundation buffer of exactly byteLength. The pointer
        // from Lock is used only until Unlock in the finally, and the current length is set
        // afterwards so the writer sees how much is filled.
        Check(MFCreateMemoryBuffer((uint)byteLength, out IMFMediaBuffer buffer), "could not make a buffer");
        IMFSample sample = null;
        try
        {
            Check(buffer.Lock(out IntPtr destination, out _, out _), "could not fill a buffer");
            try { Marshal.Copy(_pcm, 0, destination, byteLength); }
            finally { buffer.Unlock(); }
            buffer.SetCurrentLength((uint)byteLength);

            Check(MFCreateSample(out sample), "could not make a sample");
            sample.AddBuffer(buffer);

            // Times are in 100-nanosecond units and come from cumulative frame counts, so
            // consecutive samples meet without rounding drift. At 44100 hertz with 44100 frames
            // already written, a 1024-frame block starts at 10000000 and ends at 45124 * 10000000
            // / 44100 = 10232199, a duration of 232199.
            long start = _frames * 10_000_000 / _rate;
            long end = (_frames + frames) * 10_000_000 / _rate;
            sample.SetSampleTime(start);
            sample.SetSampleDuration(end - start);

            int hr = writer.WriteSample(_stream, sample);
            // The wrapper's failure is checked before hr, so a write error in the target stream is
            // reported as an IOException that carries the original exception.
            var failure = _through?.Failure;
            if (failure != null)
                throw new IOException(failure.Message, failure);
            if (hr != 0) throw new AudioEncodeException($"Windows' {_format} encoder stopped (0x{hr:X8})", false);

            // Advanced only after the writer accepts the sample, so a failed block does not shift
            // later timestamps.
            _frames += frames;
        }
        finally
        {
            // The sample and the buffer are released whether or not the write succeeded.
            if (sample != null) { try { Marshal.ReleaseComObject(sample); } catch { /* finished with */ } }
            try { Marshal.ReleaseComObject(buffer); } catch { /* finished with */ }
        }
    }

    public void Finish()
    {
        // DoFinalize completes the file, and as in Write, a failure from the wrapped stream takes
        // precedence over the HRESULT. Finish releases nothing, so Dispose must still be called.
        int hr = (_writer ?? throw new ObjectDisposedException(nameof(MediaFoundationEncoder))).DoFinalize();
        var failure = _through?.Failure;
        if (failure != null)
            throw new IOException(failure.Message, failure);
        if (hr != 0) throw new AudioEncodeException($"Windows could not finish the {_format} file (0x{hr:X8})", false);
    }

    public void Dispose()
    {
        // The exchanges let Dispose run more than once: a second call finds a null writer and
        // _started already 0, so neither the release nor MFShutdown repeats. The writer is
        // released before Media Foundation is shut down.
        var writer = System.Threading.Interlocked.Exchange(ref _writer, null);
        if (writer != null) { try { Marshal.ReleaseComObject(writer); } catch { /* finished with */ } }
        if (System.Threading.Interlocked.Exchange(ref _started, 0) == 1)
        {
            try { MFShutdown(); } catch { }
        }
    }

    // Every slot is declared, however little it is used: dropping one shifts what is called
    // after it into the wrong method.

    [ComImport, Guid("045FA593-8799-42B8-BC8D-8968C6453507")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFMediaBuffer
    {
        /// <summary>
        /// Lock hands out a pointer into the buffer's memory that is valid only until Unlock.
        /// </summary>
        [PreserveSig] int Lock(out IntPtr buffer, out uint maxLength, out uint currentLength);
        [PreserveSig] int Unlock();
        [PreserveSig] int GetCurrentLength(out uint length);
        [PreserveSig] int SetCurrentLength(uint length);
        [PreserveSig] int GetMaxLength(out uint length);
    }

    [ComImport, Guid("44AE0FA8-EA31-4109-8D2E-4CAE4997C555")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFMediaType
    {
        void R00(); void R01(); void R02(); void R03(); void R04(); void R05();
        void R06(); void R07(); void R08(); void R09(); void R10(); void R11();
        void R12(); void R13(); void R14(); void R15(); void R16(); void R17();
        [PreserveSig] int SetUINT32(ref Guid key, uint value);
        void R19(); void R20();
        [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
    }

    [ComImport, Guid("C40A00F2-B93A-4D80-AE8C-5A1C634F58E4")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFSample
    {
        void A00(); void A01(); void A02(); void A03(); void A04(); void A05();
        void A06(); void A07(); void A08(); void A09(); void A10();
        void A11(); void A12(); void A13(); void A14(); void A15(); void A16();
        void A17(); void A18(); void A19(); void A20(); void A21();
        void A22(); void A23(); void A24(); void A25(); void A26(); void A27();
        void A28(); void A29();
        void S30(); void S31(); void S32();
        /// <summary>
        /// Takes values in the same 100-nanosecond units that Write computes from frame counts.
        /// </summary>
        [PreserveSig] int SetSampleTime(long time);
        void S34();
        [PreserveSig] int SetSampleDuration(long duration);
        void S36(); void S37(); void S38();
        [PreserveSig] int AddBuffer(IMFMediaBuffer buffer);
    }

    [ComImport, Guid("3137f1cd-fe5e-4805-a5d8-fb477448cb3d")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFSinkWriter
    {
        /// <summary>
        /// Over a file's life, AddStream, SetInputMediaType and BeginWriting run once in the
        /// constructor, WriteSample runs once per block, and DoFinalize runs from Finish.
        /// </summary>
        [PreserveSig] int AddStream(IMFMediaType targetType, out uint streamIndex);
        [PreserveSig] int SetInputMediaType(uint streamIndex, IMFMediaType inputType, IntPtr encodingParameters);
        [PreserveSig] int BeginWriting();
        [PreserveSig] int WriteSample(uint streamIndex, IMFSample sample);
        void R04(); void R05(); void R06(); void R07();
        [PreserveSig] int DoFinalize();
    }

    /// <summary>
    /// Two GUIDs in sequence, major then sub, passed by reference to MFTEnumEx as a type filter.
    /// </summary>
    private struct RegisterTypeInfo
    {
        public Guid Major;
        public Guid Sub;
    }
}
