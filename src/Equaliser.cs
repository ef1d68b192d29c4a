/*
 * Applies twenty biquad filters in turn to interleaved float samples in place, with separate
 * filter memory for each band and channel. Process moves each band's current level a step toward
 * the level asked for. When any level moved, Design recomputes every band's five normalised
 * coefficients from the current levels before the samples are filtered. A band at 0 dB, or a
 * peaking band too near half the sample rate, is set to pass sound unchanged and is skipped.
 * Turning the filter off wipes the memory.
 */
namespace ExplorerNative;

/// <summary>
/// Twenty tone controls, each ±24 decibels: a low shelf, eighteen peaking bands (Q 2) and a high
/// shelf. A band moved glides to its new level over about twenty milliseconds, so a change is
/// never a click.
/// </summary>
internal sealed class Equaliser
{
    public const int Bands = 20;

    /// <summary>The centre of each band, in hertz.</summary>
    public static readonly int[] Frequencies = [32, 45, 63, 90, 125, 180, 250, 355, 500, 710, 1000, 1400, 2000, 2800, 4000, 5600, 8000, 11200, 16000, 20000];

    private readonly int _rate, _channels;
    private readonly double[] _current = new double[Bands];
    /// <summary>
    /// Five numbers per band: b0, b1, b2, a1 and a2, all already divided by a0; 1, 0, 0, 0, 0 means
    /// the band passes sound unchanged.
    /// </summary>
    private readonly double[] _coefficients = new double[Bands * 5];
    /// <summary>
    /// Two delay values per band and channel, at (band × channels + channel) × 2, carried from one
    /// call to the next.
    /// </summary>
    private readonly double[] _state;
    /// <summary>
    /// Set whenever a level moves, so coefficients are recomputed only then.
    /// </summary>
    private bool _stale = true;

    public Equaliser(int sampleRate, int channels)
    {
        _rate = sampleRate;
        // At least one channel, so the state array and the frame stride are never zero.
        _channels = Math.Max(1, channels);
        _state = new double[Bands * _channels * 2];
        // Every band starts as a pass-through.
        for (int b = 0; b < Bands; b++) _coefficients[b * 5] = 1;
    }

    /// <summary>The level each band is at now, in decibels.</summary>
    public IReadOnlyList<double> Current => _current;

    /// <summary>Filters the frames where they lie; with on false, nothing is done and the filters rest.</summary>
    public void Process(float[] io, int frames, bool on, IReadOnlyList<int>? levels)
    {
        // Clearing the memory means no ringing left from earlier sound is mixed in when the filter
        // is turned back on; the current levels keep their values.
        if (!on) { Array.Clear(_state); return; }
        bool flat = true;
        for (int b = 0; b < Bands; b++)
            if (Level(levels, b) != 0 || _current[b] != 0) { flat = false; break; }
        // With every band asked for 0 dB and already at 0 dB, the sound and the filters are left
        // alone.
        if (flat) return;
        // A one-pole glide with a 20 ms time constant, scaled by the block length: at 48000 Hz a
        // 480-frame block covers 1 − e^−0.5 ≈ 0.39 of the remaining distance, so the glide keeps
        // the same speed whatever the block size.
        double step = Math.Min(1, 1 - Math.Exp(-frames / (0.02 * _rate)));
        for (int b = 0; b < Bands; b++)
        {
            double target = Math.Clamp(Level(levels, b), -24, 24), now = _current[b];
            if (now == target) continue;
            double next = now + (target - now) * step;
            // Snaps the last thousandth of a decibel, since an exponential approach never lands on
            // the target and would keep the coefficients being recomputed.
            if (Math.Abs(target - next) < 0.001) next = target;
            _current[b] = next;
            _stale = true;
        }
        if (_stale) Design();
        for (int b = 0; b < Bands; b++)
        {
            int c0 = b * 5;
            double b0 = _coefficients[c0], b1 = _coefficients[c0 + 1], b2 = _coefficients[c0 + 2], a1 = _coefficients[c0 + 3], a2 = _coefficients[c0 + 4];
            if (b0 == 1 && b1 == 0 && b2 == 0 && a1 == 0 && a2 == 0) continue;
            for (int c = 0; c < _channels; c++)
            {
                int s = (b * _channels + c) * 2;
                double s1 = _state[s], s2 = _state[s + 1];
                for (int f = 0; f < frames; f++)
                {
                    int i = f * _channels + c;
                    // Transposed direct form II: each output uses the two carried values, which
                    // are then updated from this input and output.
                    double x = io[i], y = b0 * x + s1;
                    s1 = b1 * x - a1 * y + s2;
                    s2 = b2 * x - a2 * y;
                    io[i] = (float)y;
                }
                // A value that is not finite or is below 1e-20 is stored as zero, so a blow-up
                // does not last and tiny decaying values do not linger.
                _state[s] = double.IsFinite(s1) && Math.Abs(s1) >= 1e-20 ? s1 : 0;
                _state[s + 1] = double.IsFinite(s2) && Math.Abs(s2) >= 1e-20 ? s2 : 0;
            }
        }
    }

