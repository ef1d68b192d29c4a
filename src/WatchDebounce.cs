namespace ExplorerNative;

/// <summary>
/// One pane's folder changes, held until the folder has been quiet for a moment. Changed files
/// are kept by path so their rows can be patched in place; anything else (an arrival, a removal,
/// a rename, lost events, or more paths than are worth probing one by one) asks for the whole
/// folder to be read again. It keeps no timer: every call passes the clock, and the owner asks
/// <see cref="DueIn"/> when to come back. Watcher threads and the UI thread share it.
/// </summary>
internal sealed class WatchDebounce
{
    /// <summary>How long the folder must be quiet before the changes are taken.</summary>
    public const int QuietMilliseconds = 300;

    /// <summary>A folder that never goes quiet is still read again this long after its first change.</summary>
    public const int LongestWaitMilliseconds = 2000;

    /// <summary>More changed paths than this are read faster as a whole folder.</summary>
    public const int MostPaths = 64;

    private readonly object _gate = new();
    private readonly List<string> _paths = new();
    private readonly HashSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);
    private bool _full;
    private long _firstAt;
    private long _lastAt;

    private bool PendingLocked => _full || _paths.Count > 0;

    /// <summary>Whether any change is waiting to be taken.</summary>
    public bool Pending
    {
        get { lock (_gate) return PendingLocked; }
    }

    /// <summary>Something changed in the folder, what is not known: the folder is read again.</summary>
    public void Note(long now) => Reload(now);

    /// <summary>
    /// The folder must be read again in full. True when this is news — nothing was waiting, or only
    /// paths were — so the owner should schedule a check; later calls only stretch the quiet period.
    /// </summary>
    public bool Reload(long now)
    {
        lock (_gate)
        {
            bool wasPending = PendingLocked;
            bool news = !_full;
            Stamp(now, wasPending);
            _full = true;
            _paths.Clear();
            _seen.Clear();
            return news;
        }
    }

    /// <summary>
    /// One file's contents or details changed. True when nothing was waiting before (the owner
    /// schedules a check), or when the paths passed <see cref="MostPaths"/> and this became a full
    /// read.
    /// </summary>
    public bool Changed(string path, long now)
    {
        lock (_gate)
        {
            bool wasPending = PendingLocked;
            Stamp(now, wasPending);
            if (_full) return false;
            if (_seen.Add(path))
            {
                if (_paths.Count >= MostPaths)
                {
                    _full = true;
                    _paths.Clear();
                    _seen.Clear();
                    return true;
                }
                _paths.Add(path);
            }
            return !wasPending;
        }
    }

    private void Stamp(long now, bool wasPending)
    {
        if (!wasPending) _firstAt = now;
        _lastAt = now;
    }

    /// <summary>
    /// Milliseconds until the changes may be taken: 0 when they may be now, -1 when nothing is
    /// waiting. The wait is the quiet period after the last change, but never more than
    /// <see cref="LongestWaitMilliseconds"/> after the first.
    /// </summary>
    public int DueIn(long now)
    {
        lock (_gate)
        {
            if (!PendingLocked) return -1;
            long due = Math.Min(_lastAt + QuietMilliseconds, _firstAt + LongestWaitMilliseconds);
            return (int)Math.Clamp(due - now, 0, int.MaxValue);
        }
    }

    /// <summary>
    /// What is waiting, and nothing is waiting afterwards. With Full set the paths are empty:
    /// reading the folder covers them.
    /// </summary>
    public (bool Full, List<string> Paths) Take()
    {
        lock (_gate)
        {
            var taken = (_full, _full ? new List<string>() : new List<string>(_paths));
            ClearLocked();
            return taken;
        }
    }

    /// <summary>Forgets everything waiting, as when the pane leaves the folder.</summary>
    public void Clear()
    {
        lock (_gate) ClearLocked();
    }

    private void ClearLocked()
    {
        _full = false;
        _paths.Clear();
        _seen.Clear();
        _firstAt = _lastAt = 0;
    }
}
