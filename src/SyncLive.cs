using System.Runtime.CompilerServices;

namespace ExplorerNative;

/// <summary>Live transfer speed and per-file progress for one sync run. This
/// class gives the reported byte counts a clock and draw order. Thread-safe:
/// transfers add bytes from any worker thread while the form reads from its
/// timer.</summary>
internal sealed class SyncLive
{
    internal const long WindowMs = 5000;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _active = new(StringComparer.Ordinal);

    // Rolling window of cumulative per-direction bytes, newest last. Speed is
    // computed over the whole window, not the last samples: a reading may be
    // taken just as a chunk starts moving, and per-chunk rates would then
    // spike wildly on tiny intervals over the same byte count.
    private readonly Queue<(long At, long Up, long Down)> _samples = new();
    private long _up;
    private long _down;
    /// <summary>
    /// Starts at MinValue so the first Add or End always takes a sample.
    /// </summary>
    private long _lastSample = long.MinValue;

    public void Begin(string path, bool up, long size, long now)
    {
        lock (_gate) _active[path] = new Entry { Up = up, Size = size, Started = now };
    }

    public void Add(string path, bool up, long bytes, long now)
    {
        lock (_gate)
        {
            Sample(now, force: false);
            if (_active.TryGetValue(path, out var e))
                e.Done = Math.Min(e.Size, e.Done + bytes);
            if (up) _up += bytes; else _down += bytes;
        }
    }

    public void End(string path, long now)
    {
        lock (_gate)
        {
            // Removed before sampling, so a finished file's bytes still count toward speed but it
            // no longer appears among moving files.
            _active.Remove(path);
            Sample(now, force: false);
        }
    }

    public Snapshot Read(long now)
    {
        lock (_gate)
        {
            Sample(now, force: true);
            var (t0, up0, down0) = _samples.Peek();
            // Floor of one second keeps a rate from blowing up right after the first sample: 3000
            // bytes read 200 ms in reports 3000/s, not 15000/s.
            double sec = Math.Max(1000, now - t0) / 1000.0;
            // Calm first: the ones that started longest ago.
            var moving = _active.OrderBy(e => e.Value.Started)
                .Select(e => new Moving(e.Key, e.Value.Up, e.Value.Done, e.Value.Size))
                .ToList();
            return new Snapshot((long)((_up - up0) / sec), (long)((_down - down0) / sec), moving);
        }
    }

    private void Sample(long now, bool force = false)
    {
        // Unforced samples are at most one per 250 ms, which keeps the queue to about twenty
        // entries over the 5 s window.
        if (force || now - _lastSample >= 250)
        {
            _samples.Enqueue((now, _up, _down));
            _lastSample = now;
        }
        // Always keep at least one sample for a reading to measure from.
        while (_samples.Count > 1 && now - _samples.Peek().At > WindowMs)
            _samples.Dequeue();
    }

    private sealed class Entry { public bool Up; public long Done, Size, Started; }

    internal sealed record Moving(string Path, bool Up, long Done, long Size);
    internal sealed record Snapshot(long UpPerSecond, long DownPerSecond, IReadOnlyList<Moving> Files);
}