    /// <summary>
    /// A level missing from the list, or a null list, counts as 0 dB.
    /// </summary>
    private static int Level(IReadOnlyList<int>? levels, int band) => levels is not null && band < levels.Count ? levels[band] : 0;

    private void Design()
    {
        _stale = false;
        // Peaking bands at or above 45% of the sample rate are not built: at 32000 Hz the limit is
        // 14400, so the 16000 Hz band passes through.
        double limit = _rate * 0.45;
        for (int b = 0; b < Bands; b++)
        {
            int at = b * 5;
            double db = _current[b];
            bool low = b == 0, high = b == Bands - 1;
            double frequency = Frequencies[b];
            // A shelf's corner goes between the two bands, not on the band.
            if (low) frequency = Math.Sqrt(frequency * Frequencies[1]);
            // The high shelf's corner is √(20000 × 16000) ≈ 17889 Hz, pulled down to the limit at
            // low rates; the low shelf's is √(32 × 45) ≈ 37.9 Hz.
            if (high) frequency = Math.Min(Math.Sqrt(frequency * Frequencies[Bands - 2]), limit);
            if (db == 0 || (!low && !high && frequency >= limit))
            {
                _coefficients[at] = 1;
                _coefficients[at + 1] = _coefficients[at + 2] = _coefficients[at + 3] = _coefficients[at + 4] = 0;
                // Clearing this band's memory lets it start from rest when it is built again.
                for (int c = 0; c < _channels; c++) _state[(b * _channels + c) * 2] = _state[(b * _channels + c) * 2 + 1] = 0;
                continue;
            }
            // a is the square root of the linear gain, so +12 dB gives a ≈ 2.0; w0 is the corner
            // or centre as an angle per sample.
            double a = Math.Pow(10, db / 40), w0 = 2 * Math.PI * frequency / _rate, cos = Math.Cos(w0), sin = Math.Sin(w0);
            double b0, b1, b2, a0, a1, a2;
            if (low || high)
            {
                // Both shelves use a fixed slope term of √2.
                double alpha = sin / 2 * Math.Sqrt(2), beta = 2 * Math.Sqrt(a) * alpha;
                if (low)
                {
                    b0 = a * ((a + 1) - (a - 1) * cos + beta);
                    b1 = 2 * a * ((a - 1) - (a + 1) * cos);
                    b2 = a * ((a + 1) - (a - 1) * cos - beta);
                    a0 = (a + 1) + (a - 1) * cos + beta;
                    a1 = -2 * ((a - 1) + (a + 1) * cos);
                    a2 = (a + 1) + (a - 1) * cos - beta;
                }
                else
                {
                    b0 = a * ((a + 1) + (a - 1) * cos + beta);
                    b1 = -2 * a * ((a - 1) + (a + 1) * cos);
                    b2 = a * ((a + 1) + (a - 1) * cos - beta);
                    a0 = (a + 1) - (a - 1) * cos + beta;
                    a1 = 2 * ((a - 1) - (a + 1) * cos);
                    a2 = (a + 1) - (a - 1) * cos - beta;
                }
            }
            else
            {
                // Q is 2 here.
                double alpha = sin / (2 * 2.0);
                // At the centre frequency the gain works out to a², the full db decibels.
                b0 = 1 + alpha * a; b1 = -2 * cos; b2 = 1 - alpha * a;
                a0 = 1 + alpha / a; a1 = -2 * cos; a2 = 1 - alpha / a;
            }
            // Dividing by a0 leaves a0 as 1, which lets Process read only five numbers.
            _coefficients[at] = b0 / a0; _coefficients[at + 1] = b1 / a0; _coefficients[at + 2] = b2 / a0;
            _coefficients[at + 3] = a1 / a0; _coefficients[at + 4] = a2 / a0;
        }
    }
}
