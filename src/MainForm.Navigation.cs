using Concentus;
using Microsoft.Web.WebView2.Core;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ExplorerNative;

public sealed partial class MainForm : Form
{
    private async Task<bool> ShowAppleMusicFolderAsync(Pane pane, string path, string? preferPath, string cameFrom, int mine, bool quiet, bool keepFocus)
    {
        string full = path.TrimEnd('\\');
        var token = BeginPaneWork(pane);
        pane.Searching = false;
        AppleMusicPlayer.Warm();
        AppleMusic.LoadPlaylistsSoon();
        bool sameFolder = string.Equals(pane.LastLoadedPath, full, StringComparison.OrdinalIgnoreCase);
        int previousCount = pane.Entries.Count;
        string? previousRow = sameFolder ? FocusedPathOf(pane) : null;
        // On a refresh of the same folder, the row that held focus wins over any requested row, so
        // re-reading never moves the user.
        if (keepFocus && sameFolder) preferPath = previousRow ?? preferPath;
        // Coming back up from a subfolder selects the child row it came from: for full
        // "::applemusic" and cameFrom "::applemusic\Albums\X", the prefix ends at the next
        // backslash, so "::applemusic\Albums" is preferred.
        if (preferPath is null && cameFrom.StartsWith(full + "\\", StringComparison.OrdinalIgnoreCase))
        {
            // The search starts one past the separator after full, so the slash found is the one
            // that ends the immediate child's name; with none, cameFrom is itself the child.
            int nextSlash = cameFrom.IndexOf('\\', full.Length + 1);
            preferPath = nextSlash < 0 ? cameFrom : cameFrom[..nextSlash];
        }
        // Re-reading the whole library must not put the selection back on whatever happened to be
        // playing. Only an actual navigation, where there is no current row to keep, follows the
        // now-playing track.
        if (preferPath is null && !keepFocus && full.Equals("::applemusic", StringComparison.OrdinalIgnoreCase)
            && !AppleMusic.Is(cameFrom))
        {
            string? current = AppleMusicPlayer.CurrentPath;
            if (!string.IsNullOrEmpty(current)) preferPath = current;
        }
        // The remembered position is only a fallback, after the focused row, the child came from
        // and the now-playing track.
        preferPath ??= pane.Positions.Recall(full);
        // Probing carries this navigation's id, and the finally below clears it only if no later
        // navigation has replaced it.
        pane.Probing = mine;
        // While the library is still reading, a blank list reads as "this library has nothing in it".
        // After 800ms, so a library answered quickly never hears it, say what is being waited for.
        // loaded lets a fast response turn it off.
        bool fromMemory = AppleMusic.HasCached(full);
        // Linked to the pane token, so leaving the folder also silences the delayed announcement,
        // and cancelling loaded after the listing returns does the same.
        var loaded = CancellationTokenSource.CreateLinkedTokenSource(token);
        Task.Delay(800, loaded.Token).ContinueWith(_ =>
        {
            // A cancelled delay means the listing came back first, or the pane moved on, so
            // nothing is said.
            if (_.IsCanceled) return;
            // BeginInvoke can throw once the window is closing; those two exceptions are swallowed
            // because the announcement no longer matters then.
            try { BeginInvoke(() => { if (pane.NavigationId == mine && pane == Active && !IsDisposed) AnnounceOperation("applemusic.loading", "Loading from Apple Music"); }); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }, TaskScheduler.Default);
        List<AppleMusic.Row> rows;
        try
        {
            rows = await AppleMusic.ListAsync(full, fresh: false, token, true);
        }
        catch (OperationCanceledException)
        {
            // Returning false here means the caller treats the navigation as not having happened.
            return false; // do not leave the address of a folder this pane is no longer in
        }
        catch (AppleMusicException exception)
        {
            if (pane.NavigationId == mine && !IsDisposed)
            {
                AnnounceOperation("applemusic.failed", exception.Message);
                RestoreListFocus();
            }
            return false;
        }
        finally
        {
            // Compared with mine so a newer navigation's probing mark is left in place.
            if (pane.Probing == mine) pane.Probing = 0;
            loaded.Cancel();
        }
        // The listing is awaited, so by now the user may have navigated away; only the navigation
        // that started this may write the pane.
        if (token.IsCancellationRequested || IsDisposed || pane.NavigationId != mine)
            return false;
        var (sort, ascending) = AppleSortFor(full);
        var entries = AppleEntries(AppleMusic.Ordered(full, rows, sort, ascending));
        DisarmWatcher(pane);
        pane.Archive = null;
        pane.CurrentPath = full;
        if (pane == Active)
            _pathLabel.Text = AppleMusic.DisplayPath(full);
        UpdateTitle();
        // The selection is read before SetEntries replaces the rows, because afterwards it would
        // describe the new list.
        var keepPaths = keepFocus && sameFolder ? SelectedPathsOf(pane) : null;
        SetEntries(pane, entries, preferPath);
        pane.LastLoadedPath = full;
        // A single selected row is already restored by preferPath; only a multiple selection needs
        // Reselect.
        if (keepPaths is not null && keepPaths.Count > 1)
        {
            string? focused = FocusedPathOf(pane);
            if (focused is not null && pane.IndexByPath.TryGetValue(focused, out int at))
                Reselect(pane, at, keepPaths);
        }
        // True only when a same-folder refresh left focus on the same row, which lets a quiet
        // refresh skip speaking the row again.
        bool rowHeldFocus = sameFolder && previousRow is not null
                            && string.Equals(previousRow, FocusedPathOf(pane), StringComparison.OrdinalIgnoreCase);
        FocusListAndRow(pane, !(quiet && rowHeldFocus));
        if (entries.Count == 0 && pane == Active)
        {
            // A refresh that lost its rows should not pretend nothing came back.
            if (!sameFolder || previousCount > 0)
                AnnounceOperation("nav.empty", full.Equals("::applemusic\\Search", StringComparison.OrdinalIgnoreCase)
                    ? "No searches yet. Press F1 to search Apple Music"
                    : "This list is empty");
        }
        // Refresh only after the cached rows are already in the list.
        if (fromMemory && AppleMusic.CanRefresh(full))
            RefreshAppleMusicQuietlyAsync(pane, full, mine, token);
        return true;
    }

    // Each row's name is the song, album, playlist or station itself.
    private static List<Entry> AppleEntries(List<AppleMusic.Row> rows)
    {
        var entries = new List<Entry>(rows.Count);
        foreach (var row in rows)
        {
            // A size of -1 with an empty SizeOverride leaves the size column blank for library
            // rows.
            var entry = new Entry(row.Path, row.Name, row.IsFolder, -1, default) { SizeOverride = "", DisplayOverride = row.Name };
            // Computed once here so type-ahead matching does not redo it on every key.
            entry.PrepareTypeAhead();
            entries.Add(entry);
        }
        return entries;
    }

    private async Task RefreshAppleMusicQuietlyAsync(Pane pane, string folder, int navigation, CancellationToken token)
    {
        List<AppleMusic.Row> fresh;
        // Any failure of a background refresh is ignored; the cached rows already shown stay.
        try { fresh = await AppleMusic.ListAsync(folder, fresh: true, token); }
        catch { return; }
        // The pane must still be on the same navigation and folder, or fresh rows for another
        // folder would replace what is shown.
        if (IsDisposed || token.IsCancellationRequested || pane.NavigationId != navigation
            || !string.Equals(pane.CurrentPath, folder, StringComparison.OrdinalIgnoreCase))
            return;
        ShowAppleRowsQuietly(pane, folder, fresh);
    }

    // The library listing of a folder grew in the background. Every pane showing that folder reads
    // it again on the UI thread, without speaking and without taking focus.
    private void OnAppleMusicGrew(string folder)
    {
        if (IsDisposed) return;
        try
        {
            // The grow notice can arrive on another thread; the whole walk over the panes runs on
            // the UI thread.
            BeginInvoke(async () =>
            {
                foreach (var pane in _panes)
                    if (!IsDisposed && string.Equals(pane.CurrentPath, folder, StringComparison.OrdinalIgnoreCase))
                    {
                        // A failed re-read leaves that pane as it was, and the other panes are
                        // still updated.
                        try { var fresh = await AppleMusic.ListAsync(folder, fresh: false, CancellationToken.None); ShowAppleRowsQuietly(pane, folder, fresh); }
                        catch (Exception) { }
                    }
            });
        }
        catch (InvalidOperationException) { }   // the window is already gone
    }

    // Called for a background grow and a background refresh. Only repaint when the rows really
    // differ, and never take focus or speak.
    private void ShowAppleRowsQuietly(Pane pane, string folder, List<AppleMusic.Row> rows)
    {
        var (sort, ascending) = AppleSortFor(folder);
        var fresh = AppleMusic.Ordered(folder, rows, sort, ascending);
        var current = pane.Entries;
        // Rows are equal only when every path and display name match in order; a renamed row with
        // the same path still repaints.
        if (current.Count == fresh.Count)
        {
            bool same = true;
            for (int i = 0; i < current.Count && same; i++)
                same = string.Equals(current[i].Path, fresh[i].Path, StringComparison.Ordinal)
                       && string.Equals(current[i].DisplayOverride, fresh[i].Name, StringComparison.Ordinal);
            if (same) return;
        }
        // Focus, selection, row index and selection mark are all taken before the rows are
        // replaced, since replacing them clears the list state.
        string? kept = FocusedPathOf(pane);
        var keptAll = SelectedPathsOf(pane);
        int onRow = CurrentIndex(pane);
        string? mark = SelectionMarkPathOf(pane);
        ReplaceEntriesInPlace(pane, AppleEntries(fresh), 0);
        if (kept is not null && pane.IndexByPath.TryGetValue(kept, out int at))
        {
            // If the focused row kept its index and it was the only selection, nothing needs
            // moving.
            if (at != onRow || keptAll.Count > 1) Reselect(pane, at, keptAll);
        }
        else if (fresh.Count > 0 && onRow >= 0)
            Reselect(pane, Math.Min(onRow, fresh.Count - 1), keptAll);
        RestoreSelectionMark(pane, mark);
    }

    // One remembered sort per library folder, kept in the folder sort settings so it survives
    // leaving and coming back. Without a remembered sort the folder's default applies.
    private (AppleMusic.Sort, bool) AppleSortFor(string folder)
    {
        string key = FolderSortKey(folder);
        // Keys are compared after FolderSortKey, so differently written forms of the same folder
        // share one sort.
        foreach (var pair in _settings.FolderSorts ?? new())
        {
            if (!string.Equals(FolderSortKey(pair.Key), key, StringComparison.OrdinalIgnoreCase)) continue;
            string[] parts = pair.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only values starting with AppleSortPrefix belong to the library; other folder sorts
            // with the same key are passed over.
            if (parts.Length == 0 || !parts[0].StartsWith(AppleSortPrefix, StringComparison.Ordinal)) continue;
            if (!Enum.TryParse(parts[0][AppleSortPrefix.Length..], out AppleMusic.Sort saved)) continue;
            // A missing second word counts as ascending; only the word "descending" turns it
            // around.
            bool saidAscending = parts.Length < 2 || !parts[1].Equals("descending", StringComparison.OrdinalIgnoreCase);
            return (saved, saidAscending);
        }
        return AppleMusic.DefaultSort(folder);
    }

    private void SetAppleSort(string folder, (AppleMusic.Sort, bool)? sort)
    {
        string key = FolderSortKey(folder);
        // The dictionary is rebuilt without any entry for this folder, so clearing the sort with
        // null removes it and no duplicate key forms.
        var dict = new Dictionary<string, string>();
        foreach (var pair in _settings.FolderSorts ?? new())
            if (!string.Equals(FolderSortKey(pair.Key), key, StringComparison.OrdinalIgnoreCase))
                dict[pair.Key] = pair.Value;
        // Only ever remember a sort the user chose; without one the folder goes back to its default.
        if (sort is { } chosen)
            dict[key] = AppleSortPrefix + chosen.Item1 + (chosen.Item2 ? " ascending" : " descending");
        _settings.FolderSorts = dict;
        _settings.Save();
        var pane = Active;
        // The list is reloaded quietly with focus kept, then the new sort is announced separately.
        _ = NavigateAsync(folder, FocusedPathOf(pane), pane, keepFocus: true, quiet: true);
        // Read back from the settings rather than from sort, so a cleared sort announces the
        // folder's default.
        var (by, direction) = AppleSortFor(folder);
        string said;
        if (by != AppleMusic.Sort.Apple)
            said = "Sorted by " + AppleMusic.SortName(by) + ", " + AppleDirection(folder, by, direction);
        else if (!IsRecentlyAddedOrder(folder))
            said = AppleMusic.AppleOrderName(folder) ?? "Apple's order";
        else
            said = Capitalise(AppleDirection(folder, by, direction));
        AnnounceOperation("nav.sorted", said);
    }

    private static bool IsRecentlyAddedOrder(string folder) =>
        string.Equals(AppleMusic.AppleOrderName(folder), "Recently added", StringComparison.Ordinal);

    // A library folder's own order is offered as "first to last" and "last to first" rather than
    // A to Z and Z to A.
    private static string AppleDirection(string folder, AppleMusic.Sort by, bool ascending)
    {
        // For "Recently added" the library's own order already runs newest first, so ascending
        // reads as most recently added first, the opposite of Sort.RecentlyAdded below.
        if (by == AppleMusic.Sort.Apple) return IsRecentlyAddedOrder(folder)
            ? (ascending ? "most recently added first" : "oldest added first")
            : (ascending ? "first to last" : "last to first");
        return by switch
        {
            AppleMusic.Sort.RecentlyAdded => ascending ? "oldest added first" : "most recently added first",
            AppleMusic.Sort.RecentlyUpdated or AppleMusic.Sort.ReleaseDate
                => ascending ? "oldest first" : "newest first",
            AppleMusic.Sort.Length => ascending ? "shortest first" : "longest first",
            _ => ascending ? "A to Z" : "Z to A",
        };
    }

    private void OpenAppleMusicRow(Entry entry)
    {
        // The search row is an action rather than a folder: activating it asks for a search.
        if (string.Equals(entry.Path, "::applemusic\\Search", StringComparison.OrdinalIgnoreCase))
        {
            AskAppleMusicSearch();
            return;
        }
        // A station row is an action rather than a song: Enter starts it. This check comes before
        // the folder check.
        var row = AppleMusic.ItemAt(entry.Path);
        // Station rows may be folders too, which is why this check must come before IsDir.
        if (row is not null && row.Kind == "station")
        {
            PlayAppleStation(entry.Path);
            return;
        }
        // Enter on the row already playing toggles play and pause instead of restarting it.
        if (AppleMusic.IsNowPlayingRow(Active.CurrentPath, entry.Path) && AppleMusicPlayer.IsActive
            && string.Equals(AppleMusicPlayer.CurrentPath, entry.Path, StringComparison.OrdinalIgnoreCase))
        {
            Program.RunAudioAction(AudioAction.PlayPause);
            return;
        }
        if (entry.IsDir)
        {
            Navigate(entry.Path);
            return;
        }
        Program.PlayAppleMusic(entry.Path);
    }

    // A station's contents change while it is being looked at, so it is read fresh and its first
    // playable row is started.
    private async void PlayAppleStation(string station)
    {
        try
        {
            // Thirty seconds bounds the wait; the timeout surfaces as OperationCanceledException
            // and is announced as too slow.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var all = await AppleMusic.ListAsync(station, fresh: true, cts.Token);
            if (IsDisposed) return;
            var ordered = AppleMusic.Ordered(station, all, AppleMusic.Sort.Apple, true);
            // Row is a value type, so an empty result gives a default row whose Path is null.
            var first = ordered.FirstOrDefault(r => !r.IsFolder);
            if (first.Path is null)
            {
                AnnounceOperation("applemusic.failed", "That station has nothing to play right now");
                return;
            }
            Program.PlayAppleMusic(first.Path);
        }
        catch (AppleMusicException exception)
        {
            AnnounceOperation("applemusic.failed", exception.Message);
        }
        catch (OperationCanceledException)
        {
            AnnounceOperation("applemusic.failed", "Apple Music took too long to answer.");
        }
        catch (Exception exception)
        {
            AnnounceOperation("applemusic.failed", "Apple Music couldn't start the station: " + exception.Message);
        }
    }

    // No check is done here beyond rejecting an empty search.
    private void AskAppleMusicSearch()
    {
        string? term = PromptForm.Ask(this, "Search Apple Music", "Search Apple Music for:", _lastAppleSearch);
        // A cancelled prompt and a blank entry both just return focus to the list.
        if (string.IsNullOrWhiteSpace(term)) { RestoreListFocus(); return; }
        _lastAppleSearch = term.Trim();
        Navigate(AppleMusic.SearchPath(_lastAppleSearch));
    }

    private async void OpenArchiveMember(ArchiveListing archive, string path, string name, bool openExternally)
    {
        try
        {
            string? inner = ArchiveBrowser.InnerPathOf(archive.ArchivePath, path);
            // A path that does not fall inside this archive does nothing.
            if (inner is null) return;

            var (done, onDisk) = await RunArchiveWork("Getting " + name + " out of " + Path.GetFileName(archive.ArchivePath),
                (progress, token) => ArchiveBrowser.ExtractOne(archive, inner, progress, token),
                "extract.cancelled", "Extracting cancelled",
                "archive.member.failed", "Could not get " + name + " out of the archive");
            // done is false when the work was cancelled or failed; RunArchiveWork has already
            // spoken in those cases.
            if (!done || onDisk is null || IsDisposed) return;

            // Audio plays inside the application rather than being handed to another program.
            if (!openExternally && _settings.PlayAudioInApp
                && (AudioFiles.IsAudio(onDisk, _settings.AudioExtensions) || StreamPlaylists.IsPlaylistName(onDisk))
                && Program.PlayAudioFile(onDisk))
                return;
            // The announcement is said before the launch, because starting the program can take seconds.
            AnnounceOperation("file.opening", "Opening " + name);
            await Task.Run(() => FileLauncher.Open(onDisk));
        }
        catch (Exception exception)
        {
            if (!IsDisposed)
                Announce("Could not open " + name + ": " + exception.Message, true);
        }
    }

    // What lands on the clipboard is real files that were extracted for the purpose, so every
    // application that reads files from the clipboard works.
    private async void CopyOutOfArchive(ArchiveListing archive, string[] paths)
    {
        try
        {
            var inners = paths
                .Select(p => ArchiveBrowser.InnerPathOf(archive.ArchivePath, p))
                .Where(i => !string.IsNullOrEmpty(i))
                .Select(i => i!)
                .ToList();
            if (inners.Count == 0) { AnnounceOperation("clip.nothing", "Nothing selected"); return; }

            var errors = new List<string>();
            // paths[0] names the item only when one path survived; the name comes from the
            // original path.
            string what = inners.Count == 1 ? Path.GetFileName(paths[0]) : NameRules.Items(inners.Count, "item");
            var (done, targets) = await RunArchiveWork("Copying " + what + " out of " + Path.GetFileName(archive.ArchivePath),
                (progress, token) =>
                {
                    // A fresh folder every call, so two copies never land in the same folder.
                    string folder = ArchiveBrowser.NewCacheFolder("copy");
                    return ArchiveBrowser.ExtractSelection(archive, inners, folder, progress, errors, token);
                },
                "extract.cancelled", "Extracting cancelled",
                "archive.member.failed", "Could not get " + what + " out of the archive");
            if (!done || targets is null || IsDisposed) return;

            // Every item failed: the first error is spoken instead of the whole list.
            if (targets.Count == 0)
            {
                AnnounceOperation("archive.member.failed", "Could not get " + what + " out of the archive: "
                    + (errors.Count > 0 ? errors[0] : "nothing came out"));
                return;
            }
            // The files are extracted but not placed when the clipboard is busy; move: false marks
            // them as a copy.
            if (!ClipboardInterop.SetFiles(targets.ToArray(), move: false))
            {
                Announce("Could not take the clipboard, another application is holding it", true);
                return;
            }
            AnnounceOperation("clip.copied", NameRules.SayCount("Copied", targets.Count, "item"));
            // Partial failures are listed after the copy is announced.
            if (errors.Count > 0) ShowErrors(errors);
        }
        catch (Exception exception)
        {
            if (!IsDisposed)
                AnnounceOperation("archive.member.failed", "Could not copy out of the archive: " + exception.Message);
        }
    }

    private void GoUp()
    {
        if (IsDrivesView) { Announce("Already at the top"); return; }
        string parent = SafeParent(Active.CurrentPath);
        // An empty parent means a drive root, whose parent is the drive list.
        if (string.IsNullOrEmpty(parent)) { Navigate(DrivesPath); return; }
        Navigate(parent);
    }

    private async void GoToPath()
    {
        try { await GoToPathAsync(); }
        catch (Exception exception)
        {
            if (IsDisposed) return;
            Announce("Could not go to that path: " + exception.Message, true);
            RestoreListFocus();
        }
    }

    private async Task GoToPathAsync()
    {
        // The drive list has no path, so the prompt starts empty there.
        string? asPresented = IsDrivesView ? "" : AppleMusic.DisplayPath(Active.CurrentPath);
        bool wasApple = AppleMusic.Is(Active.CurrentPath);
        if (PromptForm.Ask(this, "Go to path", "Path:",
                asPresented) is not { } path) { RestoreListFocus(); return; }
        string typed = path.Trim().Trim('"');
        // A typed library path goes to the matching library folder, not a local directory.
        if (AppleMusic.FromTyped(typed, wasApple) is string appleFolder)
        {
            await NavigateAsync(appleFolder);
            return;
        }
        // A typed line is not trusted: it can name a place that is gone or does not answer. The pane
        // is marked as probing for the length of the check, and any new navigation bumps
        // NavigationId, so an old result never affects a later navigation.
        string expanded = Environment.ExpandEnvironmentVariables(typed);
        var goingFrom = Active;
        // Incrementing NavigationId cancels the meaning of every result still pending from earlier
        // navigations.
        int navigation = ++goingFrom.NavigationId;
        goingFrom.Probing = navigation;
        bool Moved() => goingFrom.NavigationId != navigation;
        try
        {
        string entered = typed;
        typed = NameRules.NormaliseLaunchPath(DrivePaths.Normalise(entered));
        // When expansion changed the text, the literal line is tried first and the expanded form
        // only if nothing exists at the literal one, so a name that really contains percent signs
        // still works.
        if (expanded != entered)
        {
            string asTyped = typed;
            // Bounded limits each existence check so an unresponsive location cannot hang the
            // prompt.
            bool found = asTyped.Length > 0 && await Bounded(() =>
                Directory.Exists(NameRules.ExactPath(asTyped)) || File.Exists(NameRules.ExactPath(asTyped)));
            // After every await the navigation is checked again, since the user may have moved on
            // meanwhile.
            if (Moved()) return;
            if (!found)
                typed = NameRules.NormaliseLaunchPath(DrivePaths.Normalise(expanded));
        }
        // A line that normalises to nothing returns without going anywhere.
        if (typed.Length == 0) { RestoreListFocus(); return; }

        // A path that falls inside an archive already open opens the item inside it rather than going
        // anywhere near the filesystem.
        if (goingFrom.Archive is { } archive && ArchiveBrowser.InnerPathOf(archive.ArchivePath, typed) is { } inArchive)
        {
            if (archive.IsFolder(inArchive))
                await NavigateAsync(typed);
            else if (archive.Find(inArchive) is not null)
                await NavigateAsync(ArchiveBrowser.VirtualPath(archive.ArchivePath, ArchiveBrowser.ParentOf(inArchive)),
                    ArchiveBrowser.VirtualPath(archive.ArchivePath, inArchive));
            else
                Announce("That path is not in this archive", true);
            RestoreListFocus();
            return;
        }

        var probe = await ProbeDirectoryAsync(typed, NavigationProbeMs);
        if (Moved()) return;
        if (probe == FolderProbe.NotResponding)
        {
            Announce(FolderDisplayName(typed) + " is not responding", true);
            RestoreListFocus();
            return;
        }
        if (probe == FolderProbe.Present)
        {
            await NavigateAsync(typed);
            RestoreListFocus();
            return;
        }
        // Anything else drops back to its folder with the typed item selected.
        string? parent = Path.GetDirectoryName(typed);
        bool parentIsHere = parent is not null && await Bounded(() => Directory.Exists(parent));
        if (Moved()) return;
        if (parentIsHere)
        {
            await NavigateAsync(parent!, typed);
            RestoreListFocus();
            return;
        }
        Announce("That path is not reachable", true);
        RestoreListFocus();
        }
        finally { if (goingFrom.Probing == navigation) goingFrom.Probing = 0; }
    }

    private async void Refresh_()
    {
        // Refreshing search results runs the search again instead of reading the folder.
        string? search = Active.SearchTerm;
        if (search is not null)
        {
            // A refresh must discard the cached folder graph, or it would repeat the very walk it
            // exists to redo.
            Drive?.ForgetFolderGraph();
            try { await RunSearchAsync(search); }
            catch (Exception exception) { AnnounceOperation("search.failed", "Could not search: " + exception.Message); }
            return;
        }
        // The folder is not read again while a search is still running; it is read when it finishes.
        if (Active.Searching)
        {
            // ReloadQuietly makes the deferred reload silent when the search ends.
            Active.NeedsRefresh = true;
            Active.ReloadQuietly = true;
            Announce("A search is still running; the folder will be read again when it finishes");
            return;
        }
        var pane = Active;
        if (AppleMusic.Is(pane.CurrentPath))
        {
            string library = pane.CurrentPath;
            // Forgetting the cached library listing makes the following navigation read it afresh.
            AppleMusic.Forget(library);
            if (await NavigateAsync(library, FocusedPathOf(pane), pane, keepFocus: true, quiet: true) && !IsDisposed)
                AnnounceOperation("nav.refreshed", "Refreshed, " + NameRules.Items(pane.Entries.Count, "item"));
            return;
        }
        if (pane.Archive is not null)
        {
            try { await RefreshArchiveAsync(pane); }
            catch (Exception exception) { if (!IsDisposed) AnnounceOperation("archive.open.failed", "Could not read the archive again: " + exception.Message); }
            return;
        }
        if (await RefreshAsync() && !IsDisposed)
            AnnounceOperation("nav.refreshed", "Refreshed, " + NameRules.Items(pane.Entries.Count, "item"));
    }

    private async void SearchHere()
    {
        if (IsDrivesView) { AnnounceOperation("search.nowhere", "There is nothing to search in the drive list"); return; }
        string folder = Active.CurrentPath;
        if (string.IsNullOrEmpty(folder)) return;
        // Inside the music library, searching asks the library itself rather than walking folders.
        if (AppleMusic.Is(folder))
        {
            AskAppleMusicSearch();
            return;
        }
        if (Active.Archive is not null)
        {
            AnnounceOperation("search.nowhere", "Searching inside an archive is not available yet");
            return;
        }
        if (PromptForm.Ask(this, "Search",
                "Search in " + FolderDisplayName(folder) + " and below (size, modified and kind words work too, see Ctrl+F1):",
                _lastSearch) is not { } term)
        {
            RestoreListFocus();
            return;
        }
        // Remembered even if the search fails, so the prompt offers it again.
        _lastSearch = term;
        RestoreListFocus();
        try { await RunSearchAsync(term); }
        catch (Exception exception) { AnnounceOperation("search.failed", "Could not search: " + exception.Message); }
        // Focus is returned only if this window is still in front, so a search finishing in the
        // background does not steal focus.
        if (!IsDisposed && ActiveForm == this) RestoreListFocus();
    }

    // A walk or a sizing pass that ended early has left the folder half-read, or half-sized. A folder
    // that was not fully read is read again; one that was read only has its sizes calculated again.
    private void ReloadIfUnfinished(Pane pane)
    {
        // A pane still showing search results keeps them.
        if (IsDisposed || pane.SearchTerm is not null) return;
        // A folder whose load never completed is read again in full.
        if (!string.Equals(pane.LastLoadedPath, pane.CurrentPath, StringComparison.OrdinalIgnoreCase))
        {
            NavigateAsync(pane.CurrentPath, null, pane);
            return;
        }
        var cts = pane.EnumCts;
        // Only folder sizes are redone, and only in automatic mode for a real folder outside
        // archives, libraries and the drive list.
        if (cts is { IsCancellationRequested: true } && pane.Archive is null && !pane.Loading
            && _settings.FolderSizes == FolderSizeMode.Automatic
            && !string.IsNullOrEmpty(pane.CurrentPath) && pane.CurrentPath != DrivesPath
            && !AppleMusic.Is(pane.CurrentPath))
        {
            var token = BeginPaneWork(pane);
            _ = CalculateAllFolderSizesAsync(pane, token);
        }
    }

    // Runs the search again without announcing it.
    private async Task RerunSearchAsync(string term, string? landOn)
    {
        try { await RunSearchAsync(term, landOn, true); }
        catch (Exception exception) { AnnounceOperation("search.failed", "Could not search: " + exception.Message); }
    }

    private async Task RunSearchAsync(string term, string? landOn = null, bool quiet = false)
    {
        var pane = Active;
        string root = pane.CurrentPath;
        // BeginPaneWork replaces pane.EnumCts; mine records this search's source for the checks
        // below.
        var token = BeginPaneWork(pane);
        int navigation = ++pane.NavigationId;
        var mine = pane.EnumCts; // distinguishes this search from one started while it was running
        // The folder position is stored only when leaving the folder; searching again from results
        // keeps the original.
        if (pane.SearchTerm is null) RememberPosition(pane);
        if (!quiet) AnnounceOperation("search.started", "Searching for " + term);
        pane.Searching = true;
        pane.QuietSearchTerm = quiet ? term : null;
        pane.SearchQuietly = quiet;
        SearchResult result;
        try
        {
            var drive = Drive;
            // 10000 caps the hits; result.Truncated reports when more existed.
            SearchResult? found = drive is null ? null : await drive.SearchAsync(root, term, 10000, token);
            // Google Drive answers null while it is still listing its folders. Only for paths it owns
            // is that an error; everything else uses the local walk.
            if (found is null && drive is not null && drive.Owns(root))
                throw new IOException("Google Drive has not finished listing this folder. Try again in a moment");
            found ??= await Task.Run(() => FileSearch.Local(root, term, _settings.ShowHiddenFiles,
                _settings.ShowSystemFiles, 10000, token, OnDriveFolder), token);
            result = found;
        }
        catch (OperationCanceledException)
        {
            // A second search is recognised by the pane's EnumCts being a different source; then
            // that search has the last word.
            if (pane.EnumCts == mine) ReloadIfUnfinished(pane);
            return;
        }
        catch (GoogleSignInRequiredException)
        {
            AnnounceOperation("search.failed", "Could not search: sign in to Google Drive again");
            if (pane.EnumCts == mine) ReloadIfUnfinished(pane);
            return;
        }
        catch (Exception exception)
        {
            // A newer search owns the pane; this one leaves its state alone.
            if (pane.EnumCts != mine)
                return;
            // Cancellation wrapped in another exception is treated as cancellation, not announced
            // as an error.
            if (token.IsCancellationRequested)
            {
                ReloadIfUnfinished(pane);
                return;
            }
            AnnounceOperation("search.failed", "Could not search: " + exception.Message);
            ReloadIfUnfinished(pane);
            return;
        }
        finally { if (pane.EnumCts == mine) pane.Searching = false; if (pane.EnumCts == mine) pane.SearchQuietly = false; }
        if (IsDisposed) return;
        if (token.IsCancellationRequested) { if (pane.EnumCts == mine) ReloadIfUnfinished(pane); return; }
        // The results are dropped if the pane moved folder or started another navigation during
        // the walk.
        if (pane.CurrentPath != root || pane.NavigationId != navigation) return;
        var hits = new List<Entry>(result.Hits.Count);
        foreach (var hit in result.Hits)
            // DisplayOverride is the part of the path below the folder.
            hits.Add(new Entry(hit.Path, hit.Name, hit.IsDir, hit.Size, hit.Modified)
                { DisplayOverride = FileSearch.Label(root, hit.Path) });
        // A search result sorts exactly like a folder's own listing.
        hits = SortLikeAFolder(hits, root);

        pane.SearchTerm = term;
        pane.SearchTruncated = result.Truncated;
        pane.TypeAhead.Reset();
        SetEntries(pane, hits, landOn);
        // Clearing LastLoadedPath makes ReloadIfUnfinished and later refreshes read the folder
        // again rather than treat the results as its contents.
        pane.LastLoadedPath = ""; // a search is never the folder it started from
        UpdatePaneName(pane);
        UpdateTitle();
        if (pane == Active)
        {
            _pathLabel.Text = PathLabelFor(pane);
            if (ActiveForm == this && !quiet) FocusListAndRow(pane, (hits.Count > 0));
        }
        if (quiet) return;
        if (hits.Count == 0) { AnnounceOperation("search.none", "Nothing matching " + term + " in " + FolderDisplayName(root)); return; }
        if (result.Truncated)
        {
            AnnounceOperation("search.truncated", hits.Count + " results for " + term + ", and there are more");
            return;
        }
        AnnounceOperation("search.results", hits.Count + " result" + (hits.Count == 1 ? "" : "s") + " for " + term);
    }

    private string PathLabelFor(Pane pane)
    {
        if (pane.SearchTerm is not null)
            return "Results for \"" + pane.SearchTerm + "\" in " + pane.CurrentPath;
        return pane.CurrentPath == DrivesPath ? "Drives" : AppleMusic.DisplayPath(pane.CurrentPath);
    }

    private string TitleLabelFor(Pane pane)
    {
        if (pane.SearchTerm is not null)
            return "Results for \"" + pane.SearchTerm + "\" in " + NameRules.Backwards(pane.CurrentPath);
        return pane.CurrentPath == DrivesPath ? "Drives" : NameRules.Backwards(AppleMusic.DisplayPath(pane.CurrentPath));
    }
}
