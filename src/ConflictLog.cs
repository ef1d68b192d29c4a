namespace ExplorerNative;

/// <summary>
/// Gathers the conflicts of a transfer as they are met, from any thread, and hands them out
/// as <see cref="ConflictOutcomes"/>. Each entry is given as a path and kept as its name,
/// which is what gets said.
/// </summary>
internal sealed class ConflictLog
{
    private readonly object _gate = new();
    private readonly List<string> _overwritten = [];
    private readonly List<string> _skipped = [];
    private readonly List<string> _renamed = [];
    private int _overwrittenCount, _skippedCount, _renamedCount;

    /// <summary>An existing item was replaced by the one arriving.</summary>
    public void Overwritten(string path)
    {
        lock (_gate) Note(_overwritten, ref _overwrittenCount, path);
    }

    /// <summary>An existing item was left alone and the arriving one not brought.</summary>
    public void Skipped(string path)
    {
        lock (_gate) Note(_skipped, ref _skippedCount, path);
    }

    /// <summary>The arriving item was kept under a new name; the path is where it landed.</summary>
    public void Renamed(string path)
    {
        lock (_gate) Note(_renamed, ref _renamedCount, path);
    }

    public int SkippedCount
    {
        get { lock (_gate) return _skippedCount; }
    }

    /// <summary>The conflicts so far. Later entries do not change a snapshot already taken.</summary>
    public ConflictOutcomes Snapshot()
    {
        lock (_gate)
        {
            return new ConflictOutcomes(_overwrittenCount, _skippedCount, _renamedCount,
                _overwritten.ToArray(), _skipped.ToArray(), _renamed.ToArray());
        }
    }

    private static void Note(List<string> names, ref int count, string path)
    {
        count++;
        // Past the first few only the count grows, so a transfer of a million clashes keeps a
        // short list.
        if (names.Count >= ConflictOutcomes.NamesKept) return;
        // A folder path with a trailing separator still gives its own name.
        var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        names.Add(string.IsNullOrEmpty(name) ? path : name);
    }
}
