#nullable disable
namespace ExplorerNative;
using System.Runtime;
using System.Runtime.InteropServices;

/// Hands memory back after a stretch of work that freed a lot of it.
/// Once the freed total passes a threshold, a full compacting collection runs on a timer
/// a short while later.
static class MemoryGiveBack
{
    const long Mb        = 1024L * 1024;
    const int  Forced    = 2;                          // generation 2: a full collection

    static readonly object Gate = new();
    static long   _freed;
    static int    _collections;
    static System.Threading.Timer _timer;

    internal static int  Collections => Volatile.Read(ref _collections);
    internal static long AboveBytes  { get; set; } = 64 * Mb;
    internal static TimeSpan After   { get; set; } = TimeSpan.FromSeconds(2);

    /// Known trade-off, accepted: under unbroken work that keeps freeing without pause, the
    /// timer is pushed back each time, so the collection waits for work to stop.
    public static void Freed(long bytes)
    {
        if (bytes <= 0) return;
        // Interlocked.Add returns the new total; below the threshold no timer is touched.
        if (Interlocked.Add(ref _freed, bytes) < AboveBytes) return;

        lock (Gate)
        {
            // Created once under the lock so that racing calls share one timer.
            _timer ??= new System.Threading.Timer(_ => Run());
            // The infinite period makes it fire once, and each call resets the due time.
            _timer.Change(After, Timeout.InfiniteTimeSpan);
        }
    }

    static void Run()
    {
        // The total is zeroed before collecting, so frees during the collection count toward the
        // next round.
        if (Interlocked.Exchange(ref _freed, 0) < AboveBytes) return;
        Collect();
    }

    public static void Collect()
    {
        try
        {
            // CompactOnce goes back to the default after the next blocking full collection.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            // Aggressive mode needs generation 2 with blocking and compacting both set.
            GC.Collect(Forced, GCCollectionMode.Aggressive, blocking: true, compacting: true);
            // Counts only collections that returned without throwing.
            Interlocked.Increment(ref _collections);
        }
        catch { }

        // The keyboard hook holds memory of its own that the collection does not reach,
        // so it is refreshed as well.
        WinKeyHook.Refresh();
    }
}
