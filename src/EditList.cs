namespace ExplorerNative;

/// <summary>
/// One run of the edited timeline, pointing into the source at one gain.
/// </summary>
/// <remarks>
/// The edit is the list; the source bytes are the list rendered.
/// </remarks>
readonly record struct EditSegment(long Start, long End,
                                    double GainDb) {
    /// <summary>
    /// Start and End are source frames, so the length is the same in edited time; Merge drops any
    /// segment whose length is zero or negative.
    /// </summary>
    public long Length => End - Start;
}

/// <summary>
/// The committed audio as the source and an ordered list of what to do
/// with it.
/// </summary>
/// <remarks>
/// Immutable, one value per committed edit, and the timeline is edited -
/// length and position are in edited frames throughout. A cut writes
/// nothing and records nothing but segment bounds; the source is never
/// rewritten.
/// </remarks>
sealed class EditList {
    public int SampleRate { get; }

    /// <summary>Frame count of the unedited source, in its own rate.</summary>
    public long SourceFrames { get; }

    public IReadOnlyList<EditSegment> Segments { get; }
    public long Length { get; }    // frames in edited time
    /// <summary>
    /// A zero rate would otherwise divide by zero; an empty list and a bad rate both read as zero
    /// seconds.
    /// </summary>
    public double Seconds => SampleRate > 0 ? (double)Length / SampleRate : 0;

    public EditList(long sourceFrames, int sampleRate)
        : this(sampleRate, sourceFrames, [new EditSegment(0, sourceFrames, 0)]) { }

    private EditList(int sampleRate, long sourceFrames,
                     List<EditSegment> segments) {
        SampleRate = sampleRate;
        SourceFrames = sourceFrames;
        Segments = Merge(segments);
        Length = Segments.Sum(s => s.Length);
    }

    /// <summary>The identity: the source, once, at unity, start to end.</summary>
    public bool IsUnchanged => Segments.Count == 1
                            && Segments[0].Start == 0
                            && Segments[0].End == SourceFrames
                            && Math.Abs(Segments[0].GainDb) < 1e-9;

    /// <summary>
    /// Rounds to the nearest frame and clamps into [0, Length], so a seek past the end lands on the
    /// end, not outside it.
    /// </summary>
    public long FrameAt(double seconds)
        => Math.Clamp((long)Math.Round(seconds * SampleRate), 0, Length);

    /// <summary>
    /// Removes [from,to) in edited frames. Because the timeline is edited,
    /// cutting the same span again has nothing left to remove.
    /// </summary>
    public EditList Cut(long from, long to) {
        (from, to) = Order(from, to);
        // An empty or reversed-then-clamped range changes nothing, and returning this lets
        // EditHistory.Apply see no change and record no undo step.
        if (from >= to) return this;
        return new EditList(SampleRate, SourceFrames,
            Pieces(from, to).Where(p => !p.Inside).Select(p => p.Segment)
                .ToList());
    }

    /// <summary>
    /// Keeps exactly [from,to) in edited frames and drops the rest.
    /// </summary>
    /// <remarks>
    /// Built from the same walk Cut uses, but keeping the inside pieces
    /// where Cut keeps the outside ones, so the two can only disagree
    /// about which side they keep. No source bytes move.
    /// </remarks>
    public EditList KeepOnly(long from, long to) {
        (from, to) = Order(from, to);
        if (from >= to) return this;
        return new EditList(SampleRate, SourceFrames,
            Pieces(from, to).Where(p => p.Inside).Select(p => p.Segment)
                .ToList());
    }

    /// <summary>
    /// Changes the gain of the edited span [from,to) by decibels.
    /// </summary>
    public EditList ChangeGain(long from, long to, double decibels) {
        (from, to) = Order(from, to);
        // A zero gain change returns the same instance so it never becomes an undo step.
        if (from >= to || Math.Abs(decibels) < 1e-9) return this;
        return new EditList(SampleRate, SourceFrames,
            Pieces(from, to).Select(p => p.Inside
                ? p.Segment with { GainDb = p.Segment.GainDb + decibels }
                : p.Segment).ToList());
    }

