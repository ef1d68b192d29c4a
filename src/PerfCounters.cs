namespace ExplorerNative;

/// <summary>
/// Places in the list's hot paths where timings can be counted. Counting is off in this build:
/// every call does nothing, and <see cref="Enabled"/> keeps callers from reading the clock.
/// </summary>
internal static class PerfCounters
{
    public static bool Enabled { get; } = false;

    /// <summary>The virtual list asked for a row.</summary>
    public static void RetrieveCall() { }

    /// <summary>The row asked for was already built.</summary>
    public static void CacheHit() { }

    /// <summary>A row was built, in Stopwatch ticks.</summary>
    public static void ItemBuilt(long ticks) { }

    public static void StatusUpdate() { }

    public static void KeyDown() { }

    public static void RowSpoken() { }

    public static void SelectionChange() { }
}
