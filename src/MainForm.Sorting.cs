using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ExplorerNative;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Everything the folder contains, in the folder's own sort order (see <see cref="ListOrder"/>). The rows
    /// reach <paramref name="offer"/> between the first file and the last, still unsorted and without the user's
    /// name keys — a preview, never the view.
    /// </summary>
    private List<Entry> EnumerateSorted(string path, Action<List<Entry>>? offer, CancellationToken token)
    {
        var result = new List<Entry>();
        bool showHidden = _settings.ShowHiddenFiles;
        bool showSystem = _settings.ShowSystemFiles;

        // Google Drive's tree comes from its feed, not Windows' enumeration — the provider serving it emits
        // cloud placeholders as ordinary files, so listing one's folder on its own answers every row as empty.
        if (Drive is { } drive && drive.TryListing(path, out var listing))
        {
            foreach (var placed in listing)
            {
                var row = new Entry(Path.Combine(path, placed.Name), placed.Name, placed.IsFolder, placed.Size, placed.Modified);
                row.PrepareTypeAhead();
                result.Add(row);
            }
        }
        else
        {
            // With no one to offer rows to, no batch list is kept and the loop only fills result.
            List<Entry>? unsorted = offer == null ? null : new List<Entry>(256);
            long lastOffer = Environment.TickCount64;
            foreach (var row in new FileSystemEnumerable<Entry>(NameRules.ExactPath(path), (ref FileSystemEntry found) => RowFrom(ref found), ListingOptions)
                     {
                         ShouldIncludePredicate = (ref FileSystemEntry entry) =>
                         (showHidden || (entry.Attributes & (FileAttributes.Hidden | WinListing.VirtualAttribute)) == 0)
                         && (showSystem || (entry.Attributes & FileAttributes.System) == 0)
                     })
            {
                // Cancellation is checked once per row, so a slow folder stops between rows rather
                // than after the whole listing.
                token.ThrowIfCancellationRequested();
                // The batch goes out when it reaches 500 rows or 150 ms have passed since the last
                // one, whichever comes first; an empty batch is never offered.
                if (unsorted is { Count: > 0 } && (unsorted.Count >= 500 || Environment.TickCount64 - lastOffer > 150))
                {
                    offer!(unsorted);
                    // A new list rather than Clear: the list just offered now belongs to the
                    // receiver, which may still be reading it.
                    unsorted = new List<Entry>(256);
                    lastOffer = Environment.TickCount64;
                }
                result.Add(row);
                // The same row goes into both lists; result stays whole for the sort, and unsorted
                // only carries the rows since the last offer.
                unsorted?.Add(row);
            }
            // Rows left over after the last row read are offered once more, so every row reaches
            // the preview even when the listing ends between batches.
            if (unsorted is { Count: > 0 })
            {
                offer!(unsorted);
            }
        }

        return SortLikeAFolder(result, path);
    }

    /// <summary>Turns one row's native find result into a row.</summary>
    private static Entry RowFrom(ref FileSystemEntry found)
    {
        // A folder's size is never read; a file's length came back with the listing itself.
        bool isDirectory = found.IsDirectory;
        DateTime modified;
        try
        {
            // Converted to local time once here, so every sort and view compares the same values.
            modified = found.LastWriteTimeUtc.UtcDateTime.ToLocalTime();
        }
        catch
        {
            // An out-of-range write time throws when converted; the row keeps a date and loses the exact value.
            modified = default;
        }
        var row = new Entry(NameRules.PlainPath(found.ToFullPath()), found.FileName.ToString(), isDirectory, isDirectory ? -1 : found.Length, modified);
        row.PrepareTypeAhead();
        return row;
    }

    /// <summary>
    /// A folder's rows in its own order: columns, direction and "folders first" exactly as that folder's
    /// heading lets them be set. Reorders the rows it is given and returns them — EnumerateSorted's
    /// finished result and ResortActive both come out of this, so a folder's rows wear one shape wherever
    /// they were read. Name keys are made only when about to be used, and dropped at the end.
    /// </summary>
    private List<Entry> SortLikeAFolder(List<Entry> result, string folder)
    {
        PrepareSortKeys(result);
        result.Sort(ListOrder(folder));
        // Keys are dropped once sorted so the rows kept by the view don't hold a second copy of
        // every name.
        foreach (var item in result)
        {
            item.NameKey = null;
        }
        return result;
    }

    /// <summary>
    /// Gives every row its sort key, in parallel for a large folder. Identical to the serial loop: each
    /// row's key is the same either way.
    /// </summary>
    private static void PrepareSortKeys(List<Entry> rows)
    {
        // Below 8192 rows the cost of starting parallel work outweighs the key computation, so the
        // keys are made in order.
        if (rows.Count < 8192)
        {
            foreach (var item in rows)
            {
                item.NameKey ??= NameRules.LogicalKey(item.Name);
            }
            return;
        }

        Parallel.For(0, rows.Count, i =>
        {
            var item = rows[i];
            // Each index is visited by exactly one worker, so no two threads write the same row's
            // key.
            item.NameKey ??= NameRules.LogicalKey(rows[i].Name);
        });
    }

    /// <summary>
    /// The column a folder is sorted by, and which way — that folder's own remembered sort if there is one,
    /// otherwise the one set for every folder. Every place a folder's rows are read goes through this, so a
    /// folder sorts one way wherever it is shown.
    /// </summary>
    private (SortColumn, bool) SortFor(string folder)
    {
        return FolderSortOf(folder) ?? (_settings.SortBy, _settings.SortAscending);
    }

    private (SortColumn By, bool Ascending)? FolderSortOf(string folder)
    {
        if (string.IsNullOrEmpty(folder))
        {
            return null;
        }

        var table = _settings.FolderSorts;
        if (table == null || table.Count == 0)
        {
            return null;
        }

        // Slash used differently, a trailing slash on a remembered root — the same folder either way.
        string key = FolderSortKey(folder);
        string? saved = null;
        foreach (var item in table)
        {
            // Both sides go through FolderSortKey, so "C:" and "C:\" or a trailing slash on either
            // side still match, ignoring case.
            if (string.Equals(FolderSortKey(item.Key), key, StringComparison.OrdinalIgnoreCase))
            {
                saved = item.Value;
                break;
            }
        }

        if (saved == null)
        {
            return null;
        }

        // A saved value is "<column> ascending|descending"; an unknown column gives no remembered
        // sort, and a missing or unknown second word means ascending. For example "Size
        // descending" gives (Size, false).
        string[] words = saved.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || !Enum.TryParse(words[0], true, out SortColumn by))
        {
            return null;
        }

        bool ascending = words.Length < 2 || !words[1].Equals("descending", StringComparison.OrdinalIgnoreCase);
        return (by, ascending);
    }

    /// <summary>One spelling of a folder for this table: trailing slashes off, a root's one kept.</summary>
    private static string FolderSortKey(string folder)
    {
        string key = Path.TrimEndingDirectorySeparator(folder);
        // "C:\" trims to "C:", which names the drive's current folder, not its root; the backslash
        // is put back so the root keeps one spelling.
        return key.EndsWith(':') ? key + "\\" : key;
    }

    /// <summary>Remembers a folder's column for it — or, with null, drops the remembered one so it goes to the default.</summary>
    private void SetFolderSort(string folder, (SortColumn By, bool Ascending)? sort)
    {
        string key = FolderSortKey(folder);
        var remaining = new Dictionary<string, string>();
        // The table is rebuilt rather than edited so every spelling of this folder is removed, not
        // only one that matches exactly.
        foreach (var item in _settings.FolderSorts ?? Enumerable.Empty<KeyValuePair<string, string>>())
        {
            if (!string.Equals(FolderSortKey(item.Key), key, StringComparison.OrdinalIgnoreCase))
            {
                remaining[item.Key] = item.Value;
            }
        }

        if (sort.HasValue)
        {
            // Stored under the normalised key; this is the text FolderSortOf parses back.
            remaining[key] = sort.Value.By + (sort.Value.Ascending ? " ascending" : " descending");
        }

        _settings.FolderSorts = remaining;
        _settings.Save();
        ResortActive();
        // Read back after saving, so the announcement reports what took effect, including the
        // default when the folder's own sort was dropped.
        var (now, ascending) = SortFor(folder);
        AnnounceOperation("nav.sorted", (sort == null ? "Default order, " : "") + "sorted by " + SortName(now) + ", " + (ascending ? "ascending" : "descending"));
    }

    /// <summary>The direction a column is sorted in when it is first chosen.</summary>
    private static bool StartsAscending(SortColumn column)
    {
        return NameRules.StartsAscending(column);
    }

    /// <summary>Sorts the active pane's rows again in its folder's order, keeping the focused row and the selection.</summary>
    private async void ResortActive()
    {
        var pane = Active;
        // A listing still loading will be sorted when it finishes; reloading it picks up the new
        // order instead of resorting rows that are about to be replaced.
        if (pane.Loading)
        {
            Refresh_();
            return;
        }

        try
        {
            var shown = pane.Entries;
            string? focused = FocusedPathOf(pane);
            string folder = pane.CurrentPath;
            // With a filter active, its full set of rows is sorted, not just the rows that pass
            // the filter.
            var rows = new List<Entry>((IEnumerable<Entry>?)pane.Filter?.All ?? shown);
            var sorted = await Task.Run(() => SortLikeAFolder(rows, folder));
            // The pane may have been reloaded or moved while the sort ran on a worker; then these
            // rows are stale and are not shown.
            if (IsDisposed || !ReferenceEquals(pane.Entries, shown) || pane.CurrentPath != folder)
            {
                return;
            }

            // The selection is read after the await so changes made while sorting are kept.
            var selection = SelectedPathsOf(pane);
            SetEntries(pane, sorted, focused);
            // A single selected row is just the focused one, which SetEntries already restores.
            if (selection.Count > 1 && focused != null && pane.IndexByPath.TryGetValue(focused, out var again))
            {
                Reselect(pane, again, selection);
            }
        }
        catch (Exception ex)
        {
            ShowStatus("Could not sort: " + ex.Message);
        }
    }

    private static string SortName(SortColumn column)
    {
        return NameRules.SortsAs(column) switch
        {
            SortColumn.Size => "size",
            SortColumn.Modified => "date modified",
            _ => "name",
        };
    }

    /// <summary>The "Sort this folder by" menu: ordinary folders get the columns, Apple Music folders their own sorts.</summary>
    private ToolStripMenuItem BuildSortMenu()
    {
        var menu = new ToolStripMenuItem("Sort this folder &by");
        var byName = new ToolStripMenuItem("&Name");
        var bySize = new ToolStripMenuItem("&Size");
        var byDate = new ToolStripMenuItem("Date &modified");
        var ascendingItem = new ToolStripMenuItem("&Ascending");
        var descendingItem = new ToolStripMenuItem("&Descending");
        var useDefault = new ToolStripMenuItem("&Use the default order");

        void Choose(SortColumn column)
        {
            string folder = Active.CurrentPath;
            var (current, ascending) = SortFor(folder);
            // Switching between columns that sort as the same kind keeps the current direction;
            // otherwise the new column starts in its usual direction.
            bool startAscending = NameRules.SortsAs(current) == NameRules.SortsAs(column) ? ascending : StartsAscending(column);
            SetFolderSort(folder, (column, startAscending));
        }

        void Direction(bool ascending)
        {
            string folder = Active.CurrentPath;
            var (current, _) = SortFor(folder);
            SetFolderSort(folder, (current, ascending));
        }

        byName.Click += (_, _) => Choose(SortColumn.Name);
        bySize.Click += (_, _) => Choose(SortColumn.Size);
        byDate.Click += (_, _) => Choose(SortColumn.Modified);
        ascendingItem.Click += (_, _) => Direction(true);
        descendingItem.Click += (_, _) => Direction(false);
        useDefault.Click += (_, _) => SetFolderSort(Active.CurrentPath, null);
        // The same item instances are reused every time the menu opens; they are cleared and added
        // back because the Apple Music branch replaces them.
        var fileItems = new ToolStripItem[] { byName, bySize, byDate, new ToolStripSeparator(), ascendingItem, descendingItem, new ToolStripSeparator(), useDefault };
        menu.DropDownItems.AddRange(fileItems);
        menu.DropDownOpening += (_, _) =>
        {
            string folder = Active.CurrentPath;
            menu.DropDownItems.Clear();
            if (AppleMusic.Is(folder))
            {
                PopulateAppleSortMenu(menu, folder);
                return;
            }

            menu.DropDownItems.AddRange(fileItems);
            var (by, ascending) = SortFor(folder);
            var sortsAs = NameRules.SortsAs(by);
            bySize.Checked = sortsAs == SortColumn.Size;
            byDate.Checked = sortsAs == SortColumn.Modified;
            // Name is checked for every column that sorts as neither size nor date.
            byName.Checked = !bySize.Checked && !byDate.Checked;
            ascendingItem.Checked = ascending;
            descendingItem.Checked = !ascending;
            useDefault.Checked = FolderSortOf(folder) == null;
        };
        return menu;
    }

    /// <summary>Fills the sort menu with the sorts an Apple Music folder offers.</summary>
    private void PopulateAppleSortMenu(ToolStripMenuItem menu, string folder)
    {
        var sorts = AppleMusic.SortsFor(folder);
        if (sorts.Count == 0)
        {
            menu.DropDownItems.Add(new ToolStripMenuItem("No sorting here") { Enabled = false });
            return;
        }

        var (currentBy, currentAsc) = AppleSortFor(folder);
        foreach (var sort in sorts)
        {
            string text = sort != AppleMusic.Sort.Apple
                ? Capitalise(AppleMusic.SortName(sort))
                : AppleMusic.AppleOrderName(folder) ?? "Apple's order";
            var item = new ToolStripMenuItem(text) { Checked = sort == currentBy };
            var chosen = sort;
            item.Click += (_, _) =>
            {
                // Choosing the current sort again keeps its direction; a different sort starts in
                // its own usual direction.
                bool ascending = chosen == currentBy ? currentAsc : AppleMusic.StartsAscending(chosen);
                SetAppleSort(folder, (chosen, ascending));
            };
            menu.DropDownItems.Add(item);
        }

        menu.DropDownItems.Add(new ToolStripSeparator());
        var ascendingItem = new ToolStripMenuItem(Capitalise(AppleDirection(folder, currentBy, true))) { Checked = currentAsc };
        var descendingItem = new ToolStripMenuItem(Capitalise(AppleDirection(folder, currentBy, false))) { Checked = !currentAsc };
        ascendingItem.Click += (_, _) => SetAppleSort(folder, (currentBy, true));
        descendingItem.Click += (_, _) => SetAppleSort(folder, (currentBy, false));
        // For a recently added order, descending (newest first) is listed above ascending.
        bool newestFirst = currentBy == AppleMusic.Sort.Apple && IsRecentlyAddedOrder(folder);
        menu.DropDownItems.Add(newestFirst ? descendingItem : ascendingItem);
        menu.DropDownItems.Add(newestFirst ? ascendingItem : descendingItem);
        menu.DropDownItems.Add(new ToolStripSeparator());
        var useDefault = new ToolStripMenuItem("Use the default order") { Checked = AppleSortIsDefault(folder) };
        useDefault.Click += (_, _) => SetAppleSort(folder, null);
        menu.DropDownItems.Add(useDefault);
    }

    private static string Capitalise(string s)
    {
        return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
    }

    /// <summary>Whether an Apple Music folder has no sort of its own remembered.</summary>
    private bool AppleSortIsDefault(string folder)
    {
        string key = FolderSortKey(folder);
        foreach (var item in _settings.FolderSorts ?? new Dictionary<string, string>())
        {
            // Only a remembered value with the Apple prefix counts, so an ordinary column sort on
            // the same key still leaves the Apple default in force.
            if (string.Equals(FolderSortKey(item.Key), key, StringComparison.OrdinalIgnoreCase) && item.Value.StartsWith(AppleSortPrefix, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The order a folder's rows are sorted in: its column and direction, with folders set apart first when
    /// the user asked for that.
    /// </summary>
    private Comparison<Entry> ListOrder(string folder)
    {
        var (column, ascending) = SortFor(folder);
        var bare = ComparerFor(column);
        bool foldersFirst = _settings.FoldersFirst;
        return (a, b) =>
        {
            // Folders-first is applied before direction, so a descending sort still keeps folders
            // above files.
            if (foldersFirst && a.IsDir != b.IsDir)
            {
                return a.IsDir ? -1 : 1;
            }

            int byColumn = bare(a, b);
            // Only the column comparison is negated; the tie-break on name and path inside it
            // flips with it, so the order stays total either way.
            return ascending ? byColumn : -byColumn;
        };
    }

    /// <summary>
    /// One sorted listing and one more, sorted, as one sorted listing. Each addition is set down by binary
    /// search from the part already settled; nothing settled is compared again, and on a tie the row
    /// already there stays first.
    /// </summary>
    private static List<Entry> MergeSorted(List<Entry> into, List<Entry> batch, Comparison<Entry> order)
    {
        var result = new List<Entry>(into.Count + batch.Count);
        int placed = 0;
        foreach (var item in batch)
        {
            // The search starts at the last insertion point: batch is sorted, so no later row can
            // belong before it.
            int low = placed;
            int high = into.Count;
            while (low < high)
            {
                // Unsigned shift keeps the midpoint right even if low + high passes int.MaxValue.
                int middle = (low + high) >>> 1;
                // "<= 0" moves past equal rows, so an added row lands after every settled row it
                // ties with.
                if (order(into[middle], item) <= 0)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle;
                }
            }

            // Rows of into that sort before this addition are copied over once, and never compared
            // again.
            for (int i = placed; i < low; i++)
            {
                result.Add(into[i]);
            }

            result.Add(item);
            placed = low;
        }

        // Whatever is left of into sorts after every addition and is copied as is.
        for (int i = placed; i < into.Count; i++)
        {
            result.Add(into[i]);
        }

        return result;
    }

    /// <summary>The sort itself, folders mixed in — ListOrder is where folders are set apart.</summary>
    private static Comparison<Entry> ComparerFor(SortColumn column)
    {
        return NameRules.SortsAs(column) switch
        {
            SortColumn.Size => (a, b) =>
            {
                int bySize = a.Size.CompareTo(b.Size);
                return bySize != 0 ? bySize : CompareNames(a, b);
            },
            SortColumn.Modified => (a, b) =>
            {
                int byDate = a.Modified.CompareTo(b.Modified);
                return byDate != 0 ? byDate : CompareNames(a, b);
            },
            _ => CompareNames,
        };
    }

    /// <summary>
    /// Names compared the way the user expects — "10" after "9", "lib2" before "lib10" — with the path last, so
    /// two names this comparison cannot tell apart still sort one way, every time.
    /// </summary>
    private static int CompareNames(Entry a, Entry b)
    {
        return NameRules.CompareNames(a.Name, a.NameKey, a.Path, b.Name, b.NameKey, b.Path);
    }

    /// <summary>
    /// Whether a changing operation on this pane has to be refused: inside an archive and inside Apple Music
    /// every file is read-only. A refusal announces itself and leaves the pane exactly as it was.
    /// </summary>
    private bool RefuseInArchive()
    {
        if (AppleMusic.Is(Active.CurrentPath))
        {
            AnnounceOperation("applemusic.refused", "Apple Music can only be browsed and played here");
            RestoreListFocus();
            return true;
        }

        // Apple Music is checked first, so a pane that is both gets the Apple Music message.
        if (Active.Archive == null)
        {
            return false;
        }

        AnnounceOperation("archive.refused", "Archives are read-only here");
        RestoreListFocus();
        return true;
    }

    /// <summary>
    /// Asks for an archive's password on the UI thread, saying so when the last one was wrong. Null means
    /// declined, or that the window is gone and there is nobody left to ask.
    /// </summary>
    private string? AskArchivePassword(string archivePath, bool wrong)
    {
        // A prompt nobody can see would hang the worker thread on an answer that never comes; declining
        // through the same door Escape does quiets the worker without a sound.
        if (IsDisposed || !IsHandleCreated)
        {
            return null;
        }

        string? typed = null;
        try
        {
            // Invoke blocks this worker until the prompt closes, and the answer comes back through
            // the captured variable.
            Invoke(() =>
            {
                typed = PromptForm.AskPassword(this, "Password", wrong ? ArchivePasswords.WrongSaid(archivePath) : ArchivePasswords.Question(archivePath));
            });
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
        {
            return null;
        }

        return typed;
    }

    /// <summary>
    /// Runs a slow archive read on a worker: the progress window appears only if it takes longer than a
    /// second, and its cancel button stops it. Cancelled and failed each announce themselves; declined is
    /// quiet. Only success carries a value.
    /// </summary>
    private async Task<(bool Ok, T? Value)> RunArchiveWork<T>(string title, Func<IProgress<TransferProgress>, CancellationToken, T> work, string cancelledId, string cancelledText, string failedId, string failedText)
    {
        var cts = new CancellationTokenSource();
        using var window = new ProgressForm(title, _settings, cts, false);
        var progress = new Progress<TransferProgress>(p => window.Update(p));
        bool shown = false;
        RunningTransfers++;
        try
        {
            var task = Task.Run(() => work(progress, cts.Token));
            // Work done within a second never shows the window; a form disposed while waiting
            // shows nothing.
            if (await Task.WhenAny(task, Task.Delay(ArchiveWindowDelayMs)) != task && !IsDisposed)
            {
                window.Show();
                shown = true;
            }

            try
            {
                // Awaiting the task rethrows the work's own exception, so the catches below see
                // the real type.
                return (true, await task);
            }
            catch (ArchivePasswords.Declined)
            {
                return (false, default);
            }
            catch (OperationCanceledException)
            {
                if (!IsDisposed)
                {
                    AnnounceOperation(cancelledId, cancelledText);
                }

                return (false, default);
            }
            catch (Exception ex)
            {
                // A work still unwinding after the window was closed has nothing left to announce into.
                if (!IsDisposed)
                {
                    AnnounceOperation(failedId, failedText + ": " + ex.Message.TrimEnd('.'));
                }

                return (false, default);
            }
        }
        finally
        {
            RunningTransfers--;
            // The window is finished whether or not it was shown, and whatever the outcome.
            window.Finish();
            if (shown)
            {
                RestoreListFocus();
            }
        }
    }

    /// <summary>
    /// Opens the archive under <paramref name="pane"/> and goes to a folder inside it ("" for its top), putting
    /// the pane's previous archive back if the open never got as far as showing a listing.
    /// </summary>
    private async Task OpenArchiveAsync(Pane pane, string archivePath, string inner, string? preferPath, bool keepFocus = false)
    {
        // Incrementing the id makes any earlier navigation on this pane see that it lost the pane.
        int navigation = ++pane.NavigationId;
        var name = Path.GetFileName(archivePath);

        // Probing rather than Searching: an existing pane stays fully listable while this worker reads.
        pane.Probing = navigation;
        ArchiveListing? opened;
        try
        {
            var (ok, listing) = await RunArchiveWork(
                "Opening " + name,
                (progress, token) => ArchiveBrowser.Open(archivePath, progress, token),
                "archive.open.cancelled",
                "Opening cancelled",
                "archive.open.failed",
                "Could not open " + name);
            if (!ok || listing == null)
            {
                if (!IsDisposed)
                {
                    RestoreListFocus();
                }

                return;
            }

            opened = listing;
        }
        finally
        {
            // Probing is cleared only if no newer open has taken it over.
            if (pane.Probing == navigation)
            {
                pane.Probing = 0;
            }
        }

        if (IsDisposed)
        {
            return;
        }

        // A newer navigation started while the archive was read; this open gives way silently.
        if (pane.NavigationId != navigation)
        {
            return;
        }

        var before = pane.Archive;
        pane.Archive = opened;
        bool navigated = await NavigateAsync(ArchiveBrowser.VirtualPath(archivePath, inner), preferPath, pane, keepFocus: keepFocus);
        // When navigation fails and the pane is still outside the new archive, the previous
        // archive is put back only if the pane still sits inside it.
        if (!navigated && ReferenceEquals(pane.Archive, opened) && ArchiveBrowser.InnerPathOf(opened.ArchivePath, pane.CurrentPath) == null)
        {
            pane.Archive = before != null && ArchiveBrowser.InnerPathOf(before.ArchivePath, pane.CurrentPath) != null ? before : null;
            if (NeedsWatcher(pane) && ReferenceEquals(pane, Active) && Visible)
            {
                ArmWatcher(pane, pane.CurrentPath);
            }
        }

        if (navigated && opened.Warning is { } warning)
        {
            AnnounceOperation("archive.warning", warning);
        }
    }

    private async void OpenArchive(string archivePath)
    {
        try
        {
            await OpenArchiveAsync(Active, archivePath, "", null);
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
            {
                AnnounceOperation("archive.open.failed", "Could not open " + Path.GetFileName(archivePath) + ": " + ex.Message);
            }
        }
    }

    /// <summary>Re-reads an archive the user changed outside the program and shows it again where they were.</summary>
    private async Task RefreshArchiveAsync(Pane pane)
    {
        var archive = pane.Archive;
        if (archive == null)
        {
            return;
        }

        var inner = ArchiveBrowser.InnerPathOf(archive.ArchivePath, pane.CurrentPath) ?? "";
        await OpenArchiveAsync(pane, archive.ArchivePath, inner, FocusedPathOf(pane), keepFocus: true);
    }

    /// <summary>
    /// Goes to <paramref name="inner"/> inside the pane's archive, reporting whether it won the pane.
    /// </summary>
    private async Task<bool> ShowArchiveFolderAsync(Pane pane, ArchiveListing archive, string inner, string? preferPath, string? cameFrom, int mine, bool quiet, bool keepFocus)
    {
        // A path that is no longer a folder in the archive climbs to its nearest existing parent,
        // ending at the top ("").
        while (inner.Length > 0 && !archive.IsFolder(inner))
        {
            inner = ArchiveBrowser.ParentOf(inner);
        }

        string full = ArchiveBrowser.VirtualPath(archive.ArchivePath, inner);
        var token = BeginPaneWork(pane);
        pane.Searching = false;
        bool sameFolder = string.Equals(pane.LastLoadedPath, full, StringComparison.OrdinalIgnoreCase);
        int previousCount = pane.Entries.Count;
        var previousRow = sameFolder ? FocusedPathOf(pane) : null;
        if (keepFocus && sameFolder)
        {
            // Refreshing the same folder prefers the row the user was on over the one asked for.
            preferPath = previousRow ?? preferPath;
        }

        if (preferPath == null)
        {
            preferPath = PreferredRowFor(pane, full, cameFrom);
        }

        // Settings are read once here, on the UI thread, and travel to the worker.
        bool sizes = _settings.FolderSizes == FolderSizeMode.Automatic;
        var units = _settings.SizeUnits;
        var children = archive.Children(inner);
        pane.Probing = mine;

        List<Entry> entries;
        try
        {
            entries = await Task.Run(() =>
            {
                var shown = new List<Entry>(children.Count);
                foreach (var item in children)
                {
                    token.ThrowIfCancellationRequested();
                    var row = new Entry(ArchiveBrowser.VirtualPath(archive.ArchivePath, item.InnerPath), item.Name, item.IsDirectory, item.IsDirectory ? -1 : item.Size, item.Modified);
                    if (item.IsDirectory && sizes)
                    {
                        row.SizeOverride = SizeFormatter.Format(item.Size, units);
                    }

                    row.PrepareTypeAhead();
                    shown.Add(row);
                }

                return SortLikeAFolder(shown, full);
            }, token);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        finally
        {
            if (pane.Probing == mine)
            {
                pane.Probing = 0;
            }
        }

        // A cancelled or superseded load leaves the pane as it was.
        if (token.IsCancellationRequested || IsDisposed || pane.NavigationId != mine)
        {
            return false;
        }

        DisarmWatcher(pane);
        pane.CurrentPath = full;
        if (ReferenceEquals(pane, Active))
        {
            _pathLabel!.Text = full;
        }

        UpdateTitle();
        var selection = keepFocus && sameFolder ? SelectedPathsOf(pane) : null;
        SetEntries(pane, entries, preferPath);
        pane.LastLoadedPath = full;
        if (selection is { Count: > 1 })
        {
            var focused = FocusedPathOf(pane);
            if (focused != null && pane.IndexByPath.TryGetValue(focused, out var again))
            {
                Reselect(pane, again, selection);
            }
        }

        // A quiet refresh that lands on the same row doesn't announce it again.
        bool samePlace = sameFolder && previousRow != null && string.Equals(previousRow, FocusedPathOf(pane), StringComparison.OrdinalIgnoreCase);
        FocusListAndRow(pane, !(quiet && samePlace));
        // "Empty" is announced on arrival, or when a refresh empties a folder that had rows, never
        // again on each refresh of an empty one.
        if (entries.Count == 0 && ReferenceEquals(pane, Active) && (!sameFolder || previousCount > 0))
        {
            AnnounceOperation("nav.empty", "This folder is empty");
        }

        return true;
    }
}
