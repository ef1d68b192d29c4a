/*
 * Defines the app's named commands and carries them out when another app, the Run dialog or the
 * menu asks. RegisterCommands builds the set from keyboard actions, a few path-taking commands and
 * a walk of every menu item. RunCommandFromOutside waits for start-up to finish, lets
 * SelectFromOutside go to and select the given items for item commands, then runs the command. The
 * same file restores and records window geometry, applies settings to the lists, and builds,
 * caches and evicts the rows of each pane's virtual list.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Web.WebView2.Core;
using IODirectory = System.IO.Directory;

namespace ExplorerNative;

public sealed partial class MainForm : Form
{
    // The whole app's command set, available to shortcuts, the menu, the Run dialog and
    // client-sent commands. Anything that acts on the focused or selected item will want to be here.

    private void RegisterCommands()
    {
        // Things the keyboard has to decide from context, which is exactly why they belong here too.
        RegisterCommand("switch-tab", "Switch to the other tab", SwitchTab, false);
        RegisterCommand("context-menu", "Open the context menu for the selection", ShowOurContextMenu);
        RegisterCommand("activate", "Open the focused item, as Enter does", () => ActivateFocused());
        RegisterCommand("open-in-its-own-app", "Open the focused item in its own app, as Shift+Enter does", () => ActivateFocused(openExternally: true));
        RegisterCommand("toggle-selection", "Select or unselect the focused row, as Space does", () => ToggleFocusedRow(Active));
        // Only one thing is undone per press, in this order: a search still running visibly, then
        // a filter, then search results.
        RegisterCommand("escape", "Cancel a search, show a filtered list whole again, or leave search results, as Escape does", () =>
        {
            var p = Active;
            if (p.Searching && !p.SearchQuietly) CancelSearch();
            else if (p.Filter != null) ClearFilter(p);
            else if (p.SearchTerm != null) LeaveSearch();
        }, false);
        RegisterCommand("add-favourite", "Add this folder to the favourites", AddFavourite, false);
        RegisterCommand("remove-favourite", "Take this folder out of the favourites", RemoveFavouriteHere, false);
        RegisterCommand("organise-favourites", "Open the favourites list to reorder or remove", OrganiseFavourites, false);
        for (var i = 1; i <= 9; i++)
        {
            // The copy is needed because the loop variable is shared by all iterations, so without
            // it every lambda would see the value left after the loop ends (10).
            var number = i;
            RegisterCommand($"favourite-{number}", $"Go to favourite folder {number}", () => GoToFavourite(number), false);
        }

        Commands.Register("go", "Go to a folder, or to a file's folder with the file picked out: go <path>",
            given => { if (given.Length > 0) ShowFolderFromOutside(given[0]); }, window: true, items: false);
        // The body is empty because RunCommandFromOutside selects the given paths before Run for
        // any command registered with items: true.
        Commands.Register("select", "Go to the items given and select them: select <path> [<path> ...]",
            _ => { }, window: true, items: true);   // the selecting is the run's own job
        Commands.Register("menu", "Choose any menu item by its names, lists that fill in as they open included: menu <menu> <item> [<item> ...]",
            RunMenuPath, window: true, items: false);
        Commands.Register("add-to-playlist", "Apple Music: add the focused song to a playlist of yours: add-to-playlist <playlist name>",
            given =>
            {
                // Playlist names are matched case-insensitively and the first match wins; a null
                // playlist collection gives the same not-found message as no match.
                if (given.Length == 0) { Announce("Say which playlist: add-to-playlist, then its name", true); return; }
                var playlist = AppleMusic.EditablePlaylists?.FirstOrDefault(p =>
                    string.Equals(p.Name, given[0], StringComparison.OrdinalIgnoreCase));
                if (playlist == null) { Announce("There is no playlist of yours called " + given[0], true); return; }
                AddFocusedAppleSongToPlaylist(playlist);
            }, window: true, items: false);

        // Every menu item in the app, by the menus' own names. Walking the menus themselves is what
        // catches the ones defined in other partial files too, which no hand-written list would.
        void Walk(ToolStripItemCollection items, string prefix)
        {
            foreach (var element in items)
            {
                // A submenu passes its own id plus "-" as the prefix, so nested items get ids
                // joined by hyphens. Items made through Item are skipped because Item has already
                // registered them. Items disabled at this point are not registered at all.
                if (element is not ToolStripMenuItem item || string.IsNullOrWhiteSpace(item.Text)) continue;
                var id = prefix + Commands.IdFor(item.Text);
                if (item.DropDownItems.Count > 0) Walk(item.DropDownItems, id + "-");
                else if (!_commandItems.Contains(item) && item.Enabled)
                    Commands.Register(id, Commands.Plain(item.Text),
                        _ => ClickFromOutside(item), window: true, items: true);
            }
        }
        if (MainMenuStrip != null) foreach (var top in MainMenuStrip.Items.OfType<ToolStripMenuItem>()) Walk(top.DropDownItems, "");
        if (_contextMenu != null) Walk(_contextMenu.Items, "");
    }

    /// <summary>
    /// Clicks a menu item on behalf of another app, even one that is hidden just now, and puts its
    /// availability back as it was afterwards.
    /// </summary>
    private void ClickFromOutside(ToolStripMenuItem item)
    {
        // The item is not shown as available here, so PerformClick would do nothing until
        // Available is made true. The finally block restores the old value even if the click
        // throws.
        if (!item.Enabled) { Announce(Commands.Plain(item.Text) + " is not available here", true); return; }
        var was = item.Available;
        try { item.Available = true; item.PerformClick(); }
        finally { item.Available = was; }
    }

    private void RunMenuPath(string[] names)
    {
        if (names.Length == 0 || MainMenuStrip is null)
            { Announce("Say which menu and which item", true); return; }
        var items = MainMenuStrip.Items;
        ToolStripMenuItem? found = null;
        var opened = new List<ToolStripMenuItem>();
        try
        {
            // Each name is matched against the current level through IdFor. Every level but the
            // last has its drop-down opened, so lists filled on opening exist to search. With
            // "file", "exit", File is found and opened, then Exit is found in its items and
            // clicked. With a single name, the top-level item itself is clicked.
            for (var level = 0; level < names.Length; level++)
            {
                var name = Commands.IdFor(names[level]);
                found = items.OfType<ToolStripMenuItem>().FirstOrDefault(m => Commands.IdFor(m.Text ?? "") == name);
                // This return is inside the try, so the finally block still closes any lists
                // already opened.
                if (found is null) { Announce("There is no " + names[level] + " on that menu", true); return; }
                if (level == names.Length - 1) break;
                found.ShowDropDown();   // the dynamic lists — Go To a Drive, Favourites — fill in as they open
                opened.Add(found);
                items = found.DropDownItems;
            }
        }
        finally
        {
            // Closed again, so opening a list to read from never leaves one on screen.
            for (var i = opened.Count - 1; i >= 0; i--)
                try { opened[i].HideDropDown(); } catch { }
        }
        if (found is not null) ClickFromOutside(found);
    }

    internal async void RunCommandFromOutside(Commands.Command command, string[] given)
    {
        try
        {
            // Waits at most 200 polls of 50 ms, about ten seconds, for start-up. After that it
            // runs anyway.
            for (var waited = 0; _initialising && waited < 200; waited++) await Task.Delay(50);
            if (IsDisposed) return;
            // Items are selected only when the command acts on items and paths were given. A
            // failed selection stops the command from running on the wrong items.
            if (command.ActsOnItems && given.Length > 0 && !await SelectFromOutside(given)) return;
            if (IsDisposed) return;
            command.Run(given);
        }
        catch (Exception ex) { if (!IsDisposed) Announce("Could not run " + command.Id + ": " + ex.Message, true); }
    }

    private async Task<bool> SelectFromOutside(string[] given)
    {
        // Apple Music ids are kept as given; everything else is normalised, and paths that come
        // out empty are dropped.
        var paths = given.Select(g => AppleMusic.Is(g) ? g : NameRules.NormaliseLaunchPath(g))
            .Where(p => p.Length > 0).ToList();
        if (paths.Count == 0) return false;
        var folder = Path.GetDirectoryName(paths[0].TrimEnd('\\'));
        // When the first path has no parent folder, it is only navigated to and nothing is
        // selected.
        if (string.IsNullOrEmpty(folder)) { await NavigateAsync(paths[0]); return !IsDisposed; }

        var pane = Active;
        await NavigateAsync(folder, paths[0], pane);
        if (IsDisposed) return false;
        // Only entries of the first path's folder are matched; given paths in other folders are
        // left out. The comparison ignores case and trailing backslashes.
        var wanted = new HashSet<string>(paths.Select(p => p.TrimEnd('\\')), StringComparer.OrdinalIgnoreCase);
        var rows = new List<int>();
        for (var i = 0; i < pane.Entries.Count; i++)
            if (wanted.Contains(pane.Entries[i].Path.TrimEnd('\\'))) rows.Add(i);
        if (rows.Count == 0) { Announce(Path.GetFileName(paths[0].TrimEnd('\\')) + " is not in " + FolderDisplayName(folder), true); return false; }

        SelectIndex(pane, rows[0]);                         // the first picked out, as a click would leave it
        if (rows.Count > 1 && pane.List.IsHandleCreated)    // the rest go onto it, as the click would toggle
        {
            // Status updates stay suppressed while each extra row is selected, and one update is
            // scheduled afterwards.
            _suppressStatus++;
            try
            {
                var add = new LVITEM { mask = LVIF_STATE, state = LVIS_SELECTED, stateMask = LVIS_SELECTED };
                foreach (var i in rows.Skip(1))
                    SendMessage(pane.List.Handle, LVM_SETITEMSTATE, new IntPtr(i), ref add);
            }
            finally { _suppressStatus--; }
            ScheduleStatusUpdate();
        }
        return true;
    }

    private void ApplySettingsToUi()
    {
        UpdateTitle();
        _folderSizes.TimeoutSeconds = _settings.FolderSizeTimeoutSeconds;
        // The font size is clamped to 7 to 24 points, so a saved 30 becomes 24. The font is
        // replaced only when the size really changes, and the previously owned font is disposed
        // only after the form holds the new one.
        var size = Math.Clamp(_settings.FontSize, 7, 24);
        if (Math.Abs(Font.SizeInPoints - size) > 0.01f)
        {
            var f = new Font(Font.FontFamily, size, Font.Style);
            Font = f;
            _ownedFont?.Dispose();
            _ownedFont = f;
        }
        foreach (var pane in _panes)
        {
            pane.TypeAhead.TimeoutMilliseconds = _settings.TypeAheadMilliseconds;
            // Columns are rebuilt and the row cache is dropped, because cached rows hold strings
            // formatted under the old settings.
            pane.List.Columns.Clear();
            pane.List.Columns.Add("Name", 420);
            pane.List.Columns.Add("Size", 150);
            pane.List.Columns.Add("Modified", 160);
            InvalidateItemCache(pane);
        }
    }

    private void RestoreWindowGeometry()
    {
        MinimumSize = new Size(520, 380);
        // The saved size is never smaller than the 520 by 380 minimum.
        Width = Math.Max(_settings.WindowWidth, MinimumSize.Width);
        Height = Math.Max(_settings.WindowHeight, MinimumSize.Height);
        // -1 for both coordinates means no saved position. A saved position is used only if
        // IsOnAScreen accepts it; otherwise the default start position stays.
        if (_settings.WindowX != -1 || _settings.WindowY != -1)
        {
            if (IsOnAScreen(_settings.WindowX, _settings.WindowY))
            {
                StartPosition = FormStartPosition.Manual;
                Location = new Point(_settings.WindowX, _settings.WindowY);
            }
        }
    }

    private void CaptureWindowGeometry()
    {
        // Only a normal window's bounds are recorded, so maximised or minimised bounds never
        // replace the saved ones.
        if (WindowState != FormWindowState.Normal) return;
        _settings.WindowX = Location.X;
        _settings.WindowY = Location.Y;
        _settings.WindowWidth = Width;
        _settings.WindowHeight = Height;
    }

    /// <summary>
    /// The point checked is 40 pixels in from the window's top-left corner. A window saved at (-10,
    /// -10) is tested at (30, 30), so a slightly off-edge window still counts, while one whose
    /// corner area is on no working area does not.
    /// </summary>
    private static bool IsOnAScreen(int x, int y) =>
        Screen.AllScreens.Any(s => s.WorkingArea.Contains(new Point(x + 40, y + 40)));

    private ListViewItem BuildVirtualItem(Pane pane, int index)
    {
        PerfCounters.RetrieveCall();
        // An index outside the entries gets a blank row instead of an exception.
        if (index < 0 || index >= pane.Entries.Count) return new ListViewItem(string.Empty);
        // A date-sensitive column's cached strings go stale at midnight; nothing else re-draws a
        // virtual list, so this is the first chance to notice the date has moved on.
        if (DateTime.Today != _cachedOnDay)
        {
            _cachedOnDay = DateTime.Today;
            foreach (var p in _panes) ClearItemCache(p);
        }
        if (index < pane.ItemCache.Length && pane.ItemCache[index] is { } cached)
        {
            PerfCounters.CacheHit();
            return cached;
        }
        var time = PerfCounters.Enabled ? Stopwatch.GetTimestamp() : 0;
        var entry = pane.Entries[index];
        var item = new ListViewItem(new[]
        {
            DisplayNameOf(entry),
            entry.SizeOverride ?? (entry.IsDir ? "" : SizeFormatter.Format(entry.Size, _settings.SizeUnits)),
            entry.Modified == default ? "" : TimeFormatter.Format(entry.Modified, _settings.VerboseModifiedInfo)
        }) { Tag = entry.Path };
        // Only indexes inside the cache array are cached. When CachedCount reaches MaxCachedItems,
        // the whole cache is cleared before this row is stored. CachedCount grows only when an
        // empty slot is filled, so it counts filled slots.
        if (index < pane.ItemCache.Length)
        {
            if (pane.CachedCount >= MaxCachedItems) ClearItemCache(pane);
            if (pane.ItemCache[index] == null) pane.CachedCount++;
            pane.ItemCache[index] = item;
        }
        if (PerfCounters.Enabled) PerfCounters.ItemBuilt(Stopwatch.GetTimestamp() - time);
        return item;
    }

    private static void ClearItemCache(Pane pane)
    {
        Array.Clear(pane.ItemCache, 0, pane.ItemCache.Length);
        pane.CachedCount = 0;
    }

    private static void EvictItem(Pane pane, int index)
    {
        // Out-of-range or already empty slots are ignored, which keeps CachedCount equal to the
        // number of filled slots.
        if (index < 0 || index >= pane.ItemCache.Length) return;
        if (pane.ItemCache[index] == null) return;
        pane.ItemCache[index] = null;
        pane.CachedCount--;
    }

    private static void InvalidateItemCache(Pane pane)
    {
        // The new array matches the current entry count, so it must be rebuilt whenever Entries
        // changes length. The list is redrawn only once its handle exists.
        pane.ItemCache = new ListViewItem[pane.Entries.Count];
        pane.CachedCount = 0;
        if (pane.List.IsHandleCreated) pane.List.Invalidate();
    }
}
