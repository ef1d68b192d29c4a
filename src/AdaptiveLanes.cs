namespace ExplorerNative;

// Adjusts how many transfers run at once. Each fast finish counts toward a
// step up: after as many fast finishes in a row as the current limit, the
// limit grows by one. A slow finish resets the count and steps the limit
// down, never below the minimum.
internal sealed class AdaptiveLanes
{
    private readonly SemaphoreSlim _gate;
    private readonly object _lock = new();
    private readonly int _min, _max;
    private int _limit;
    private int _good;

    public AdaptiveLanes(int start, int min, int max)
    {
        _min = Math.Max(1, min);
        _max = Math.Max(_min, max);
        _limit = Math.Clamp(start, _min, _max);
        // The semaphore's ceiling is _max, so releasing the extra permit can never overflow it.
        _gate = new SemaphoreSlim(_limit, _max);
    }

    public int Limit { get { lock (_lock) return _limit; } }

    public Task EnterAsync(CancellationToken token) => _gate.WaitAsync(token);

    // Leave hands the caller's permit back. Stepping down keeps that permit
    // out of the pool; stepping up adds one more beside it.
    public void Leave(bool fast)
    {
        lock (_lock)
        {
            if (fast)
            {
                // Needs as many fast finishes in a row as the current limit: at limit 4, the
                // fourth fast finish raises it to 5 and releases an extra permit.
                if (++_good >= _limit && _limit < _max) { _limit++; _good = 0; _gate.Release(); }
            }
            else
            {
                _good = 0;
                // Returning here withholds the caller's permit, so one fewer transfer can run.
                if (_limit > _min) { _limit--; return; }
            }
        }
        _gate.Release();
    }
}
