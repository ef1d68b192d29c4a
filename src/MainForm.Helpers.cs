/*
 * Small helper classes nested in the form that each hold the state one callback, event handler or
 * background step needs. They cover progressive folder loading, file-watcher and folder-size
 * invalidation, drive rows, the sort menu, typed-path resolution and transfer progress. Most keep
 * a pane plus a navigation id or watch generation taken when the work began. Comparing that with
 * the pane's current value lets work from a superseded load or watcher be dropped. Counters
 * touched from other threads are read and updated with Interlocked or Volatile.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.IO.Enumeration;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace ExplorerNative;

public sealed partial class MainForm : Form
{
    private sealed partial class ProgressiveLoad
    {
        /// <summary>
        /// With progressive loading off, this just awaits the producer. Otherwise it races the
        /// producer against a delay: first FirstShowMilliseconds, then RefreshMilliseconds on each
        /// later pass. When the delay wins, the rows gathered so far are shown and it loops until
        /// the producer finishes.
        /// </summary>
        public async Task<List<Entry>> Run(Task<List<Entry>> producing)
        {
            if (!_enabled)
                return await producing;
            var wait = FirstShowMilliseconds;
            for (;;)
            {
                // If the token is cancelled, WhenAny returns the cancelled delay task rather than
                // throwing, so the next line is what turns cancellation into an exception.
                if (await Task.WhenAny(producing, Task.Delay(wait, _token)) == producing)
                    return await producing;
                _token.ThrowIfCancellationRequested();
                // A disposed form gets the same cancellation exception, so no rows are shown on a
                // closed window.
                if (_form.IsDisposed)
                    throw new OperationCanceledException();
                ShowArrived();
                wait = RefreshMilliseconds;
            }
        }
    }

    /// <summary>
    /// Carries one folder load's inputs so callbacks can check whether the load still matters and
    /// can feed partial pages into the progressive loader.
    /// </summary>
    private sealed class LoadState
    {
        public Pane pane = null!;
        public CancellationToken token;
        public string path = null!;
        public string? preferPath;
        public MainForm form = null!;
        public int navigation;
        public ProgressiveLoad? partial;
        public string? previousRow;
        public Action<IReadOnlyList<DrivePlaced>>? drivePageHandler;

        /// <summary>
        /// Stale once the pane has started a newer navigation than the one captured when this load
        /// began.
        /// </summary>
        public bool IsStale() => !(pane.NavigationId == navigation);

        /// <summary>
        /// Returns false until the progressive loader has shown rows, or when the load is
        /// cancelled; otherwise it records the path as loaded and seeds a selection.
        /// </summary>
        public bool ShowFirstRows()
        {
            if (!partial!.Shown || token.IsCancellationRequested)
                return false;
            pane.LastLoadedPath = path;
            // Only chooses a row when none is current, so a selection already made is kept.
            if (CurrentIndex(pane) < 0 && pane.Entries.Count > 0)
            {
                // Falls back to row 0 when there is no preferred path or it is not among the
                // loaded entries.
                int first = preferPath != null && pane.IndexByPath.TryGetValue(preferPath, out int at) ? at : 0;
                form.SelectIndex(pane, first);
                // Focus moves only for the active pane; a background pane gets its selection
                // without taking focus.
                if (pane == form.Active)
                    form.FocusListAndRow(pane, true);
            }
            return true;
        }

        public void OfferPage(IReadOnlyList<DrivePlaced> page)
        {
            // Each page item becomes an entry under the folder being loaded, e.g. path "C:\x" and
            // name "a" give "C:\x\a".
            var entries = new List<Entry>(page.Count);
            foreach (var p in page)
                entries.Add(new Entry(Path.Combine(path, p.Name), p.Name, p.IsFolder, p.Size, p.Modified));
            partial!.Offer(entries);
        }
        public bool IsPreviousRow(Entry e) => string.Equals(e.Path, previousRow, StringComparison.OrdinalIgnoreCase);
    }
    private sealed class WatchHandlers
    {
        public Pane pane = null!;
        public int generation;
        public MainForm form = null!;

        /// <summary>
        /// Volatile read because watcher events arrive off the UI thread; handlers left from an
        /// older watcher fail this check after the pane's generation moves on.
        /// </summary>
        public bool IsCurrent() => Volatile.Read(ref pane.WatchGeneration) == generation;
        public void OnReload(object? a, EventArgs __) { if (IsCurrent() && pane.Debounce.Reload(Environment.TickCount64)) form.WakeWatch(); }
        public void OnChanged(object a, FileSystemEventArgs e) { if (IsCurrent() && pane.Debounce.Changed(NameRules.PlainPath(e.FullPath), Environment.TickCount64)) form.WakeWatch(); }
        public void OnError(object? s, ErrorEventArgs e)
        {
            // A buffer overflow only means events were lost, so it just forces a reload; any other
            // error also marks the watcher dead and stamps when that happened.
            if (IsCurrent() && e.GetException() is not InternalBufferOverflowException)
            { Interlocked.Exchange(ref pane.WatchDiedAt, Environment.TickCount64); pane.WatchDead = true; }
            // Every error, dead or not, goes through the reload path, which repeats the generation
            // check.
            OnReload(s, e);
        }
    }
    private sealed class SizeWatchHandlers
    {
        public string path = null!;
        public Pane pane = null!;
        public Func<bool> current = null!;
        public MainForm form = null!;

        public void Invalidate(string full)
        {
            // Ignores empty paths and events from a watcher that is no longer current.
            if (string.IsNullOrEmpty(full) || !current()) return;
            string plainPath = NameRules.PlainPath(full);
            form._folderSizes.Forget(plainPath);
            // The cached size is always dropped; marking a row for re-measuring happens only in
            // automatic mode.
            if (form._settings.FolderSizes != FolderSizeMode.Automatic) return;
            string rel;
            try { rel = Path.GetRelativePath(path, plainPath); } catch { return; }
            // Only the first folder below the watched path is marked. With path "C:\data" and a
            // change at "C:\data\photos\2020\a.jpg", rel is "photos\2020\a.jpg" and
            // "C:\data\photos" is marked.
            int slash = rel.IndexOf('\\');
            // A file directly in the watched folder (no separator, e.g. "a.jpg") and paths outside
            // it ("..") mark nothing.
            if (slash <= 0 || rel.StartsWith("..", StringComparison.Ordinal)) return;
            pane.SizeDirty[Path.Combine(path, rel[..slash])] = 0;
        }
        public void OnCreated(object a, FileSystemEventArgs e) => Invalidate(e.FullPath);
        public void OnChanged(object a, FileSystemEventArgs e) => Invalidate(e.FullPath);
        public void OnDeleted(object s, FileSystemEventArgs e) => Invalidate(e.FullPath);
        /// <summary>
        /// A rename touches both the old and the new location.
        /// </summary>
        public void OnRenamed(object? s, RenamedEventArgs e) { Invalidate(e.OldFullPath); Invalidate(e.FullPath); }
        public void OnError(object? a, ErrorEventArgs e)
        {
            if (!current()) return;
            if (e.GetException() is not InternalBufferOverflowException)
            { Interlocked.Exchange(ref pane.WatchDiedAt, Environment.TickCount64); pane.WatchDead = true; }
            // After an error any change may have been missed, so the whole folder's cached size is
            // forgotten and, in automatic mode, every row is flagged.
            form._folderSizes.Forget(path);
            if (form._settings.FolderSizes == FolderSizeMode.Automatic) pane.SizeAllDirty = true;
        }
    }
    private sealed class SizeWalkCheck
    {
        public Pane pane = null!;
        public long now;

        /// <summary>
        /// A folder never walked is due at once. Otherwise the wait is ten times the last walk's
        /// duration, clamped to 8000–300000: a walk of 2000 waits 20000, one of 100 waits 8000, one
        /// of 60000 waits 300000.
        /// </summary>
        public bool IsDue(string folder) => !pane.SizeWalks.TryGetValue(folder, out var walk) || now - walk.WalkedAt >= Math.Clamp(walk.WalkMs * 10L, 8000L, 300000L);
    }
    private sealed class DriveRowUpdate
    {
        public Pane pane = null!;
        public DriveInfo drive = null!;
        public string free = null!, size = null!;

        public void Apply()
        {
            // Does nothing once the pane has left the drives list, since the row no longer exists.
            if (pane.CurrentPath != DrivesPath) return;
            for (int i = 0; i < pane.Entries.Count; i++)
                if (string.Equals(pane.Entries[i].Path, drive.Name, StringComparison.OrdinalIgnoreCase))
                {
                    pane.Entries[i].DisplayOverride = DriveRowName(drive.Name, free);
                    pane.Entries[i].SizeOverride = size;
                    // The row's cached item is evicted so the new name and size are drawn;
                    // redrawing needs a created handle, and the loop stops at the first matching
                    // drive.
                    EvictItem(pane, i);
                    if (pane.List.IsHandleCreated)
                        pane.List.RedrawItems(i, i, true);
                    break;
                }
        }
    }
    private sealed class DriveLoad
    {
        public GoogleDrive? drive;
        public LoadState load = null!;

        public List<Entry> Enumerate()
        {
            // The page handler is created once and kept on the load, so later calls reuse the same
            // delegate; it builds entries the same way OfferPage does.
            if (drive != null)
                drive.Populate(load.path, load.drivePageHandler ??= page =>
                {
                    var entries = new List<Entry>(page.Count);
                    foreach (var p in page)
                        entries.Add(new Entry(Path.Combine(load.path, p.Name), p.Name, p.IsFolder, p.Size, p.Modified));
                    load.partial!.Offer(entries);
                }, true);
            // Whether or not a drive was set, the result comes from the sorted enumeration, which
            // also feeds partial rows to the progressive loader.
            return load.form.EnumerateSorted(load.path, load.partial!.Offer, load.token);
        }
    }
    private sealed class VisibilityFilter
    {
        public bool showHidden;
        public bool showSystem;

        /// <summary>
        /// An entry that is both hidden and system needs both flags set to be included.
        /// </summary>
        public bool Include(ref FileSystemEntry found) =>
            (showHidden || (found.Attributes & FileAttributes.Hidden) == 0)
            && (showSystem || (found.Attributes & FileAttributes.System) == 0);
    }
    private sealed class SortMenu
    {
        public MainForm form = null!;
        public ToolStripMenuItem menu = null!;
        public ToolStripItem[] fileItems = null!;
        public ToolStripMenuItem byName = null!;
        public ToolStripMenuItem bySize = null!;
        public ToolStripMenuItem byDate = null!;
        public ToolStripMenuItem ascendingItem = null!;
        public ToolStripMenuItem descendingItem = null!;
        public ToolStripMenuItem useDefault = null!;

        public bool CanSort() => !(form.IsDrivesView || string.IsNullOrEmpty(form.Active.CurrentPath));

        public void SortBy(SortColumn column)
        {
            if (!CanSort()) return;
            var (current, ascending) = form.SortFor(form.Active.CurrentPath);
            // Switching to a column in the same sort domain keeps the current direction; a
            // different domain starts with that column's default direction.
            bool sameDomain = NameRules.SortsAs(current) == NameRules.SortsAs(column);
            form.SetFolderSort(form.Active.CurrentPath,
                new(column, sameDomain ? ascending : StartsAscending(column)));
        }

        public void SetDirection(bool ascending)
        {
            if (!CanSort()) return;
            form.SetFolderSort(form.Active.CurrentPath,
                new(form.SortFor(form.Active.CurrentPath).Item1, ascending));
        }

        public void OnByName(object? a, EventArgs b) => SortBy(SortColumn.Name);
        public void OnBySize(object? a, EventArgs b) => SortBy(SortColumn.Size);
        public void OnByDate(object? a, EventArgs b) => SortBy(SortColumn.Modified);
        public void OnAscending(object? a, EventArgs b) => SetDirection(true);
        public void OnDescending(object? a, EventArgs b) => SetDirection(false);
        // "Use default" clears only this folder's sort.
        public void OnUseDefault(object? a, EventArgs b)
        {
            if (CanSort()) form.SetFolderSort(form.Active.CurrentPath, null);
        }

        public void OnOpening(object? a, EventArgs b)
        {
            // Items are rebuilt on every opening because Apple Music folders get their own sort
            // entries instead of the file ones.
            menu.DropDownItems.Clear();
            if (AppleMusic.Is(form.Active.CurrentPath))
                { form.PopulateAppleSortMenu(menu, form.Active.CurrentPath); return; }
            menu.DropDownItems.AddRange(fileItems);
            var (column, ascending) = form.SortFor(form.Active.CurrentPath);
            // Checks are set by domain, so any column that sorts like Name checks the Name item.
            var domain = NameRules.SortsAs(column);
            byName.Checked = domain == SortColumn.Name;
            bySize.Checked = domain == SortColumn.Size;
            byDate.Checked = domain == SortColumn.Modified;
            ascendingItem.Checked = ascending;
            descendingItem.Checked = !ascending;
            // "Use default" is checked only when this folder has no sort of its own stored.
            useDefault.Checked = form.FolderSortOf(form.Active.CurrentPath) == null;
        }
    }
    private sealed class TypedPath
    {
        public MainForm form = null!;
        public Pane goingFrom = null!;
        public int navigation;
        public string typed = null!;

        public string Resolve(string candidate)
        {
            // Empty input and the drives view are returned as typed.
            if (candidate.Length == 0 || form.IsDrivesView) return candidate;
            var startsWithDrive = candidate.Length > 2 && candidate[1] == ':' && char.IsAsciiLetter(candidate[0]);
            // A drive letter followed directly by a name gets a separator, e.g. "C:foo" becomes
            // "C:\foo"; a bare "C:" is too short and left alone.
            if (startsWithDrive && candidate[2] is not '/' and not '\\')
                candidate = candidate[..2] + @"\" + candidate[2..];
            try
            {
                // Fully qualified paths, UNC paths and anything with a drive letter are returned
                // unchanged.
                if (Path.IsPathFullyQualified(candidate) || candidate.StartsWith("\\\\")
                    || (candidate.Length >= 2 && candidate[1] == ':'))
                    return candidate;
                // A rooted path without a drive, such as "\temp", is resolved against the current
                // folder's drive.
                if (Path.IsPathRooted(candidate))
                    return Path.GetFullPath(candidate, form.Active.CurrentPath);
                var baseDir = form.Active.CurrentPath;
                var root = Path.GetPathRoot(baseDir) ?? "";
                if (baseDir.Length > root.Length)
                    baseDir = baseDir.TrimEnd('\\', '/');
                if (baseDir.Length < root.Length)
                    baseDir = root;
                // Relative parts are applied one by one: empty parts and "." are skipped. From
                // "C:\a\b", "..\..\..\c" goes to "C:\a", then "C:\", stays at "C:\", and ends at
                // "C:\c".
                foreach (var part in candidate.Split('\\', '/'))
                {
                    if (part.Length == 0 || part is ".") continue;
                    if (part == "..")          // ".." stays inside the drive
                    {
                        if (baseDir.Length > root.Length)
                        {
                            var up = Path.GetDirectoryName(baseDir);
                            if (up is { Length: > 0 })
                                baseDir = up;
                        }
                    }
                    else baseDir = Path.Combine(baseDir, part);
                }
                return baseDir;
            }
            catch { return candidate; }
        }

        /// <summary>
        /// The typed path is abandoned if the form closed, another pane became active, or the pane
        /// navigated since the text was taken.
        /// </summary>
        public bool IsAbandoned() => form.IsDisposed || !ReferenceEquals(form.Active, goingFrom)
            || goingFrom.NavigationId != navigation;

        public bool IsExistingFile() => File.Exists(NameRules.ExactPath(typed));
    }
    private sealed class TransferState
    {
        public IProgress<TransferProgress> shown = null!;
        public long bytesDone, bytesTotal;
        public bool move;
        public int handled;
        public int filesDone;
        public string[] paths = null!;
        public int filesTotal;
        public string current = null!;
        public RecentRate rate = null!;
        public Stopwatch clock = null!;
        public List<string> errors = null!;
        public CancellationTokenSource cts = null!;
        public Action<string>? countingHandler;

        /// <summary>
        /// Moves count handled items against the number of source paths; copies count finished
        /// files against the file total. bytesDone is read with Interlocked because completions add
        /// to it concurrently.
        /// </summary>
        public void Report() => shown.Report(new TransferProgress(
            Interlocked.Read(ref bytesDone), bytesTotal,
            move ? handled : filesDone, move ? paths.Length : filesTotal, current,
            rate.Observe(Interlocked.Read(ref bytesDone), clock.Elapsed), clock.Elapsed,
            true, 0L, false, false, null, null));
        /// <summary>
        /// Only moves count items here; copies count in OnFileDone instead.
        /// </summary>
        public void OnItem(string name)   { current = name; if (move) handled++; Report(); }
        public void OnStarted(string name)   { current = name; Report(); }
        public void OnFileDone(string name, long bytes) { Interlocked.Increment(ref filesDone); Interlocked.Add(ref bytesDone, bytes); current = name; Report(); }
        /// <summary>
        /// The lock on the list serialises failures reported from different threads.
        /// </summary>
        public void OnFailed(string name, string why) { lock (errors) errors.Add($"{name}: {why}"); }
        /// <summary>
        /// Periodic report so rate and elapsed time keep updating between file events.
        /// </summary>
        public void OnTick(object? _) => Report();
        public void OnCounting(string name) { current = "Counting: " + name; Report(); }
    }
    private sealed class Measurement
    {
        public GoogleDrive drive = null!;
        public TransferState transfer = null!;

        public Task<(int Files, long Bytes)> Measure() =>
            drive.MeasureOnDrive(transfer.paths, transfer.countingHandler ??= transfer.OnCounting, transfer.cts.Token);
    }
    private sealed class DriveNames
    {
        public GoogleDrive drive = null!;
        public string destination = null!;
        public HashSet<string> taken = null!, claimed = null!;
        public Func<string, bool> isTaken = null!;

        /// <summary>
        /// The cached listing is forgotten first, so the names reflect the destination now.
        /// </summary>
        public HashSet<string> RefreshNames() { drive.Forget(destination); return drive.NamesIn(destination); }
        /// <summary>
        /// Names are compared after sanitising, and a name found in either set counts as taken.
        /// </summary>
        public bool IsTaken(string n) { var key = DriveMount.Sanitise(n); return taken.Contains(key) || claimed.Contains(key); }
    }
    private sealed class DriveChildren
    {
        public string path = null!;
        public DriveNames names = null!;

        public bool PathExists() => Directory.Exists(path);
        public string[]? Children() => ChildrenOnDrive(names.drive, path);
    }
    private sealed class DriveTarget
    {
        public string target = null!;
        public DriveChildren children = null!;

        public bool TargetExists() => Directory.Exists(target);
    }
    private sealed class DriveSource
    {
        public string source = null!;
        public DriveTarget target = null!;

        /// <summary>
        /// Reaches the drive through the target, children and names chain, and relists the source
        /// folder unless its listing is fresh.
        /// </summary>
        public void Relist() => target.children.names.drive.RelistUnlessFresh(source);
    }
}
