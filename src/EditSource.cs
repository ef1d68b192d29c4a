namespace ExplorerNative;

static class EditSource {
    /// <summary>
    /// Settle is the longer wait used for opening or measuring; PlaySettle is the shorter one,
    /// presumably for playback.
    /// </summary>
    public static readonly TimeSpan Settle = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan PlaySettle = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Opens the editor's decoder and waits, up to the given time, for its
    /// seeks to become exact.
    /// </summary>
    public static ITrackDecoder? Open(string path, int sampleRate, int channels,
                                      TimeSpan wait, out string? why)
    {
        var decoder = TrackDecoder.Open(path, null, sampleRate, channels, out why);
        if (decoder is not null) TrackDecoder.WaitForExactSeek(decoder, wait);
        return decoder;
    }

    /// <summary>
    /// How a file sounds, read once when it is opened - the edit list
    /// needs the source's own rate and width as numbers.
    /// </summary>
    public static (int Rate, long Frames, int Bits, string Why)
        Measure(string path, TimeSpan wait)
    {
        // Rate and channels of 0 are passed so the decoder opens at the file's own format, which
        // the edit list is measured in.
        var decoder = Open(path, 0, 0, wait, out string? why);
        try {
            if (decoder is null) return (0, 0, 0, why!);
            int rate = decoder.SampleRate;
            // Frame count derives from duration: 3.5 s at 44100 Hz gives 154350 frames.
            return (rate, (long)Math.Round(decoder.Duration * rate),
                    AudioConverter.NativeBitsOf(decoder), "");
        } finally { decoder?.Dispose(); }
    }
}
