/*
 * Stretches or squeezes interleaved audio in time, one 1024-frame output block at a time, pulling
 * input through the Source delegate. Read is the entry point: at a rate of exactly 1.0 it passes
 * held input and then source frames straight through, and at any other rate it calls Produce.
 * Produce advances the input by about Hop times Rate frames per block and cross-fades each new
 * segment onto the previous block's tail, at the offset BestOffset scores highest. The tail,
 * _resume and _dropFromSource carry the position across a switch back to 1.0, so plain playback
 * goes on from where the pending tail ends.
 */
namespace ExplorerNative;

/// <summary>Changes playback speed without changing pitch, by overlapping windows of the
/// source and aligning each new one with the tail of the one before.</summary>
internal sealed class TimeStretch
{
    /// <summary>
    /// Output block length in frames; each stretched block yields this many, except near the end of
    /// the source.
    /// </summary>
    private const int Hop = 1024;
    private const int Overlap = Hop;
    /// <summary>
    /// Alignment may move the next segment up to this many frames either way from its centre place.
    /// </summary>
    private const int Search = 640;
    /// <summary>
    /// Upper bound on input advanced per block, so a very high Rate still fits the input buffer.
    /// </summary>
    private const int MaxHopIn = 16384;
    private const int CorrelateOver = Hop;
    /// <summary>
    /// The first alignment pass tries every eighth offset and compares every fourth frame; the
    /// second pass refines around the winner.
    /// </summary>
    private const int Coarse = 8;
    private const int CoarseStride = 4;

    /// <summary>
    /// A rising half cosine from 0 at the first frame to 1 at the last, used as the fade-in of each
    /// new segment; its complement fades out the tail, so the two gains always sum to 1.
    /// </summary>
    private static readonly float[] Window = BuildWindow();

    private static float[] BuildWindow()
    {
        var w = new float[Hop];
        for (int i = 0; i < Hop; i++) w[i] = (float)(0.5 - 0.5 * System.Math.Cos(System.Math.PI * i / (Hop - 1)));
        return w;
    }

    private readonly int _channels;
    private float[] _in = System.Array.Empty<float>();
    private int _inFrames;
    private float[] _out = System.Array.Empty<float>();
    private int _outFrames, _outTaken;
    private readonly float[] _tail;
    private bool _haveTail;
    private readonly float[] _tailMono, _inMono;
    private double _debt;
    private bool _sourceDone;
    private readonly float[] _scratch;

    /// <summary>
    /// _resume is where, in the held input, the pending tail ends; _dropFromSource is the part of
    /// that still to be skipped straight from the source once held input runs short.
    /// </summary>
    private int _tailTaken, _resume, _dropFromSource;

    /// <summary>
    /// Exactly 1.0 selects pass-through in Read; any other value goes through Produce.
    /// </summary>
    public double Rate { get; set; } = 1.0;

    /// <summary>
    /// Set when the next stretched block must start fresh, with nothing to blend onto.
    /// </summary>
    private bool _plain = true;

    public TimeStretch(int channels)
    {
        _channels = System.Math.Max(1, channels);
        _tail = new float[Hop * _channels];
        _tailMono = new float[Hop];
        // Sized for the largest advance plus a block, its tail and the full search span: 16384 +
        // 1024 + 1024 + 1280 = 19712 frames, which covers both the maximum taken and the 3328
        // frames alignment needs.
        _in = new float[(MaxHopIn + Hop + CorrelateOver + 2 * Search) * _channels];
        _out = new float[Hop * _channels];
        _scratch = new float[Hop * _channels];
        // Holds every frame Score can reach: a candidate start of up to 2 × Search plus Hop - 1
        // reaches index 2303 of 2305.
        _inMono = new float[Hop + 2 * Search + 1];
    }

    /// <summary>
    /// Fills the array from index 0 with interleaved frames and returns how many; zero or less is
    /// read as no more for now.
    /// </summary>
    public System.Func<float[], int, int>? Source { get; set; }

    /// <summary>Frames taken from the source and not yet played back.</summary>
    public int HeldSourceFrames
    {
        get { return _inFrames; }
    }

