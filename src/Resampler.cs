namespace ExplorerNative;

/// <summary>
/// Changes the rate of interleaved sound by cubic interpolation: Ratio source frames are taken for
/// each frame made, so a ratio above 1 raises the pitch and shortens the sound. Going down in rate
/// (a ratio above 1) first takes away what the lower rate cannot hold, with a fourth-order
/// low-pass (two biquads) at 0.45 of the new rate.
/// </summary>
internal sealed class Resampler
{
    private static readonly double[] Q = [0.54119610, 1.30656296];

    private readonly int _channels;
    private float[] _buffer;
    private int _have;
    private double _position;
    private readonly double[] _lowPass;
    private readonly double[] _sections = new double[10];
    private bool _filtering;
    private double _designed = double.NaN;

    public Resampler(int channels)
    {
        _channels = Math.Max(1, channels);
        _buffer = new float[16384 * _channels];
        _lowPass = new double[_channels * 4];
    }

    /// <summary>Source frames taken for each frame made.</summary>
    public double Ratio { get; set; } = 1;

    /// <summary>Frames fed and not yet used up.</summary>
    public double Held => Math.Max(0, _have - _position);

    public void Reset()
    {
        _have = 0;
        _position = 0;
        Array.Clear(_lowPass);
    }

    private void Design(double ratio)
    {
        if (!(ratio > 1.0001))
        {
            if (_filtering) { _filtering = false; Array.Clear(_lowPass); }
            _designed = double.NaN;
            return;
        }
        if (_filtering && Math.Abs(ratio - _designed) < 1e-9) return;
        _designed = ratio;
        _filtering = true;
        // The cutoff as a share of the source rate: 0.45 of the rate being made, at most 0.49.
        double cutoff = Math.Min(0.45 / ratio, 0.49);
        double w0 = 2 * Math.PI * cutoff, cos = Math.Cos(w0), sin = Math.Sin(w0);
        for (int n = 0; n < 2; n++)
        {
            double alpha = sin / (2 * Q[n]), a0 = 1 + alpha;
            _sections[n * 5] = (1 - cos) / 2 / a0;
            _sections[n * 5 + 1] = (1 - cos) / a0;
            _sections[n * 5 + 2] = (1 - cos) / 2 / a0;
            _sections[n * 5 + 3] = -2 * cos / a0;
            _sections[n * 5 + 4] = (1 - alpha) / a0;
        }
    }

    private void Filter(float[] block, int frames)
    {
        for (int n = 0; n < 2; n++)
        {
            double b0 = _sections[n * 5], b1 = _sections[n * 5 + 1], b2 = _sections[n * 5 + 2], a1 = _sections[n * 5 + 3], a2 = _sections[n * 5 + 4];
            for (int c = 0; c < _channels; c++)
            {
                int state = (c * 2 + n) * 2;
                double s1 = _lowPass[state], s2 = _lowPass[state + 1];
                for (int f = 0; f < frames; f++)
                {
                    int i = f * _channels + c;
                    double x = block[i], y = b0 * x + s1;
                    s1 = b1 * x - a1 * y + s2;
                    s2 = b2 * x - a2 * y;
                    block[i] = (float)y;
                }
                _lowPass[state] = double.IsFinite(s1) && Math.Abs(s1) >= 1e-20 ? s1 : 0;
                _lowPass[state + 1] = double.IsFinite(s2) && Math.Abs(s2) >= 1e-20 ? s2 : 0;
            }
        }
    }

    /// <summary>Takes frames in; the block may be filtered where it lies.</summary>
    public void Feed(float[] block, int frames)
    {
        Design(Ratio);
        // What has been passed is let go, keeping one frame behind the read point for the curve.
        int keepFrom = (int)Math.Floor(_position) - 1;
        if (keepFrom > 1)
        {
            int keep = _have - keepFrom;
            if (keep > 0) Array.Copy(_buffer, keepFrom * _channels, _buffer, 0, keep * _channels);
            _have = Math.Max(0, keep);
            _position -= keepFrom;
        }
        if (_filtering) Filter(block, frames);
        if (_buffer.Length < (_have + frames) * _channels)
            Array.Resize(ref _buffer, (_have + frames) * 2 * _channels);
        Array.Copy(block, 0, _buffer, _have * _channels, frames * _channels);
        _have += frames;
    }

    /// <summary>How many frames can be made from what has been fed.</summary>
    public int Available => Math.Max(0, (int)Math.Floor((_have - 3 - _position) / Ratio));

    public int Read(float[] destination, int frames)
    {
        int made = 0;
        while (made < frames)
        {
            int at = (int)Math.Floor(_position);
            if (at + 2 >= _have) break;
            double t = _position - at;
            for (int c = 0; c < _channels; c++)
            {
                double p0 = _buffer[Math.Max(0, at - 1) * _channels + c], p1 = _buffer[at * _channels + c],
                    p2 = _buffer[(at + 1) * _channels + c], p3 = _buffer[(at + 2) * _channels + c];
                double a = 0.5 * (-p0 + 3 * p1 - 3 * p2 + p3), b = 0.5 * (2 * p0 - 5 * p1 + 4 * p2 - p3), d = 0.5 * (-p0 + p2);
                destination[made * _channels + c] = (float)(((a * t + b) * t + d) * t + p1);
            }
            _position += Ratio;
            made++;
        }
        return made;
    }
}
