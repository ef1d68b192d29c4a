using System.Net;

namespace ExplorerNative;

/// <summary>
/// Wrong passwords counted per address across a whole share rather than per connection, so a
/// fresh connection does not bring fresh tries. An address that gets too many wrong within a while
/// is turned away for a few minutes.
/// </summary>
internal sealed class SignInThrottle
{
    /// <summary>Wrong passwords from one address, within <see cref="Window"/>, that turn it away.</summary>
    internal const int MaxWrong = 10;

    /// <summary>How long wrong passwords are remembered for.</summary>
    internal static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

    /// <summary>How long an address is turned away for.</summary>
    internal static readonly TimeSpan BlockFor = TimeSpan.FromMinutes(5);

    /// <summary>The same pause on every try, right or wrong.</summary>
    internal static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(500);

    // Past this many addresses, the ones that no longer count for anything are forgotten.
    private const int MaxAddresses = 4096;

    private sealed class Tries
    {
        public int Wrong;
        public DateTimeOffset First;
        public DateTimeOffset BlockedUntil;
    }

    private readonly TimeProvider _clock;
    private readonly object _gate = new();
    private readonly Dictionary<IPAddress, Tries> _tries = new();

    /// <param name="clock">The clock the window and the block run on; null for the real one.</param>
    public SignInThrottle(TimeProvider? clock)
    {
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>Whether the address is turned away now.</summary>
    public bool IsBlocked(IPAddress from)
    {
        lock (_gate)
            return _tries.TryGetValue(from, out var t) && t.BlockedUntil > _clock.GetUtcNow();
    }

    /// <summary>Waits the same while on every try, so the time taken says nothing about the answer.</summary>
    public void Slow() => Thread.Sleep(Pause);

    /// <summary>A right password forgets the address's wrong ones.</summary>
    public void Succeeded(IPAddress from)
    {
        lock (_gate)
        {
            // An address turned away stays turned away until its time is up.
            if (_tries.TryGetValue(from, out var t) && t.BlockedUntil <= _clock.GetUtcNow())
                _tries.Remove(from);
        }
    }

    /// <summary>Counts a wrong password. True when the address is now turned away, which this one
    /// may have just brought about.</summary>
    public bool Failed(IPAddress from)
    {
        lock (_gate)
        {
            var now = _clock.GetUtcNow();
            if (!_tries.TryGetValue(from, out var t))
            {
                if (_tries.Count >= MaxAddresses) Forget(now);
                t = new Tries { First = now };
                _tries[from] = t;
            }
            else if (t.BlockedUntil <= now && (t.BlockedUntil != default || t.First + Window <= now))
            {
                // A block that is over, or a window that has passed: counting starts again.
                t.Wrong = 0;
                t.First = now;
                t.BlockedUntil = default;
            }
            if (t.BlockedUntil > now) return true;
            t.Wrong++;
            if (t.Wrong >= MaxWrong)
            {
                t.BlockedUntil = now + BlockFor;
                return true;
            }
            return false;
        }
    }

    // Drops every address that is neither turned away nor within its window.
    private void Forget(DateTimeOffset now)
    {
        foreach (var (address, t) in _tries.ToList())
            if (t.BlockedUntil <= now && t.First + Window <= now)
                _tries.Remove(address);
    }
}