    /// <summary>
    /// Rate and Source are kept; only position and buffered audio are cleared.
    /// </summary>
    public void Reset()
    {
        _inFrames = 0;
        _outFrames = _outTaken = 0;
        _haveTail = false;
        _tailTaken = _resume = _dropFromSource = 0;
        _plain = true;
        _debt = 0;
        _sourceDone = false;
    }

    /// <summary>The source produced more after saying it had none, so reading from it
    /// goes on rather than treating it as finished.</summary>
    public void SourceResumed()
    {
        _sourceDone = false;
    }

    /// <summary>The source was switched in place, so it is read again and nothing still
    /// owed to the old one is skipped from the new one.</summary>
    public void SourceRestarted()
    {
        _sourceDone = false;
        _dropFromSource = 0;
    }

    /// <summary>
    /// Made output goes first in both modes, so a rate change does not drop what Produce already
    /// built.
    /// </summary>
    public int Read(float[] destination, int frames)
    {
        var source = Source;
        if (source is null) return 0;
        int filled = TakeMade(destination, 0, frames);

        if (Rate == 1.0)
        {
            // Switching to 1.0 mid-stream first plays out the pending tail, the source audio that
            // follows the last stretched block; if the request ends inside it, the rest waits for
            // the next call.
            if (_haveTail)
            {
                filled += TakeTail(destination, filled, frames - filled);
                if (_tailTaken < Hop) return filled;
                _haveTail = false;
                _tailTaken = 0;
                // Frames between the input head and the tail's end were already heard through the
                // tail, so they are skipped, from held input first and then from the source.
                int owed = System.Math.Max(0, _resume);
                _dropFromSource = System.Math.Max(0, owed - _inFrames);
                Consume(System.Math.Min(owed, _inFrames));
            }
            _plain = true;
            filled += TakeHeld(destination, filled, frames - filled);
            while (_dropFromSource > 0)
            {
                int skip = source(_scratch, System.Math.Min(_dropFromSource, _scratch.Length / _channels));
                if (skip <= 0) break;
                _dropFromSource -= skip;
            }
            // With the skip unfinished, reading on would play audio the tail already covered.
            if (_dropFromSource > 0) return filled;
            while (filled < frames)
            {
                int got = ReadInto(source, destination, filled, frames - filled);
                if (got <= 0) break;
                filled += got;
            }
            return filled;
        }

        while (filled < frames)
        {
            if (_outTaken == _outFrames && !Produce(source)) break;
            filled += TakeMade(destination, filled, frames - filled);
        }
        return filled;
    }

    private int TakeMade(float[] destination, int at, int frames)
    {
        int take = System.Math.Min(frames, _outFrames - _outTaken);
        if (take <= 0) return 0;
        System.Array.Copy(_out, _outTaken * _channels, destination, at * _channels, take * _channels);
        _outTaken += take;
        return take;
    }

    private int TakeTail(float[] destination, int at, int frames)
    {
        int take = System.Math.Min(frames, Hop - _tailTaken);
        if (take <= 0) return 0;
        System.Array.Copy(_tail, _tailTaken * _channels, destination, at * _channels, take * _channels);
        _tailTaken += take;
        return take;
    }

    private int TakeHeld(float[] destination, int at, int frames)
    {
        int take = System.Math.Min(frames, _inFrames);
        if (take <= 0) return 0;
        System.Array.Copy(_in, 0, destination, at * _channels, take * _channels);
        Consume(take);
        return take;
    }

    private int ReadInto(System.Func<float[], int, int> source, float[] destination, int at, int frames)
    {
        // The source writes from index 0, so only a read at the start can go straight into the
        // destination; later ones go through scratch, at most Hop frames each.
        if (at == 0) return source(destination, frames);
        int chunk = System.Math.Min(frames, _scratch.Length / _channels);
        int read = source(_scratch, chunk);
        if (read <= 0) return read;
        System.Array.Copy(_scratch, 0, destination, at * _channels, read * _channels);
        return read;
    }

