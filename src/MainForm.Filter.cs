/*
 * Keeps a per-pane text filter over the listed entries, releases the form's timers, watchers and
 * handles on disposal, and defines the entry, pane, removable-media and progressive-listing types
 * the rest of the form uses. A filter is tied to one folder and search term through FilterKey;
 * FilterThisFolder opens the dialog, ShowFilter applies each text to the filter's full list, and
 * ClearFilter puts that full list back. While ShowFilter pushes a filtered list, _applyingFilter
 * is set so FilterIncoming passes that list through instead of treating it as a fresh full
 * listing. ProgressiveLoad takes sorted batches from a producer through Offer, merges them into
 * the pane on a timer in RunUntil, and Finish then puts the complete list and lands the selection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using WinForms = System.Windows.Forms;

namespace ExplorerNative
{
    public sealed partial class MainForm : WinForms.Form
    {
        private static readonly HashSet<WinForms.ToolStripMenuItem> _commandItems = new();

        /// <summary>
        /// Win32 matching, no skipped attributes so hidden and system entries are listed, and
        /// IgnoreInaccessible off so access errors reach the caller instead of being dropped; the
        /// buffer is 64 KB.
        /// </summary>
        private static readonly EnumerationOptions ListingOptions = new()
        {
            MatchType = MatchType.Win32,
            AttributesToSkip = FileAttributes.None,
            IgnoreInaccessible = false,
            BufferSize = 65536,
        };

        private static long _menuClosedAt = -3000L;

        /// <summary>
        /// Unsubscribes from AppleMusic.Grew first so no later event reaches a disposed form, and
        /// stops each timer before disposing it so no tick runs mid-teardown.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                AppleMusic.Grew -= OnAppleMusicGrew;
                _nowPlayingTimer.Stop();
                _nowPlayingTimer.Dispose();
                _availabilityTimer?.Stop();
                _availabilityTimer?.Dispose();
                _statusTimer?.Stop();
                _statusTimer?.Dispose();
                _prefetchTimer?.Stop();
                _prefetchTimer?.Dispose();
                _tabAnnounceTimer?.Stop();
                _tabAnnounceTimer?.Dispose();
                _emptyTimer?.Stop();
                _emptyTimer?.Dispose();
                _watchTimer?.Stop();
                _watchTimer?.Dispose();
                _detailsTimer?.Stop();
                _detailsTimer?.Dispose();
                _selectionSpeechTimer?.Stop();
                _selectionSpeechTimer?.Dispose();
                // Watchers are disarmed before listings are cancelled, so file events stop feeding
                // work into panes that are shutting down.
                foreach (var pane in _panes)
                    DisarmWatcher(pane);
                foreach (var pane in _panes)
                {
                    // Cancel is wrapped because it can throw, for example ObjectDisposedException
                    // when the source is already disposed, and one failure must not stop the rest
                    // of the cleanup.
                    try { pane.EnumCts?.Cancel(); } catch { }
                }
                _folderSizes.Dispose();
                _contextMenu?.Dispose();
                _ownedFont?.Dispose();
            }
            base.Dispose(disposing);
        }

        // ---- folder filter ----------------------------------------------

        private static string FilterKey(Pane pane) => pane.CurrentPath + "\n" + pane.SearchTerm;

        /// <summary>
        /// Filters a freshly loaded list for the pane. While _applyingFilter is set (ShowFilter
        /// sets it around its SetEntries call) the list is returned untouched, so a filtered subset
        /// is never stored as the full list.
        /// </summary>
        private List<Entry> FilterIncoming(Pane pane, List<Entry> entries)
        {
            if (_applyingFilter || pane.Filter == null)
                return entries;
            // The key joins the path and search term with a newline, so moving to another folder
            // or starting or ending a search drops the filter and shows everything.
            if (pane.Filter.Key != FilterKey(pane))
            {
                pane.Filter = null;
                return entries;
            }
            // The new list becomes the full set, so a refresh under an active filter re-filters
            // current contents rather than the snapshot taken when filtering began.
            pane.Filter.All = entries;
            return pane.Filter.Apply(entries);
        }

        /// <summary>
        /// Copies updated Entry records from the shown subset back into the filter's full list,
        /// matched by path without regard to case. Only paths already in All are replaced; rows
        /// only in pane.Entries are not added, and rows absent from it keep their old record. When
        /// both lists are the same object there is nothing to merge.
        /// </summary>
        private static void TakeInPlaceChanges(Pane pane, FolderFilter<Entry> filter)
        {
            if (ReferenceEquals(pane.Entries, filter.All))
                return;
            var current = new Dictionary<string, Entry>(pane.Entries.Count, StringComparer.OrdinalIgnoreCase);
            foreach (var entry in pane.Entries)
                current[entry.Path] = entry;
            var merged = new List<Entry>(filter.All.Count);
            foreach (var entry in filter.All)
                merged.Add(current.TryGetValue(entry.Path, out var updated) ? updated : entry);
            filter.All = merged;
        }

        /// <summary>
        /// Opens the filter dialog for the active pane and decides afterwards whether the filter
        /// stays, is cleared, or was already dropped by something else.
        /// </summary>
        private void FilterThisFolder()
        {
            var pane = Active;
            // An empty CurrentPath means the pane shows no folder, so there is nothing to filter.
            if (string.IsNullOrEmpty(pane.CurrentPath))
                return;
            if (pane.Searching)
            {
                Announce("Wait for the search to finish, then filter its results", false);
                return;
            }
            var filter = pane.Filter;
            // Reuses a filter only when it still belongs to this folder and search, so reopening
            // the dialog starts from the earlier text; otherwise a new filter snapshots the
            // current entries.
            if (filter == null || filter.Key != FilterKey(pane))
                filter = new FolderFilter<Entry>(FilterKey(pane), pane.Entries, e => (e.Name, e.IsDir, e.Size, e.Modified));
            pane.Filter = filter;
            WinForms.DialogResult result;
            // The dialog title names the search results or the folder, and its callback applies a
            // given text through ShowFilter while the dialog is open.
            using (var dialog = new FilterForm(pane.SearchTerm != null ? "these results" : FolderDisplayName(pane.CurrentPath), filter.Text, text => ShowFilter(pane, filter, text)))
                result = dialog.ShowDialog(this);
            // If pane.Filter was replaced or dropped while the dialog was up, for example by
            // navigation, the list is left alone and only focus is restored.
            if (!ReferenceEquals(pane.Filter, filter))
            {
                RestoreListFocus();
                return;
            }
            // A confirmed text that actually narrows the list keeps the filter and lands on the
            // first row; focus moves only if the pane is still the active one.
            if (result == WinForms.DialogResult.OK && filter.Narrows)
            {
                if (pane.Entries.Count > 0)
                    SelectIndex(pane, 0);
                if (ReferenceEquals(pane, Active))
                    FocusListAndRow(pane, pane.Entries.Count > 0);
                UpdateStatus();
                return;
            }
            // Cancel clears the filter and announces it; OK with a text that narrows nothing
            // clears it silently.
            ClearFilter(pane, result != WinForms.DialogResult.OK);
            RestoreListFocus();
        }

        /// <summary>
        /// Applies one filter text. It does nothing once the form is disposed or the pane holds a
        /// different filter, merges in-place row updates first so they survive, then replaces the
        /// shown list while keeping the focused path and announces shown versus total counts.
        /// </summary>
        private void ShowFilter(Pane pane, FolderFilter<Entry> filter, string text)
        {
            if (IsDisposed || !ReferenceEquals(pane.Filter, filter))
                return;
            TakeInPlaceChanges(pane, filter);
            filter.SetText(text);
            var shown = filter.Apply(filter.All);
            _applyingFilter = true;
            try
            {
                SetEntries(pane, shown, FocusedPathOf(pane));
            }
            finally
            {
                _applyingFilter = false;
            }
            if (filter.Narrows)
            {
                AnnounceOperation("filter.shown", FolderFilterWords.Showing(shown.Count, filter.All.Count));
                return;
            }
            AnnounceOperation("filter.cleared", FolderFilterWords.ShowingAll(filter.All.Count));
        }

        /// <summary>
        /// Removes the pane's filter and returns false when there was none. The full list is put
        /// back only when the pane is still on the same folder and search and is not already
        /// showing it; after navigation the filter is simply dropped.
        /// </summary>
        private bool ClearFilter(Pane pane, bool say = true)
        {
            var filter = pane.Filter;
            if (filter == null)
                return false;
            TakeInPlaceChanges(pane, filter);
            pane.Filter = null;
            if (filter.Key == FilterKey(pane) && !ReferenceEquals(pane.Entries, filter.All))
                SetEntries(pane, filter.All, FocusedPathOf(pane));
            if (say)
                AnnounceOperation("filter.cleared", FolderFilterWords.ShowingAll(filter.All.Count));
            return true;
        }

        /// <summary>
        /// Wording for the item count: with a narrowing filter for the current key, showing 12 of
        /// 40 gives FolderFilterWords.Showing(12, 40) followed by the Escape hint; otherwise the
        /// plain item count for total.
        /// </summary>
        private static string CountSaid(Pane pane, int total)
        {
            var filter = pane.Filter;
            if (filter == null || !filter.Narrows || filter.Key != FilterKey(pane))
                return NameRules.Items(total, "item");
            return FolderFilterWords.Showing(total, filter.All.Count) + ", filtered, Escape shows all";
        }

        // ---- small helpers ----------------------------------------------

        internal static string UpdateFailureText(Exception ex) => NameRules.PlainUpdateFailure(ex);

        /// <summary>
        /// Moves a path from one root to another when it starts with from, ignoring case:
        /// "C:\A\b.txt" with from "C:\A" and to "D:\X" gives "D:\X\b.txt". Returns null for a null
        /// path or one outside from.
        /// </summary>
        internal static string? Rebase(string? path, string from, string to)
        {
            if (path == null || !path.StartsWith(from, StringComparison.OrdinalIgnoreCase))
                return null;
            return to + path.Substring(from.Length);
        }

        /// <summary>
        /// The command's argument is discarded; run takes none.
        /// </summary>
        internal static void RegisterCommand(string id, string does, Action run, bool items = true)
            => Commands.Register(id, does, _ => run(), true, items, false);

        /// <summary>
        /// The pane, navigation id and path captured when a probe starts, checked later by IsStale.
        /// </summary>
        private struct ProbeState { public Pane pane; public int navigation; public string path; }

        /// <summary>
        /// A probe's result is stale if the form is gone, the pane navigated or changed path,
        /// another probe is running, or a load or search is in progress.
        /// </summary>
        private bool IsStale(ref ProbeState probe)
            => IsDisposed
               || probe.pane.NavigationId != probe.navigation
               || probe.pane.CurrentPath != probe.path
               || probe.pane.Probing != 0
               || probe.pane.Loading
               || probe.pane.Searching;

        private static bool HasFolder(Pane? pane) => pane != null && !string.IsNullOrEmpty(pane.CurrentPath);

        /// <summary>
        /// Only a count of exactly 1 takes "was"; 0 and 2 both give "were".
        /// </summary>
        internal static string WasOrWere(int n) => n != 1 ? "were" : "was";

        private void ExportSettingsFor(WinForms.IWin32Window owner) => ExportSettings(owner);

        // ---- entries and panes ------------------------------------------

        private sealed record Entry(string Path, string Name, bool IsDir, long Size, DateTime Modified)
        {
            public string? SizeOverride { get; set; }

            public string? DisplayOverride { get; set; }

            public byte[]? NameKey;

            /// <summary>
            /// Cached fold of the display name, computed on first use.
            /// </summary>
            private string? _folded;

            /// <summary>
            /// -1 means the stem has not been measured yet.
            /// </summary>
            private int _stemLength = -1;

            /// <summary>
            /// Set only when the stem could not be cut from the folded whole name and had to be
            /// folded separately.
            /// </summary>
            private string? _foldedStem;

            /// <summary>
            /// Folds the name and measures the stem ahead of time so later type-ahead lookups reuse
            /// both.
            /// </summary>
            public void PrepareTypeAhead()
            {
                var whole = _folded = TypeAhead.Fold(DisplayOverride ?? Name);
                MeasureStem(whole);
            }

            /// <summary>
            /// Returns the folded name to match typed text against. Folders, overridden display
            /// names, and the show-extensions setting use the whole name; otherwise the extension
            /// is left off.
            /// </summary>
            public ReadOnlySpan<char> FoldedDisplayName(bool showExtensions)
            {
                var whole = _folded ?? (_folded = TypeAhead.Fold(DisplayOverride ?? Name));
                if (showExtensions || DisplayOverride != null || IsDir)
                    return whole;
                if (_stemLength < 0) MeasureStem(whole);
                // The stem is either the separately folded stem or the first _stemLength chars of
                // the folded whole.
                return _foldedStem is { } s ? s.AsSpan() : whole.AsSpan(0, _stemLength);
            }

            /// <summary>
            /// Finds how much of the folded name is the stem. No dot, or only a leading dot as in
            /// ".profile", makes the whole name the stem. If folding returned the name itself, the
            /// stem ends at the last dot.
            /// </summary>
            private void MeasureStem(string whole)
            {
                var dot = Name.LastIndexOf('.');
                if (DisplayOverride != null || IsDir || dot <= 0) { _stemLength = whole.Length; return; }
                if (ReferenceEquals(whole, Name)) { _stemLength = dot; return; }
                var tail = Name.AsSpan(dot);
                // If the extension is ASCII and the folded name still ends with it exactly, the
                // stem is everything before it: a 9-char folded name ending ".txt" gives 5.
                if (Ascii.IsValid(tail) && whole.AsSpan().EndsWith(tail, StringComparison.Ordinal))
                {
                    _stemLength = whole.Length - tail.Length;
                    return;
                }
                // Otherwise folding may have changed lengths, so the name without its extension is
                // folded on its own.
                _foldedStem = TypeAhead.Fold(System.IO.Path.GetFileNameWithoutExtension(Name));
                _stemLength = _foldedStem.Length;
            }
        }

        /// <summary>
        /// All state for one file list: what it shows, loading and search flags, the active filter,
        /// the watcher and size-tracking data.
        /// </summary>
        private sealed class Pane
        {
            public required WinForms.ListView List;
            public CancellationTokenSource? EnumCts;
            public int CachedCount;
            public bool StaleRows;
            public string? SearchTerm;
            public bool SearchTruncated;
            /// <summary>
            /// Null when no filter is active; its Key ties it to CurrentPath and SearchTerm.
            /// </summary>
            public FolderFilter<Entry>? Filter;
            public bool Searching;
            public string? QuietSearchTerm;
            public bool SearchQuietly;
            public bool Loading;
            /// <summary>
            /// Compared against a captured value by IsStale to detect that navigation happened.
            /// </summary>
            public int NavigationId;
            /// <summary>
            /// Nonzero while a probe runs; IsStale treats any nonzero value as stale.
            /// </summary>
            public int Probing;
            public bool ReloadQuietly;
            public string? PendingName;
            public FileSystemWatcher? Watcher;
            public volatile bool SizeAllDirty;
            public long SizeCheckedAt;
            public bool SizeBusy;
            public string? ArmingPath;
            public string? WatchFailedPath;
            public long WatchFailedAt;
            public volatile bool WatchDead;
            public long WatchDiedAt;
            public int WatchGeneration;
            public RemovalWatch? Removal;
            public volatile bool NeedsRefresh;
            public ArchiveListing? Archive;
            /// <summary>
            /// Empty when the pane shows no folder; HasFolder and FilterThisFolder check this.
            /// </summary>
            public string CurrentPath = "";
            /// <summary>
            /// The list shown, which is the filtered subset while a narrowing filter is active.
            /// </summary>
            public List<Entry> Entries = new();
            public WinForms.ListViewItem[] ItemCache = Array.Empty<WinForms.ListViewItem>();
            /// <summary>
            /// Row index by path, ignoring case, used to find focused and preferred rows.
            /// </summary>
            public Dictionary<string, int> IndexByPath = new(StringComparer.OrdinalIgnoreCase);
            public readonly FolderPositionMemory Positions = new();
            public readonly TypeAheadBuffer TypeAhead = new();
            public string LastLoadedPath = "";
            /// <summary>
            /// A thread-safe set of paths; the byte value carries nothing.
            /// </summary>
            public readonly ConcurrentDictionary<string, byte> SizeDirty = new(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, (long WalkedAt, long WalkMs)> SizeWalks = new(StringComparer.OrdinalIgnoreCase);
            public string SizeWalksFor = "";
            public readonly WatchDebounce Debounce = new();
        }

        private sealed class FileListView : WinForms.ListView
        {
            public FileListView()
            {
                AccessibleRole = WinForms.AccessibleRole.List;
            }

            /// <summary>
            /// Raises an accessibility focus event for the given row so assistive tools follow the
            /// focused row.
            /// </summary>
            public void NotifyRowFocused(int index)
            {
                AccessibilityNotifyClients(WinForms.AccessibleEvents.Focus, index);
            }
        }

        // ---- removable media --------------------------------------------

        private sealed class RemovalWatch : IDisposable
        {
            /// <summary>
            /// Win32 values for CreateFileW: read attributes only, share read, write and delete,
            /// open an existing item, and backup semantics, needed to open a directory handle.
            /// </summary>
            private const uint FileReadAttributes = 0x80;
            private const uint FileShareAll = 7;
            private const uint OpenExisting = 3;
            private const uint FileFlagBackupSemantics = 0x02000000;
            /// <summary>
            /// DBT_DEVTYP_HANDLE: the notification filter names a handle rather than a device
            /// class.
            /// </summary>
            private const int DeviceTypeHandle = 6;

            /// <summary>
            /// Open directory handle on the watched volume; Release closes it while leaving the
            /// notification registered, Dispose does both.
            /// </summary>
            private SafeFileHandle? _handle;

            public nint Notify { get; private set; }

            public string Root { get; }

            private RemovalWatch(nint notify, string root, SafeFileHandle handle)
            {
                Notify = notify;
                Root = root;
                _handle = handle;
            }

            /// <summary>
            /// Registers device notifications for the volume holding path. UNC paths and drive
            /// types other than removable, fixed and CD are skipped, and any failure returns null,
            /// never throws.
            /// </summary>
            public static RemovalWatch? TryRegister(nint window, string path)
            {
                try
                {
                    var root = System.IO.Path.GetPathRoot(path);
                    if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
                        return null;
                    var type = new DriveInfo(root).DriveType;
                    if (type is not (DriveType.Removable or DriveType.Fixed or DriveType.CDRom))
                        return null;
                    var handle = CreateFileW(NameRules.ExactPath(path), FileReadAttributes, FileShareAll, IntPtr.Zero, OpenExisting, FileFlagBackupSemantics, IntPtr.Zero);
                    if (handle.IsInvalid)
                    {
                        handle.Dispose();
                        return null;
                    }
                    var filter = new DEV_BROADCAST_HANDLE
                    {
                        dbch_size = Marshal.SizeOf<DEV_BROADCAST_HANDLE>(),
                        dbch_devicetype = DeviceTypeHandle,
                        dbch_handle = handle.DangerousGetHandle(),
                    };
                    // Flags 0 means DEVICE_NOTIFY_WINDOW_HANDLE, so events arrive as messages to
                    // that window. On failure the handle is closed so nothing is left open.
                    var notify = RegisterDeviceNotificationW(window, ref filter, 0);
                    if (notify == IntPtr.Zero)
                    {
                        handle.Dispose();
                        return null;
                    }
                    return new RemovalWatch(notify, root, handle);
                }
                catch
                {
                    return null;
                }
            }

            public void Release()
            {
                _handle?.Dispose();
                _handle = null;
            }

            /// <summary>
            /// Notify is zeroed after unregistering so a second Dispose does not unregister again.
            /// </summary>
            public void Dispose()
            {
                Release();
                if (Notify != IntPtr.Zero)
                    UnregisterDeviceNotification(Notify);
                Notify = IntPtr.Zero;
            }
        }

        // ---- progressive listing ----------------------------------------

        private sealed partial class ProgressiveLoad
        {
            /// <summary>
            /// The first partial list is shown after 250 ms and then refreshed every 300 ms until
            /// the producer finishes.
            /// </summary>
            private const int FirstShowMilliseconds = 250;
            private const int RefreshMilliseconds = 300;

            private readonly MainForm _form;
            private readonly Pane _pane;
            private readonly string _path;
            private readonly string? _prefer;
            private readonly CancellationToken _token;
            private readonly Comparison<Entry> _order;
            /// <summary>
            /// Set once the selection has been placed, so later merges do not move it again.
            /// </summary>
            private bool _landed;
            /// <summary>
            /// When false, Offer ignores batches and RunUntil just awaits the producer.
            /// </summary>
            private readonly bool _enabled;

            public bool Shown { get; private set; }

            /// <summary>
            /// Sorted batches from Offer, possibly enqueued while ShowArrived dequeues on another
            /// thread.
            /// </summary>
            private readonly ConcurrentQueue<List<Entry>> _arrived = new();
            private List<Entry> _shown = new();
            /// <summary>
            /// Paths already taken from the queue, ignoring case, so a path repeated across batches
            /// appears once.
            /// </summary>
            private readonly HashSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);

            public ProgressiveLoad(MainForm form, Pane pane, string path, string? prefer, CancellationToken token, bool enabled = true)
            {
                _enabled = enabled;
                _form = form;
                _pane = pane;
                _path = path;
                _prefer = prefer;
                _token = token;
                _order = form.ListOrder(path);
            }

            /// <summary>
            /// Copies the batch so the caller keeps its list, and sorts it by the list order so
            /// ShowArrived can merge it with a plain sorted merge.
            /// </summary>
            public void Offer(List<Entry> batch)
            {
                if (batch.Count == 0 || !_enabled)
                    return;
                var sorted = new List<Entry>(batch);
                PrepareSortKeys(sorted);
                sorted.Sort(_order);
                _arrived.Enqueue(sorted);
            }

            /// <summary>
            /// Returns the producer's result. A listing done within 250 ms is never shown
            /// partially; otherwise arrived rows are shown at 250 ms and then every 300 ms. A
            /// cancelled token makes the delay task complete first, and the next line then throws.
            /// </summary>
            public async Task<List<Entry>> RunUntil(Task<List<Entry>> producing)
            {
                if (!_enabled)
                    return await producing;
                var wait = FirstShowMilliseconds;
                while (true)
                {
                    if (await Task.WhenAny(producing, Task.Delay(wait, _token)) == producing)
                        return await producing;
                    _token.ThrowIfCancellationRequested();
                    if (_form.IsDisposed)
                        throw new OperationCanceledException();
                    ShowArrived();
                    wait = RefreshMilliseconds;
                }
            }

            /// <summary>
            /// Drains every queued batch, drops paths already seen, and merges the rest into one
            /// sorted list before adding it to the shown rows.
            /// </summary>
            private void ShowArrived()
            {
                List<Entry>? incoming = null;
                while (_arrived.TryDequeue(out var batch))
                {
                    var fresh = new List<Entry>(batch.Count);
                    foreach (var entry in batch)
                    {
                        if (_seen.Add(entry.Path))
                            fresh.Add(entry);
                    }
                    if (fresh.Count != 0)
                        incoming = incoming == null ? fresh : MergeSorted(incoming, fresh, _order);
                }
                if (incoming == null)
                    return;
                // Once rows are shown and a selection mark lies inside them, rows sorting before
                // the marked row are held back so the mark keeps its index; they are already in
                // _seen and appear with Finish's complete list.
                if (Shown)
                {
                    var markIndex = LastMarkedIndex(_pane);
                    if (markIndex >= 0 && markIndex < _shown.Count)
                    {
                        var marked = _shown[markIndex];
                        incoming = incoming.FindAll(e => _order(e, marked) >= 0);
                        if (incoming.Count == 0)
                            return;
                    }
                }
                // Upper-bound binary search for the first shown row that sorts after the first
                // incoming row; rows before it are unaffected by the merge. With a, c, e shown and
                // d incoming, low ends at 2. The unsigned shift keeps the midpoint from
                // overflowing.
                int low = 0, high = _shown.Count;
                while (low < high)
                {
                    var mid = (low + high) >>> 1;
                    if (_order(_shown[mid], incoming[0]) <= 0)
                        low = mid + 1;
                    else
                        high = mid;
                }
                _shown = MergeSorted(_shown, incoming, _order);
                Put(_shown, low);
            }

            /// <summary>
            /// Puts the complete list. If nothing has landed and no row is current, it chooses a
            /// row typed during loading, then the preferred path, then the first row when
            /// SelectFirstItemOnNavigate is on.
            /// </summary>
            public void Finish(List<Entry> entries)
            {
                Put(entries, 0);
                if (!_landed && CurrentIndex(_pane) < 0)
                {
                    _landed = true;
                    var typed = TypedRow(entries);
                    var target = typed >= 0 ? typed
                        : _prefer != null && _pane.IndexByPath.TryGetValue(_prefer, out var preferred) ? preferred
                        : _form._settings.SelectFirstItemOnNavigate && entries.Count > 0 ? 0 : -1;
                    if (target >= 0)
                    {
                        _form.SelectIndex(_pane, target);
                        _form.FocusListAndRow(_pane, true);
                    }
                }
                _pane.TypeAhead.Release(Environment.TickCount64);
            }

            /// <summary>
            /// The first call decides whether to land now: yes when there is no preferred path, it
            /// is present, or a typed row matches; otherwise rows are shown without landing so the
            /// preferred row can be picked once it arrives.
            /// </summary>
            private void Put(List<Entry> entries, int unchanged = 0)
            {
                if (!Shown)
                {
                    Shown = true;
                    var preferHere = _prefer == null || entries.Exists(e => string.Equals(e.Path, _prefer, StringComparison.OrdinalIgnoreCase));
                    var typedHere = TypedRow(entries) >= 0;
                    if (preferHere | typedHere)
                    {
                        _form.SetEntries(_pane, entries, _prefer);
                        _landed = true;
                        _form.FocusListAndRow(_pane, true);
                        return;
                    }
                    _form.SetEntriesWithoutLanding(_pane, entries);
                    return;
                }
                var focused = FocusedPathOf(_pane);
                var selected = _form.SelectedPathsOf(_pane);
                // When the mark lies inside the unchanged prefix (including no mark, -1),
                // replacing the rows cannot move it, so no reselection is needed.
                var markUntouched = unchanged > LastMarkedIndex(_pane);
                var markPath = markUntouched ? null : SelectionMarkPathOf(_pane);
                _form.ReplaceEntriesInPlace(_pane, entries, unchanged);
                // A focused row still present wins over type-ahead and the preferred path; it is
                // reselected only if its index moved or several rows were selected.
                if (focused != null && _pane.IndexByPath.TryGetValue(focused, out var index))
                {
                    _landed = true;
                    _pane.TypeAhead.Release(Environment.TickCount64);
                    if (!markUntouched)
                    {
                        if (index != CurrentIndex(_pane) || selected.Count > 1)
                            _form.Reselect(_pane, index, selected);
                        RestoreSelectionMark(_pane, markPath);
                    }
                    return;
                }
                // Before landing, a row matching typed text beats the preferred path.
                if (!_landed)
                {
                    var typed = TypedRow(entries);
                    if (typed >= 0)
                    {
                        _landed = true;
                        _pane.TypeAhead.Release(Environment.TickCount64);
                        _form.SelectIndex(_pane, typed);
                        _form.FocusListAndRow(_pane, true);
                        return;
                    }
                }
                if (!_landed && _prefer != null && _pane.IndexByPath.TryGetValue(_prefer, out var preferred))
                {
                    _landed = true;
                    _pane.TypeAhead.Release(Environment.TickCount64);
                    _form.SelectIndex(_pane, preferred);
                    _form.FocusListAndRow(_pane, true);
                }
            }

            /// <summary>
            /// Index of the first entry matching the current type-ahead text, using folded names
            /// that follow the ShowExtensions setting; -1 when nothing is typed or the list is
            /// empty.
            /// </summary>
            private int TypedRow(List<Entry> entries)
            {
                var typed = _pane.TypeAhead.Current(Environment.TickCount64);
                if (typed.Length == 0 || entries.Count == 0)
                    return -1;
                var extensions = _form._settings.ShowExtensions;
                return TypeAhead.FindFolded(entries.Count, i => entries[i].FoldedDisplayName(extensions), typed, -1);
            }
        }
    }
}