    /// <summary>
    /// Where an edited frame lives: the segment it falls in, and how far
    /// into that segment it is.
    /// </summary>
    public (int Segment, long Offset) Locate(long edited) {
        edited = Math.Clamp(edited, 0, Length);
        long at = 0;
        for (int i = 0; i < Segments.Count; i++) {
            long length = Segments[i].Length;
            // Half-open test: a frame on a boundary belongs to the later segment, so frame 100
            // with segments of 100 and 50 frames is (1, 0).
            if (edited < at + length) return (i, edited - at);
            at += length;
        }
        // Only reached for edited == Length; one past the last segment means "at the end", which
        // callers check with index >= Count.
        return (Segments.Count, 0);
    }

    (long From, long To) Order(long from, long to) {
        if (from > to) (from, to) = (to, from);
        // Clamping after the swap keeps both ends inside the timeline, so a range entirely past
        // the end collapses to from == to.
        return (Math.Clamp(from, 0, Length), Math.Clamp(to, 0, Length));
    }

    /// <summary>
    /// Splits the timeline at from and to, source offsets following.
    /// </summary>
    IEnumerable<(EditSegment Segment, bool Inside)> Pieces(long from, long to) {
        long at = 0;
        foreach (var s in Segments) {
            long end = at + s.Length;
            long start = at;
            long sourceStart = s.Start;
            foreach (long cut in new[] { from, to }) {
                // A cut on a segment's edge needs no split; the whole piece falls on one side
                // already.
                if (cut <= start || cut >= end) continue;
                long length = cut - start;
                yield return (new EditSegment(sourceStart,
                    sourceStart + length, s.GainDb), start >= from && start < to);
                // Source offsets advance by the same amount as edited ones, since a segment plays
                // its source frames one to one.
                sourceStart += length;
                start = cut;
            }
            yield return (new EditSegment(sourceStart, s.End, s.GainDb),
                          start >= from && start < to);
            at = end;
        }
    }

    /// <summary>
    /// Joins touching segments with the same gain - the old end and the new
    /// start of a cut - and drops segments of no length.
    /// </summary>
    static List<EditSegment> Merge(List<EditSegment> segments) {
        var merged = new List<EditSegment>(segments.Count);
        foreach (var c in segments) {
            // Splits exactly at a segment edge can yield empty pieces; dropping them keeps
            // IsUnchanged and Locate exact.
            if (c.Length <= 0) continue;
            if (merged.Count > 0) {
                var p = merged[^1];
                // Joining only source-contiguous neighbours with equal gain means cutting and then
                // undoing via ChangeGain round-trips to one segment.
                if (p.End == c.Start
                        && Math.Abs(p.GainDb - c.GainDb) < 1e-9) {
                    merged[^1] = p with { End = c.End };
                    continue;
                }
            }
            merged.Add(c);
        }
        return merged;
    }

    /// <summary>
    /// A duration spoken the way the editor types it, to the tenth of a
    /// second.
    /// </summary>
    public static string SpokenPrecise(double seconds) {
        string Plural(long n, string word)
            => n == 1 ? $"{n} {word}" : $"{n} {word}s";
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
            seconds = 0;
        // Rounds once to whole tenths before splitting, so 59.96 s becomes "1 minute 0 seconds",
        // never "60 seconds".
        long tenths = (long)Math.Round(seconds * 10);
        long hours = tenths / 36000, minutes = tenths / 600 % 60;
        double secs = (tenths % 600) / 10.0;
        string s = secs.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                 + (Math.Abs(secs - 1) < 1e-9 ? " second" : " seconds");
        // With hours shown, minutes are always spoken, even "0 minutes", to keep the units in
        // order.
        if (hours > 0) return $"{Plural(hours, "hour")} {Plural(minutes, "minute")} {s}";
        return minutes > 0 ? Plural(minutes, "minute") + " " + s : s;
    }

    /// <summary>
    /// Reads a gain a person typed: "6", ".01", "-3.5", "6 dB".
    /// </summary>
    public static double? ParseDecibels(string? text) {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // A comma decimal separator is accepted by turning it into a point before the invariant
        // parse.
        string s = text.Trim().Replace(',', '.');
        if (s.EndsWith("db", StringComparison.OrdinalIgnoreCase))
            s = s[..^2].Trim();
        if (s.StartsWith('+')) s = s[1..].Trim();
        if (!double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double d))
            return null;
        // Values outside -60 to +30 dB, and NaN, are refused as null like unparseable text.
        return double.IsNaN(d) || d < -60 || d > 30 ? null : d;
    }
}
