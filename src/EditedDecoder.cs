namespace ExplorerNative;

/// <summary>
/// Plays an edit list: edited frames out of a source decoder.
/// </summary>
/// <remarks>
/// Built on the source decoder's own seek. Each segment is a frame range
/// of the source, played rather than rendered, which is what a preview
/// is for.
/// </remarks>
sealed class EditedDecoder : ITrackDecoder, IDisposable {
    readonly ITrackDecoder _inner;
    readonly EditList _edits;
    int _segment;
    /// <summary>
    /// long.MaxValue marks a segment that runs to the source end, played until the decoder stops
    /// giving frames.
    /// </summary>
    long _segmentLeft;       // edited frames left in _segment
    /// <summary>
    /// -1 means the inner position is unknown, which forces the next Enter to seek.
    /// </summary>
    long _innerAt;
    double _base;            // edited seconds at _emitted = 0
    long _emitted;
    float _gain = 1;
    float[] _scratch = Array.Empty<float>();

    public EditedDecoder(ITrackDecoder inner, EditList edits) {
        _inner = inner;
        _edits = edits;
        _innerAt = 0;               // the inner decoder's start is its own
        SeekTo(0);                  // enters the first segment properly
    }

    public int SampleRate => _inner.SampleRate;
    public int Channels => _inner.Channels;
    public double Duration => _edits.Seconds;
    public double Position => Math.Min(Duration,
        _base + (SampleRate > 0 ? (double)_emitted / SampleRate : 0));

    long ToDecoder(long sourceFrame) {
        // Edit lists are in the source's own rate, so this is normally the
        // identity; a decoder running at another rate gets the frame
        // converted to its own clock.
        return _edits.SampleRate == SampleRate
            ? sourceFrame
            : (long)Math.Round((double)sourceFrame * SampleRate / _edits.SampleRate);
    }

    public bool SeekTo(double seconds) {
        long frame = _edits.FrameAt(seconds);
        var (seg, offset) = _edits.Locate(frame);
        // Max(1, ...) keeps a zero rate from dividing by zero.
        _base = (double)frame / Math.Max(1, _edits.SampleRate);
        _emitted = 0;
        _segment = seg;
        // Past the last segment Read returns nothing, which ends playback.
        if (seg >= _edits.Segments.Count) { _segmentLeft = 0; return true; }
        return Enter(seg, _edits.Segments[seg].Start + offset);
    }

    bool Enter(int index, long sourceFrame) {
        var s = _edits.Segments[index];
        long innerTarget = ToDecoder(sourceFrame);
        _segmentLeft = s.End >= _edits.SourceFrames
            ? long.MaxValue
            : ToDecoder(s.End) - innerTarget;
        _gain = (float)Math.Pow(10, s.GainDb / 20);
        // Skipping the seek when already there lets adjacent segments play without a decoder seek
        // at their join.
        if (_innerAt == innerTarget) return true;
        // The seek is asked in seconds of the source rate, while _innerAt tracks the decoder's own
        // frames.
        if (_inner.SeekTo(sourceFrame / (double)_edits.SampleRate)) {
            _innerAt = innerTarget;
            return true;
        }
        // A decoder that cannot seek is played from the start to its own
        // frame.
        _innerAt = -1;
        if (!_inner.SeekTo(0)) { _segmentLeft = 0; return false; }
        _innerAt = 0;
        if (!SkipForward(innerTarget)) {
            _innerAt = -1;
            _segmentLeft = 0;
            return false;
        }
        _innerAt = innerTarget;
        return true;
    }

    /// <summary>
    /// Discards decoder frames from the present position.
    /// </summary>
    /// <remarks>
    /// Only reached when the decoder refused its seek. Bounded by the
    /// distance and by three reads that return nothing, which is the
    /// same allowance a segment gets for a read that fails outright.
    /// </remarks>
    bool SkipForward(long frames) {
        int ch = Math.Max(1, Channels);
        if (_scratch.Length < 16384 * ch) _scratch = new float[16384 * ch];
        int stalled = 0;
        while (frames > 0) {
            int got = _inner.Read(_scratch, (int)Math.Min(16384, frames));
            // A read of nothing counts towards three stalls; any frame read resets the count.
            if (got <= 0) { if (++stalled >= 3) return false; continue; }
            stalled = 0;
            frames -= got;
        }
        return true;
    }

    public int Read(float[] destination, int frames) {
        int ch = Math.Max(1, Channels);
        int filled = 0, stalled = 0;
        while (filled < frames && _segment < _edits.Segments.Count) {
            if (_segmentLeft <= 0) {
                _segment++;
                if (_segment >= _edits.Segments.Count) break;
                // Enter's failure is not checked here; on failure it sets _segmentLeft to 0 so the
                // loop moves on.
                Enter(_segment, _edits.Segments[_segment].Start);
                continue;
            }
            int want = (int)Math.Min(frames - filled, _segmentLeft);
            if (_scratch.Length < want * ch) _scratch = new float[want * ch];
            int got = _inner.Read(_scratch, want);
            if (got <= 0) {
                // A decoder that stops reporting is given up on rather than
                // spun against: the segment ends and the next one starts.
                if (++stalled >= 3) { _segmentLeft = 0; _innerAt = -1; stalled = 0; }
                continue;
            }
            stalled = 0;
            int n = got * ch;
            // At unity gain the samples are copied unchanged.
            if (_gain == 1f) Array.Copy(_scratch, 0, destination, filled * ch, n);
            else
                for (int k = 0; k < n; k++)
                    destination[filled * ch + k] = _scratch[k] * _gain;
            filled += got;
            _segmentLeft -= got;
            // An unknown position stays unknown until a seek sets it.
            if (_innerAt >= 0) _innerAt += got;
        }
        // Position is derived from _base plus emitted frames, so seeks reset _emitted rather than
        // track time.
        _emitted += filled;
        return filled;
    }

    public bool Reopen(int sampleRate, int channels) {
        // Positions are kept as seconds so a backend that had to be swapped
        // - rate or channel count it cannot do - does not lose the place.
        double where = Position;
        bool kept = _inner.Reopen(sampleRate, channels);
        // After reopening the decoder's position is unknown, so SeekTo must seek rather than trust
        // _innerAt.
        _innerAt = -1;
        SeekTo(where);
        return kept;
    }

    public void Dispose() => _inner.Dispose();
}