    private bool Produce(System.Func<float[], int, int> source)
    {
        _outFrames = _outTaken = 0;
        while (_dropFromSource > 0)
        {
            int skip = source(_scratch, System.Math.Min(_dropFromSource, _scratch.Length / _channels));
            if (skip <= 0) break;
            _dropFromSource -= skip;
        }
        if (_dropFromSource > 0) return false;

        // A tail left half played by the 1.0 path is finished unchanged, then the stretch restarts
        // plainly after the skipped frames.
        if (_haveTail && _tailTaken > 0)
        {
            int left = Hop - _tailTaken;
            System.Array.Copy(_tail, _tailTaken * _channels, _out, 0, left * _channels);
            _haveTail = false;
            _tailTaken = 0;
            int owed = System.Math.Max(0, _resume);
            Fill(source, owed);
            _dropFromSource = System.Math.Max(0, owed - _inFrames);
            Consume(System.Math.Min(owed, _inFrames));
            _plain = true;
            _outFrames = left;
            return true;
        }

        // The fraction of each advance is carried in _debt: at Rate 1.3, 1331.2 gives 1331 with
        // 0.2 carried, then 1331.4, until the carry reaches a whole frame and one block takes
        // 1332.
        double wanted = Hop * Rate + _debt;
        int taken = (int)wanted;
        _debt = wanted - taken;
        taken = System.Math.Clamp(taken, 1, MaxHopIn);
        // At least 3328 frames are needed: the largest offset, 2 × Search, plus the new segment
        // and its tail.
        int want = System.Math.Max(Hop + CorrelateOver + 2 * Search, taken);

        Fill(source, want);
        if (_inFrames < want)
        {
            // At the end of the source a pending tail is played as it is.
            if (_sourceDone && _haveTail)
            {
                System.Array.Copy(_tail, 0, _out, 0, Hop * _channels);
                _haveTail = false;
                _plain = true;
                Consume(System.Math.Clamp(_resume, 0, _inFrames));
                _outFrames = Hop;
                return true;
            }
            if (!_sourceDone) return false;
            _plain = true;
            if (_inFrames == 0) return false;
            // Near the end, up to Hop frames are copied unstretched while input is consumed at the
            // rate: at Rate 2 with 300 frames left, 150 are played and all 300 consumed.
            int short_ = System.Math.Min(System.Math.Min((int)(_inFrames / Rate), _inFrames), Hop);
            if (short_ <= 0) { _inFrames = 0; return false; }
            System.Array.Copy(_in, 0, _out, 0, short_ * _channels);
            Consume(System.Math.Max(1, (int)(short_ * Rate)));
            _outFrames = short_;
            return true;
        }

        // The first block copies input directly and keeps the next Hop frames as the tail; _resume
        // is 2 × Hop - taken because the tail ended at 2 × Hop before the advance.
        if (_plain)
        {
            _plain = false;
            _haveTail = false;
            System.Array.Copy(_in, 0, _out, 0, Hop * _channels);
            System.Array.Copy(_in, Hop * _channels, _tail, 0, Hop * _channels);
            _haveTail = true;
            _tailTaken = 0;
            _resume = 2 * Hop - taken;
            MixDownTail();
            Consume(taken);
            _outFrames = Hop;
            return true;
        }

        // Offset counts from the start of held input; Search + BestOffset puts it between 0 and 2
        // × Search.
        int offset = _haveTail ? Search + BestOffset() : Search;
        if (_haveTail)
        {
            // Cross-fade: the tail, which continues the previous block, fades out while the
            // aligned segment fades in.
            for (int i = 0; i < Hop; i++)
            {
                float fadeIn = Window[i];
                float fadeOut = 1f - fadeIn;
                int from = (offset + i) * _channels;
                int outAt = i * _channels;
                for (int ch = 0; ch < _channels; ch++)
                    _out[outAt + ch] = _tail[outAt + ch] * fadeOut + _in[from + ch] * fadeIn;
            }
        }
        else
        {
            System.Array.Copy(_in, offset * _channels, _out, 0, Hop * _channels);
        }
        // The frames after the chosen segment become the next tail, and _resume records where they
        // end once taken frames are consumed.
        System.Array.Copy(_in, (offset + Hop) * _channels, _tail, 0, Hop * _channels);
        _haveTail = true;
        _tailTaken = 0;
        _resume = offset + Hop + Hop - taken;
        MixDownTail();
        Consume(taken);
        _outFrames = Hop;
        return true;
    }

