/*
 * Keeps each pane's virtual list in step with disk and device changes, and reloads the active pane
 * when changes need more than a row patch. ApplyPendingRefresh drains the pane's debounce queue,
 * then either patches rows through UpdateRowsInPlace or sets NeedsRefresh for a full RefreshAsync.
 * WndProc passes device broadcasts to OnDeviceChange, which tears down and rearms folder watchers
 * around removal of removable media. The visibility, resize and activation handlers start and stop
 * the availability timer and the watchers. CheckCurrentPathStillExists moves to an existing
 * ancestor after repeated failed probes. The entry-replacement helpers update Entries, ItemCache,
 * CachedCount and IndexByPath together, because row lookups here depend on all four agreeing.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ExplorerNative;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Probes the changed paths on the thread pool, then patches only rows whose size or time
    /// changed. A path that became shown or disappeared can't be patched by index, so it sets
    /// unsafeEdit and triggers a full reload. Folder and the hidden and system settings are
    /// captured before the await so the probe uses one consistent view.
    /// </summary>
    private async void UpdateRowsInPlace(Pane pane, List<string> paths)
    {
        var folder = pane.CurrentPath;
        var showHidden = _settings.ShowHiddenFiles;
        var showSystem = _settings.ShowSystemFiles;

        // Here exists means present and visible under the current hidden and system settings. Size
        // is -1 for directories and for anything not visible.
        List<(string path, bool exists, long size, DateTime modified)> probed;
        try
        {
            probed = await Task.Run(() =>
            {
                var r = new List<(string, bool, long, DateTime)>(paths.Count);
                foreach (var p in paths)
                {
                    try
                    {
                        var info = new FileInfo(NameRules.ExactPath(p));
                        var attrs = info.Attributes;
                        // FileInfo.Attributes reports a missing path as all bits set (-1) instead
                        // of throwing, so that value means the path does not exist.
                        bool exists = attrs != (FileAttributes)(-1);
                        // Example: with ShowHiddenFiles off, a file that gains the Hidden
                        // attribute reports exists = false. Its shown row is then handled like a
                        // deletion.
                        bool visible = exists && (showHidden || (attrs & FileAttributes.Hidden) == 0)
                            && (showSystem || (attrs & FileAttributes.System) == 0);
                        bool isDir = exists && (attrs & FileAttributes.Directory) != 0;
                        // Length is read only for visible files, because directories have no
                        // Length to read.
                        r.Add((p, visible,
                            isDir || !visible ? -1L : info.Length, visible ? info.LastWriteTime : default));
                    }
                    catch { r.Add((p, false, -1L, default)); }
                }
                return r;
            });
        }
        catch { return; }

        // The await can outlast the form or the folder. Results are dropped if the pane has moved
        // to another folder (compared case-insensitively) or has started loading.
        if (IsDisposed) return;
        if (!string.Equals(pane.CurrentPath, folder, StringComparison.OrdinalIgnoreCase) || pane.Loading)
            return;

        bool unsafeEdit = false;
        foreach (var (p, exists, size, modified) in probed)
        {
            // The idx < Count check protects against an index map that points past the current
            // entries.
            bool here = pane.IndexByPath.TryGetValue(p, out var idx) && idx < pane.Entries.Count;
            // A path that is neither on disk nor shown needs no work. A mismatch either way
            // changes the row count, so it forces a reload.
            if (!exists && !here) continue;
            if (!exists || !here) { unsafeEdit = true; continue; }
            var old = pane.Entries[idx];
            // Directories keep their stored size; only their modified time follows the probe.
            var updated = old with { Size = old.IsDir ? old.Size : size, Modified = modified };
            // Unchanged rows are skipped so their cached item and repaint are left alone.
            if (updated.Size == old.Size && updated.Modified == old.Modified) continue;
            pane.Entries[idx] = updated;
            EvictItem(pane, idx);
            // Only this one row is repainted. Errors from the list are ignored, and a list without
            // a handle is not touched.
            try { if (pane.List.IsHandleCreated) pane.List.RedrawItems(idx, idx, true); } catch { }
        }

        if (pane == Active) ScheduleStatusUpdate();
        if (unsafeEdit)
        {
            // NeedsRefresh together with a debounced Reload queues a full reload instead of
            // reloading right away.
            pane.NeedsRefresh = true;
            pane.Debounce.Reload(Environment.TickCount64);
            if (pane == Active) ScheduleWatchCheck();
        }
    }

    /// <summary>
    /// Only WM_DEVICECHANGE messages that carry a broadcast header reach OnDeviceChange. Its
    /// exceptions are swallowed, and the base handler runs for every message.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_DEVICECHANGE && m.LParam != 0)
        {
            try { OnDeviceChange((int)m.WParam, m.LParam); }
            catch { }
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Reads dbch_devicetype at offset 4 of the header, after its 4-byte size field, before it
    /// marshals the specific struct. Handle broadcasts are matched to panes by their notification
    /// handle.
    /// </summary>
    private void OnDeviceChange(int what, nint data)
    {
        int devType = Marshal.ReadInt32(data, 4);
        if (devType == DBT_DEVTYP_HANDLE)
        {
            var hdr = Marshal.PtrToStructure<DEV_BROADCAST_HANDLE>(data);
            foreach (var pane in _panes)
            {
                var rw = pane.Removal;
                if (rw == null || rw.Notify != hdr.dbch_hdevnotify) continue;
                switch (what)
                {
                    // Removal is being requested. The code records the root's release time, bumps
                    // WatchGeneration, and disposes the watcher so its open folder handle does not
                    // hold the volume. It also clears pending debounced changes and releases the
                    // registration.
                    case DBT_DEVICEQUERYREMOVE:
                        _releasedRoots[rw.Root] = Environment.TickCount64;
                        pane.WatchGeneration++;
                        pane.ArmingPath = null;
                        pane.WatchDead = false;
                        var dying = pane.Watcher;
                        pane.Watcher = null;
                        if (dying != null)
                        {
                            try { dying.EnableRaisingEvents = false; } catch { }
                            try { dying.Dispose(); } catch { }
                        }
                        pane.Debounce.Clear();
                        rw.Release();
                        continue;
                    // The removal was refused. The code forgets the root and rearms the watcher
                    // only if the pane still shows a folder under it. It then queues a quiet
                    // reload, since changes made while unwatched were missed.
                    case DBT_DEVICEQUERYREMOVEFAILED:
                        rw.Dispose();
                        pane.Removal = null;
                        _releasedRoots.Remove(rw.Root);
                        if (!IsUnder(pane.CurrentPath, rw.Root)) continue;
                        ArmWatcher(pane, pane.CurrentPath);
                        pane.NeedsRefresh = true;
                        pane.ReloadQuietly = true;
                        if (pane != Active) continue;
                        ScheduleWatchCheck(retry: true);
                        continue;
                    // The removal is going ahead or is finished, so only the pane's registration
                    // is dropped.
                    case DBT_DEVICEREMOVEPENDING:
                    case DBT_DEVICEREMOVECOMPLETE:
                        rw.Dispose();
                        pane.Removal = null;
                        continue;
                }
            }
            return;
        }
        // The unit mask has one bit per drive letter, with bit 0 for A. Example: mask 0x8 sets bit
        // 3, so "D:\" is removed from _releasedRoots. The drives list is then rebuilt.
        if (devType == DBT_DEVTYP_VOLUME && (what == DBT_DEVICEREMOVECOMPLETE || what == DBT_DEVICEARRIVAL))
        {
            var mask = Marshal.PtrToStructure<DEV_BROADCAST_VOLUME>(data).dbcv_unitmask;
            for (int bit = 0; bit < 26; bit++)
                if ((mask & (1 << bit)) != 0)
                    _releasedRoots.Remove($"{(char)('A' + bit)}:\\");
            RefreshDrivesList();
        }
    }

    /// <summary>
    /// Hiding the form stops both timers and disarms every pane's watcher. Showing it arms a
    /// watcher only for the active pane, but marks each pane that needs a watcher for a quiet
    /// refresh, because nothing was watched while the form was hidden. The _panes[0] check skips
    /// calls made before the panes exist.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (IsDisposed || _panes[0] == null) return;
        if (!Visible)
        {
            _availabilityTimer?.Stop();
            _watchTimer?.Stop();
            foreach (var p in _panes) DisarmWatcher(p);
            return;
        }
        foreach (var p in _panes)
        {
            if (!NeedsWatcher(p)) continue;
            if (p == Active) ArmWatcher(p, p.CurrentPath);
            p.NeedsRefresh = true;
            p.ReloadQuietly = true;
        }
        // The timer stays off while minimized; OnResize starts it again on restore.
        if (WindowState != FormWindowState.Minimized) _availabilityTimer?.Start();
        CheckCurrentPathStillExists();
        ScheduleWatchCheck();
    }

    /// <summary>
    /// True only for a loaded, real folder that has no removal registration, archive or music view,
    /// no working watcher and no arming in progress. After a failure on the same path, it waits
    /// WatchRetryAfterMs before allowing another try.
    /// </summary>
    private static bool NeedsWatcher(Pane pane) =>
        pane.Removal == null && pane.Archive == null && !AppleMusic.Is(pane.CurrentPath)
        && !string.IsNullOrEmpty(pane.CurrentPath) && pane.CurrentPath != DrivesPath
        && (pane.Watcher == null || pane.WatchDead || !pane.Watcher.EnableRaisingEvents)
        && pane.ArmingPath == null && !string.IsNullOrEmpty(pane.LastLoadedPath)
        && (!string.Equals(pane.WatchFailedPath, pane.CurrentPath, StringComparison.OrdinalIgnoreCase)
            || Environment.TickCount64 - pane.WatchFailedAt >= WatchRetryAfterMs);

    /// <summary>
    /// Minimizing stops availability polling. Restoring a visible window restarts it and checks
    /// once immediately so the first check does not wait a full interval.
    /// </summary>
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (_availabilityTimer == null || IsDisposed) return;
        if (WindowState == FormWindowState.Minimized)
        {
            _availabilityTimer.Stop();
            return;
        }
        if (Visible && !_availabilityTimer.Enabled)
        {
            _availabilityTimer.Start();
            CheckCurrentPathStillExists();
        }
    }

    /// <summary>
    /// The active pane's pending changes get a watch check on activation. Polling runs every 4000
    /// ms while the window is active and every 15000 ms after OnDeactivate, and switching back also
    /// runs one check at once.
    /// </summary>
    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        var ap = _panes[_activeIndex];
        if (ap != null && (ap.NeedsRefresh || ap.Debounce.Pending))
            ScheduleWatchCheck();
        var timer = _availabilityTimer;
        if (timer != null && timer.Enabled && timer.Interval != 4000)
        {
            _availabilityTimer.Interval = 4000;
            CheckCurrentPathStillExists();
        }
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        if (_availabilityTimer != null && !IsDisposed)
            _availabilityTimer.Interval = 15000;
    }

    /// <summary>
    /// Runs for the active pane only. While it is loading or probing, the debounce queue is left
    /// untouched and the work is retried later.
    /// </summary>
    private async void ApplyPendingRefresh()
    {
        if (IsDisposed || !Visible) return;
        var pane = Active;
        if (pane.Loading || pane.Probing != 0)
        {
            if (pane.NeedsRefresh || pane.Debounce.Pending)
                ScheduleWatchCheck(retry: true);
            return;
        }
        var (full, paths) = pane.Debounce.Take();
        if (full) pane.NeedsRefresh = true;
        if (paths.Count > 0)
        {
            // Rows are patched in place only under name sorting and outside the Drive backend.
            // Under a size or date sort, a patched row could belong at a different position, so
            // those cases reload instead.
            bool sortsByName = NameRules.SortsAs(SortFor(pane.CurrentPath)
                .Item1) == SortColumn.Name;
            bool overBackend = Drive != null && Drive.Owns(pane.CurrentPath);
            if (sortsByName && !overBackend)
                UpdateRowsInPlace(pane, paths);
            else
                pane.NeedsRefresh = true;
        }

        // NeedsRefresh stays set when a gate below returns early, so a later call still reloads.
        // It is cleared only just before the reload starts.
        if (!pane.NeedsRefresh) return;
        if (IsTransferTarget(pane.CurrentPath)) return;
        if (pane.SearchTerm != null) return;
        if (pane.Searching || pane.Loading || pane.Probing != 0) { ScheduleWatchCheck(retry: true); return; }
        if (Form.ActiveForm != this) return;
        pane.NeedsRefresh = false;
        // A reload that was marked ReloadQuietly is not announced, even when the folder's contents
        // changed.
        var ours = pane.ReloadQuietly;
        pane.ReloadQuietly = false;
        // The name is taken before the await because CurrentPath may change during the reload.
        var folder = DescribePath(pane.CurrentPath);
        var changed = await RefreshAsync(null, pane.CurrentPath, true);
        if (IsDisposed) return;
        if (changed && !ours)
            AnnounceOperation("nav.changed", folder + " changed");
    }

    /// <summary>
    /// Returns null for empty paths and the drives view, and a fixed marker for the music view. It
    /// also returns null instead of throwing for a path that can't be parsed.
    /// </summary>
    private static string? SafePathRoot(string? path)
    {
        if (string.IsNullOrEmpty(path) || path == DrivesPath) return null;
        if (AppleMusic.Is(path)) return "::applemusic";
        try { return Path.GetPathRoot(path); }
        catch { return null; }
    }

    private static string DescribePath(string? path) =>
        path == DrivesPath ? "Drives" : FolderDisplayName(path);

    /// <summary>
    /// Only one check runs at a time, guarded by _availabilityCheckRunning. The pane, path and
    /// NavigationId are captured so any result is dropped if navigation happened during an await.
    /// Backend paths with no drive letter shown are skipped and reset the failure count.
    /// </summary>
    private async void CheckCurrentPathStillExists()
    {
        if (IsDisposed || IsDrivesView || _availabilityCheckRunning) return;
        var pane = Active;
        var path = pane.CurrentPath;
        if (string.IsNullOrEmpty(path)) return;
        if (pane.Archive != null) return;
        if (AppleMusic.Is(path)) return;
        var drive = Drive;
        if (drive != null && drive.Owns(path) && !drive.LetterShown) { _consecutiveProbeFailures = 0; return; }
        var navigation = pane.NavigationId;
        _availabilityCheckRunning = true;
        try
        {
            if (await DirectoryExistsAsync(path, MenuNameWindowMs))
            {
                _consecutiveProbeFailures = 0;
                if (NavigationChanged()) return;
                if (Visible && NeedsWatcher(pane))
                {
                    // A watcher object that still exists here is dead or disabled, so events may
                    // have been missed. Rearming it also queues a quiet refresh.
                    bool wasLost = pane.Watcher != null;
                    ArmWatcher(pane, path);
                    if (wasLost) { pane.NeedsRefresh = true; pane.ReloadQuietly = true; ScheduleWatchCheck(); }
                }
                return;
            }
            if (NavigationChanged()) return;
            // Gives up only after FailedProbesBeforeGivingUp failures in a row. Example: with a
            // value of 3, the first two failures just return and the third navigates away.
            if (++_consecutiveProbeFailures < FailedProbesBeforeGivingUp) return;
            _consecutiveProbeFailures = 0;
            var ancestor = await NearestExistingAncestorAsync(path);
            if (NavigationChanged()) return;
            Announce(FolderDisplayName(path) + " is no longer available, going to "
                     + DescribePath(ancestor), true);
            await NavigateAsync(ancestor, null, pane, false, false);
        }
        catch { }
        finally { _availabilityCheckRunning = false; }
        // Returns true when the active pane, its navigation id or its path has changed since the
        // check began.
        bool NavigationChanged() =>
            !ReferenceEquals(_panes[_activeIndex], pane) || pane.NavigationId != navigation
            || !string.Equals(pane.CurrentPath, path, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The trailing separator is trimmed so "C:\Data\" gives "Data". A root such as "C:\" trims to
    /// "C:", whose file name is empty, so the full path is returned.
    /// </summary>
    private static string FolderDisplayName(string path)
    {
        if (path == DrivesPath) return "Drives";
        if (path.Equals("::applemusic", StringComparison.OrdinalIgnoreCase))
            return "Apple Music";
        var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
        return string.IsNullOrEmpty(name) ? path : name;
    }

    /// <returns>The drives' details being filled in.</returns>
    private Task LoadDrivesInto(Pane pane, CancellationToken token, string? preferPath = null,
        bool quiet = false)
    {
        // Rows first show a "checking" placeholder keyed by drive root, and each drive's details
        // fill in on their own. The returned task completes when every drive's fill attempt
        // finishes. A failure to list drives is announced and yields an already completed task.
        DriveInfo[] drives;
        try { drives = DriveInfo.GetDrives(); }
        catch (Exception ex) { Announce("Could not list drives: " + ex.Message, true); return Task.CompletedTask; }

        var wasDrives = pane.LastLoadedPath == DrivesPath;
        var previousFocus = wasDrives ? FocusedPathOf(pane) : null;
        var entries = drives
            .Select(d => new Entry(d.Name, d.Name.TrimEnd(Path.DirectorySeparatorChar), true, 0, default)
            { SizeOverride = "", DisplayOverride = DriveRowName(d.Name, "checking") })
            .ToList();
        if (AppleMusic.IsSetUp)
            entries.Add(new Entry("::applemusic", "Apple Music", true, 0, default)
            { SizeOverride = "", DisplayOverride = "Apple Music" });
        SetEntries(pane, entries, preferPath);
        pane.LastLoadedPath = DrivesPath;
        // Focus is re-announced unless this is a quiet reload of the drives view that kept the
        // same focused drive.
        bool sameView = wasDrives && previousFocus != null
            && string.Equals(previousFocus, FocusedPathOf(pane), StringComparison.OrdinalIgnoreCase);
        FocusListAndRow(pane, !(quiet && sameView));

        return Task.WhenAll(drives.Select(d => FillDriveDetailsAsync(pane, d, token)));
    }

    /// <summary>
    /// Example: root "C:\" with detail "checking" gives "C, checking".
    /// </summary>
    internal static string DriveRowName(string root, string detail) =>
        root.TrimEnd(Path.DirectorySeparatorChar).TrimEnd(':') + ", " + detail;

    /// <summary>
    /// A negative used amount is shown as zero.
    /// </summary>
    internal static string UsedOf(long used, long total) =>
        SizeFormatter.Format(Math.Max(0, used), SizeUnitStyle.FullWords) + " of "
        + SizeFormatter.Format(total, SizeUnitStyle.FullWords) + " used";

    /// <summary>
    /// A backend drive with a positive quota shows the backend's usage and skips the volume probe.
    /// The volume probe runs on the thread pool, since IsReady and the size reads can block on slow
    /// drives. After 8 seconds the row says "not responding", while the probe itself keeps running.
    /// Cancellation leaves the row unchanged, and other errors show their message in the row.
    /// </summary>
    private async Task FillDriveDetailsAsync(Pane pane, DriveInfo drive, CancellationToken token)
    {
        var size = "";
        string free;

        var quota = DriveQuotaFor(drive);
        if (quota.HasValue)
        {
            var (quotaUsed, quotaLimit) = quota.Value;
            if (quotaLimit > 0)
            {
                ApplyDetails(pane, drive, "Google Drive, " + UsedOf(quotaUsed, quotaLimit), "", token);
                return;
            }
        }

        try
        {
            var probe = System.Threading.Tasks.Task.Run(() =>
            {
                if (!drive.IsReady)
                    return ("not ready", "");
                long total = drive.TotalSize;
                return ((string.IsNullOrWhiteSpace(drive.VolumeLabel) ? "" : drive.VolumeLabel.Trim() + ", ")
                    + UsedOf(total - drive.TotalFreeSpace, total), "");
            }, token);

            var finished = await System.Threading.Tasks.Task.WhenAny(
                probe, System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(8), token));
            if (finished != probe) { free = "not responding"; }
            else (free, size) = await probe;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex) { free = ex.Message; }

        ApplyDetails(pane, drive, free, size, token);
    }

    /// <summary>
    /// The drive is matched to the backend's letter ignoring trailing separators, so "G:\" matches
    /// "G:".
    /// </summary>
    private (long used, long limit)? DriveQuotaFor(DriveInfo drive)
    {
        var letter = Drive?.Letter;
        if (string.IsNullOrEmpty(letter) || Drive == null) return null;
        if (Drive.QuotaLimit <= 0) return null;
        if (!string.Equals(drive.Name.TrimEnd(Path.DirectorySeparatorChar), letter.TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
            return null;
        return (Drive.QuotaUsed, Drive.QuotaLimit);
    }

    /// <summary>
    /// Posts the update to the UI thread with BeginInvoke when called from elsewhere. Apply
    /// re-checks that the pane still shows drives and finds the row by drive root. It clears that
    /// row's cache slot and decrements CachedCount so the count still matches the non-null slots.
    /// </summary>
    private void ApplyDetails(Pane pane, DriveInfo drive, string free, string size,
        CancellationToken token)
    {
        if (token.IsCancellationRequested || IsDisposed) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(new Action(Apply)); }
            catch (ObjectDisposedException) { }
        }
        else Apply();

        void Apply()
        {
            if (pane.LastLoadedPath != DrivesPath) return;
            if (!pane.IndexByPath.TryGetValue(drive.Name, out var i) || i >= pane.Entries.Count) return;

            pane.Entries[i] = pane.Entries[i] with
            {
                SizeOverride = size,
                DisplayOverride = DriveRowName(drive.Name, free)
            };

            if (pane.CachedCount > 0 && i < pane.ItemCache.Length && pane.ItemCache[i] != null)
            {
                pane.ItemCache[i] = null;
                pane.CachedCount--;
            }
            try { if (pane.List.IsHandleCreated) pane.List.RedrawItems(i, i, true); }
            catch { }
            if (pane == Active && FocusedIndex(pane.List) == i) ScheduleStatusUpdate();
        }
    }

    /// <summary>
    /// Collects at most 40 distinct file extensions, compared case-insensitively, and prewarms them
    /// in a background task that is not awaited.
    /// </summary>
    private static void PrewarmAssociations(List<Entry> entries)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in entries)
        {
            if (e.IsDir) continue;
            var ext = Path.GetExtension(e.Name);
            if (!string.IsNullOrEmpty(ext)) seen.Add(ext);
            if (seen.Count >= 40) break;
        }
        if (seen.Count > 0) _ = Task.Run(() => { foreach (var e in seen) FileLauncher.Prewarm(e); });
    }

    /// <summary>
    /// Unchanged is the number of leading entries the caller says are identical. That claim is
    /// dropped when FilterIncoming returned a different list, or when the first and last items of
    /// the span are not the same objects. If the claim holds, cached items in that span are kept.
    /// Otherwise the cache and index are rebuilt.
    /// </summary>
    private void ReplaceEntriesInPlace(Pane pane, List<Entry> entries, int unchanged = 0)
    {
        var received = entries;
        entries = FilterIncoming(pane, entries);
        if (!ReferenceEquals(entries, received)) unchanged = 0;
        var old = pane.Entries;
        int sharedLeading = Math.Min(unchanged, Math.Min(old.Count, entries.Count));
        if (sharedLeading > 0 && (!ReferenceEquals(old[0], entries[0])
                                  || !ReferenceEquals(old[sharedLeading - 1], entries[sharedLeading - 1])))
            sharedLeading = 0;
        var oldCache = pane.ItemCache;
        var cache = new ListViewItem[entries.Count];
        int cached = 0;
        if (sharedLeading > 0)
        {
            // Example: CachedCount 4 and a span of 6, with non-null slots at 7 and 9 beyond it,
            // leaves cached = 2.
            int spanned = Math.Min(sharedLeading, oldCache.Length);
            Array.Copy(oldCache, cache, spanned);
            cached = pane.CachedCount;
            for (int i = spanned; i < oldCache.Length; i++)
                if (oldCache[i] != null) cached--;
        }
        pane.Entries = entries;
        pane.ItemCache = cache;
        pane.CachedCount = Math.Max(0, cached);
        if (sharedLeading > 0)
        {
            var index = pane.IndexByPath;
            // Only positions from the shared span onward are rewritten in the existing map.
            for (int i = sharedLeading; i < entries.Count; i++)
                index[entries[i].Path] = i;
        }
        else
        {
            var index = new Dictionary<string, int>(entries.Count, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < entries.Count; i++) index[entries[i].Path] = i;
            pane.IndexByPath = index;
        }
        // _suppressStatus is held above zero while the list is resized and invalidated. One status
        // update is scheduled afterward.
        _suppressStatus++;
        try
        {
            if (pane.List.VirtualListSize != entries.Count)
                pane.List.VirtualListSize = entries.Count;
            if (pane.List.IsHandleCreated) pane.List.Invalidate();
        }
        finally { _suppressStatus--; }
        if (pane == Active) ScheduleStatusUpdate();
    }

    /// <summary>
    /// Rebuilds the cache and index fully. Setting VirtualListSize to 0 first makes the list drop
    /// all items even when the count is unchanged, and the status is updated immediately.
    /// </summary>
    private void SetEntriesWithoutLanding(Pane pane, List<Entry> entries)
    {
        entries = FilterIncoming(pane, entries);
        pane.StaleRows = false;
        pane.Entries = entries;
        pane.ItemCache = new ListViewItem[entries.Count];
        pane.CachedCount = 0;
        var index = new Dictionary<string, int>(entries.Count, StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < entries.Count; i++) index[entries[i].Path] = i;
        pane.IndexByPath = index;
        _suppressStatus++;
        try
        {
            pane.List.BeginUpdate();
            try { pane.List.VirtualListSize = 0; pane.List.VirtualListSize = entries.Count; }
            finally { pane.List.EndUpdate(); }
        }
        finally { _suppressStatus--; }
        if (pane == Active) UpdateStatus();
    }

    /// <summary>
    /// Walks the selected items with LVM_GETNEXTITEM starting from -1. It returns the highest
    /// selected index above the current one, or the current index if there is none, and stops after
    /// 100000 steps.
    /// </summary>
    private static int LastMarkedIndex(Pane pane)
    {
        int index = CurrentIndex(pane);
        if (!pane.List.IsHandleCreated) return index;
        int next = -1;
        int guard = 0;
        while ((next = (int)SendMessage(pane.List.Handle, LVM_GETNEXTITEM, new IntPtr(next),
                   new IntPtr(LVNI_SELECTED))) >= 0)
        {
            if (next > index && next < pane.Entries.Count) index = next;
            if (++guard > 100000) break;
        }
        return index;
    }

    /// <summary>
    /// Selected indices past the end of Entries are skipped.
    /// </summary>
    private List<string> SelectedPathsOf(Pane pane)
    {
        var paths = new List<string>();
        if (!pane.List.IsHandleCreated) return paths;
        int next = -1;
        while ((next = (int)SendMessage(pane.List.Handle, LVM_GETNEXTITEM, new IntPtr(next),
                   new IntPtr(LVNI_SELECTED))) >= 0)
        {
            if (next < pane.Entries.Count) paths.Add(pane.Entries[next].Path);
        }
        return paths;
    }

    /// <summary>
    /// Captures focus, selection and selection mark before replacing the entries. Afterwards it
    /// sends state changes only for items whose selection actually differs. If focusPath is no
    /// longer present, it stops after the replacement and leaves the list state as it was.
    /// </summary>
    private void SwapEntriesQuietly(Pane pane, List<Entry> entries, string focusPath, List<string> selected)
    {
        pane.StaleRows = false;
        var list = pane.List;
        string? markPath = SelectionMarkPathOf(pane);
        int oldFocus = FocusedIndex(list);
        var oldSelected = new HashSet<int>();
        if (list.IsHandleCreated)
            foreach (int i in list.SelectedIndices) oldSelected.Add(i);

        ReplaceEntriesInPlace(pane, entries, 0);
        if (!list.IsHandleCreated || !pane.IndexByPath.TryGetValue(focusPath, out int focus)) return;
        var newSelected = new HashSet<int>();
        foreach (var p in selected) if (pane.IndexByPath.TryGetValue(p, out int i)) newSelected.Add(i);

        _suppressStatus++;
        try
        {
            // Old indices are compared with new ones by position. Positions that end up unselected
            // are cleared, limited to the new entry count.
            foreach (int i in oldSelected)
                if (!newSelected.Contains(i) && i < entries.Count)
                {
                    var item = new LVITEM { mask = LVIF_STATE, state = 0, stateMask = LVIS_SELECTED };
                    SendMessage(list.Handle, LVM_SETITEMSTATE, new IntPtr(i), ref item);
                }
            foreach (int i in newSelected)
                if (!oldSelected.Contains(i))
                {
                    var item = new LVITEM { mask = LVIF_STATE, state = LVIS_SELECTED, stateMask = LVIS_SELECTED };
                    SendMessage(list.Handle, LVM_SETITEMSTATE, new IntPtr(i), ref item);
                }
            if (focus != oldFocus)
            {
                var item = new LVITEM { mask = LVIF_STATE, state = LVIS_FOCUSED, stateMask = LVIS_FOCUSED };
                SendMessage(list.Handle, LVM_SETITEMSTATE, new IntPtr(focus), ref item);
                try { list.EnsureVisible(focus); } catch (ArgumentOutOfRangeException) { }
            }
            RestoreSelectionMark(pane, markPath);
        }
        finally { _suppressStatus--; }

        if (pane == Active) ScheduleStatusUpdate();
    }

    /// <summary>
    /// Saves the selection mark as a path so it can be found again after rows move.
    /// </summary>
    private static string? SelectionMarkPathOf(Pane pane)
    {
        var list = pane.List;
        if (!list.IsHandleCreated) return null;
        int mark = (int)SendMessage(list.Handle, LVM_GETSELECTIONMARK, IntPtr.Zero, IntPtr.Zero);
        return mark >= 0 && mark < pane.Entries.Count ? pane.Entries[mark].Path : null;
    }

    /// <summary>
    /// If the marked path is gone, the mark goes to the first selected row when focus is at or
    /// after it, and to the focus otherwise. Example: selection 3 to 7 with focus 7 gives 3, while
    /// focus 1 with a selection starting at 3 gives 1.
    /// </summary>
    private static void RestoreSelectionMark(Pane pane, string? markPath)
    {
        var list = pane.List;
        if (markPath == null || !list.IsHandleCreated) return;
        int target;
        if (pane.IndexByPath.TryGetValue(markPath, out int p) && p < pane.Entries.Count)
            target = p;
        else
        {
            int focus = FocusedIndex(list);
            int firstSel = (int)SendMessage(list.Handle, LVM_GETNEXTITEM, new IntPtr(-1),
                new IntPtr(LVNI_SELECTED));
            target = firstSel >= 0 && focus >= firstSel ? firstSel : focus;
        }
        if (target >= 0)
            SendMessage(list.Handle, LVM_SETSELECTIONMARK, IntPtr.Zero, new IntPtr(target));
    }

    /// <summary>
    /// When the selection covers every entry, one LVM_SETITEMSTATE with index -1 selects all rows
    /// at once. Otherwise each path is selected individually, skipping the focus index, which was
    /// already passed to SelectIndex.
    /// </summary>
    private void Reselect(Pane pane, int focus, List<string> selected)
    {
        SelectIndex(pane, focus);
        if (selected.Count <= 1 || !pane.List.IsHandleCreated) return;
        if (selected.Count == pane.Entries.Count && selected.TrueForAll(pane.IndexByPath.ContainsKey))
        {
            _suppressStatus++;
            try
            {
                var item = new LVITEM { mask = LVIF_STATE, state = LVIS_SELECTED, stateMask = LVIS_SELECTED };
                SendMessage(pane.List.Handle, LVM_SETITEMSTATE, new IntPtr(-1), ref item);
            }
            finally { _suppressStatus--; }
            ScheduleStatusUpdate();
            return;
        }
        _suppressStatus++;
        try
        {
            foreach (var path in selected)
                if (pane.IndexByPath.TryGetValue(path, out int idx) && idx != focus)
                {
                    var item = new LVITEM { mask = LVIF_STATE, state = LVIS_SELECTED, stateMask = LVIS_SELECTED };
                    SendMessage(pane.List.Handle, LVM_SETITEMSTATE, new IntPtr(idx), ref item);
                }
        }
        finally { _suppressStatus--; }
        ScheduleStatusUpdate();
    }
}
