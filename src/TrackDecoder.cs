using System.Runtime.InteropServices.ComTypes;

namespace ExplorerNative;

/// <summary>
/// Chooses and opens the decoder for a file or a stream.
/// </summary>
internal static class TrackDecoder
{
    /// <summary>
    /// A decoder giving the asked rate and channel count, or the file's own when they are 0; null,
    /// with why, when nothing can decode it.
    /// </summary>
    public static ITrackDecoder? Open(string path, IStream? stream, int sampleRate, int channels, out string why)
    {
        var decoder = OpenOwn(path, stream, out why);
        if (decoder is not null && sampleRate > 0 && channels > 0 && !decoder.Reopen(sampleRate, channels))
        {
            why = $"it could not be played at {sampleRate} hertz on {channels} channels";
            decoder.Dispose();
            return null;
        }
        return decoder;
    }

    private static ITrackDecoder? OpenOwn(string path, IStream? stream, out string why)
    {
        var extension = Path.GetExtension(path);
        if (stream is null && CdTrackStream.IsCdaName(extension))
            return CdTrackStream.Open(path, out why);

        var head = Head(path, stream);
        if (TtaDecoder.IsTta(path, stream))
        {
            var tta = new TtaDecoder();
            if (tta.Open(path, stream)) { why = ""; return tta; }
            why = tta.Diagnostic;
            tta.Dispose();
            return null;
        }
        if (head.AsSpan().StartsWith("OggS"u8))
        {
            var ogg = new OggDecoder();
            if (ogg.Open(path, stream)) { why = ""; return ogg; }
            why = ogg.Diagnostic;
            bool flac = ogg.IsFlac;
            ogg.Dispose();
            return flac ? Rewrapped(path, stream, out why) : null;
        }
        if (AudioDecoder.Recognises(head))
        {
            var own = new AudioDecoder();
            if (own.Open(path, stream)) { why = ""; return own; }
            why = own.Diagnostic;
            own.Dispose();
            return null;
        }
        if (head.Length >= 3 && head[0] == 'F' && head[1] == 'L' && head[2] == 'V')
            return Rewrapped(path, stream, out why);

        var windows = new MediaFoundationDecoder();
        if (windows.Open(path, stream, stream is null ? null : ContentTypeOf(extension))) { why = ""; return windows; }
        why = windows.Diagnostic;
        windows.Dispose();
        return null;
    }

    // FLAC in Ogg and the sound in FLV, taken out of their wrapping and handed to Windows.
    private static ITrackDecoder? Rewrapped(string path, IStream? stream, out string why)
    {
        var bare = Rewrap.TryRewrap(path, stream, out var kind);
        if (bare is null)
        {
            why = kind.Length > 0 ? $"its {kind} could not be read" : "it is not a kind of sound this player knows";
            return null;
        }
        var head = new byte[4];
        bare.Position = 0;
        int got = bare.Read(head, 0, 4);
        bare.Position = 0;
        string type = head.AsSpan(0, got).StartsWith("fLaC"u8) ? "audio/flac"
            : got >= 2 && head[0] == 0xFF && (head[1] & 0xF6) == 0xF0 ? "audio/aac" : "audio/mpeg";
        var through = new ManagedIStream(bare);
        var windows = new MediaFoundationDecoder();
        if (windows.Open(path, through, type)) { why = ""; return new OwningDecoder(windows, through); }
        why = windows.Diagnostic;
        windows.Dispose();
        through.Dispose();
        return null;
    }

    /// <summary>The MIME type Windows is told a stream holds, from the name it goes by.</summary>
    internal static string? ContentTypeOf(string extension) => extension.ToLowerInvariant() switch
    {
        ".mp3" => "audio/mpeg",
        ".aac" => "audio/aac",
        ".m4a" or ".m4b" or ".mp4" => "audio/mp4",
        ".flac" => "audio/flac",
        ".wav" => "audio/wav",
        ".wma" => "audio/x-ms-wma",
        _ => null,
    };

    private static byte[] Head(string path, IStream? stream)
    {
        try
        {
            using var s = stream is null
                ? new FileStream(NameRules.ExactPath(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)
                : (Stream)new ComStream(stream);
            var head = new byte[32];
            s.Position = 0;
            int got = 0;
            while (got < head.Length)
            {
                int n = s.Read(head, got, head.Length - got);
                if (n <= 0) break;
                got += n;
            }
            if (stream is not null) s.Position = 0;
            return head[..got];
        }
        catch (Exception) { return []; }
    }

    /// <summary>
    /// Waits, up to the given time, until the decoder's seeks land on the exact frame asked for.
    /// </summary>
    public static void WaitForExactSeek(ITrackDecoder decoder, TimeSpan wait)
    {
        // Windows' decoders take their length from the header, which for a file without an index
        // (VBR MP3, raw AAC) is an estimate: counting it once makes every frame's place exact.
        while (decoder is OwningDecoder owning) decoder = owning.Inner;
        if (decoder is MediaFoundationDecoder windows) windows.Settle(wait);
    }
}