    private void MixDownTail()
    {
        // The alignment compares a single channel, so all channels are summed into one.
        if (_channels == 1)
        {
            System.Array.Copy(_tail, _tailMono, Hop);
            return;
        }
        for (int f = 0; f < Hop; f++)
        {
            int at = f * _channels;
            float sum = 0f;
            for (int c = 0; c < _channels; c++) sum += _tail[at + c];
            _tailMono[f] = sum;
        }
    }

    /// <summary>
    /// Zeroes past the held frames keep stale values out of the scores.
    /// </summary>
    private void MixDownWindow()
    {
        int available = System.Math.Min(_inMono.Length, _inFrames);
        if (_channels == 1)
        {
            System.Array.Copy(_in, _inMono, available);
            for (int i = available; i < _inMono.Length; i++) _inMono[i] = 0f;
            return;
        }
        for (int f = 0; f < available; f++)
        {
            int at = f * _channels;
            float sum = 0f;
            for (int c = 0; c < _channels; c++) sum += _in[at + c];
            _inMono[f] = sum;
        }
        for (int i = available; i < _inMono.Length; i++) _inMono[i] = 0f;
    }

    /// <summary>
    /// 161 coarse candidates at steps of 8 using every fourth frame, then every offset within 8 of
    /// the winner, clamped to ±Search; strict comparison keeps the earlier offset on a tie.
    /// </summary>
    private int BestOffset()
    {
        MixDownWindow();
        int coarse = 0;
        double best = double.NegativeInfinity;
        for (int offset = -Search; offset <= Search; offset += Coarse)
        {
            double score = Score(Search + offset, CoarseStride);
            if (score > best) { best = score; coarse = offset; }
        }

        int low = System.Math.Max(-Search, coarse - Coarse);
        int high = System.Math.Min(Search, coarse + Coarse);
        int fine = coarse;
        best = double.NegativeInfinity;
        for (int offset = low; offset <= high; offset++)
        {
            double score = Score(Search + offset, 1);
            if (score > best) { best = score; fine = offset; }
        }
        return fine;
    }

    /// <summary>Dot product with the tail, divided by the square root of the candidate's
    /// energy, so that a louder stretch does not win merely by being loud.</summary>
    private double Score(int at, int stride)
    {
        double dot = 0;
        double energy = 0;
        for (int j = 0; j < Hop; j += stride)
        {
            float a = _tailMono[j];
            float b = _inMono[at + j];
            dot += a * b;
            energy += b * b;
        }
        // A near-silent or non-numeric candidate scores 0 rather than dividing by almost nothing.
        if (!(energy > 1e-12)) return 0;
        return dot / System.Math.Sqrt(energy);
    }

    /// <summary>
    /// Tops up the input in chunks of at most Hop frames within the buffer; the first empty read
    /// marks the source done, which holds until Reset, SourceResumed or SourceRestarted.
    /// </summary>
    private void Fill(System.Func<float[], int, int> source, int frames)
    {
        int capacity = _in.Length / _channels;
        while (_inFrames < frames && !_sourceDone)
        {
            int want = System.Math.Min(capacity - _inFrames, _scratch.Length / _channels);
            if (want <= 0) break;
            int got = source(_scratch, want);
            if (got <= 0) { _sourceDone = true; break; }
            System.Array.Copy(_scratch, 0, _in, _inFrames * _channels, got * _channels);
            _inFrames += got;
        }
    }

    /// <summary>
    /// Drops frames from the front by shifting the rest down; consuming as many as held or more
    /// empties the buffer.
    /// </summary>
    private void Consume(int frames)
    {
        if (frames >= _inFrames)
        {
            _inFrames = 0;
            return;
        }
        System.Array.Copy(_in, frames * _channels, _in, 0, (_inFrames - frames) * _channels);
        _inFrames -= frames;
    }
}
