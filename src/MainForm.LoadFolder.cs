/*
 * Loads a folder listing into a pane and decides how to show it. ReadFolder runs on a worker
 * thread, and a ProgressiveLoad may show rows early when the folder differs from the last one
 * loaded. The result then finishes that early view, is swapped in place for a quiet refresh, or is
 * fully rebuilt through SetEntries. Read failures become announcements or a move to the nearest
 * existing ancestor. The pane's NavigationId, EnumCts token and LastLoadedPath keep a stale load
 * from overwriting a newer one.
 */
#nullable disable
#pragma warning disable CS0219, CS1998

using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ExplorerNative;

public sealed partial class MainForm : Form
{
    private async Task<bool> LoadFolderAsync(Pane pane, string path, string preferPath, CancellationToken token, bool keepFocus, bool quiet)
    {
        // Captured before any await so later checks can tell whether another navigation started on
        // this pane in the meantime.
        var navigation = pane.NavigationId;
        var previousCount = pane.Entries.Count;
        var sameFolder = string.Equals(pane.LastLoadedPath, path, StringComparison.OrdinalIgnoreCase);
        // Only a reload of the same folder has a focused row worth restoring, and the path
        // comparison ignores case.
        var previousRow = sameFolder ? FocusedPathOf(pane) : null;
        if (keepFocus && sameFolder)
            preferPath = previousRow ?? preferPath;
        // Progressive display is turned off for a same-folder reload, so the rows already shown
        // are not replaced by a partial listing.
        var partial = new ProgressiveLoad(this, pane, path, preferPath, token, enabled: !sameFolder);
        pane.Loading = true;

        List<Entry> result;
        try
        {
            var drive = Drive;
            // Drive is read on the UI thread before Task.Run, so the worker gets one fixed value.
            result = await partial.RunUntil(Task.Run(() => ReadFolder(drive, path, partial, token), token));
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            var nearest = await NearestExistingAncestorAsync(path);
            // After the ancestor lookup, the method stops if the form closed, the load was
            // cancelled or the pane moved on, so a stale failure cannot navigate away from a newer
            // folder.
            if (IsDisposed || token.IsCancellationRequested || pane.NavigationId != navigation)
                return false;
            AnnounceOperation("nav.gone", $"{FolderDisplayName(path)} disappeared, going to {DescribePath(nearest)}");
            await NavigateAsync(nearest, null, pane, false, false);
            return true;
        }
        catch (IOException ex)
        {
            // Network shares and removable media fail this way when the share goes away
            var nearest = await NearestExistingAncestorAsync(path);
            if (IsDisposed || token.IsCancellationRequested || pane.NavigationId != navigation)
                return false;
            Announce($"{FolderDisplayName(path)} is unreadable ({ex.Message}), going to {DescribePath(nearest)}", true);
            await NavigateAsync(nearest, null, pane, false, false);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            AnnounceOperation("nav.denied", $"No permission to read {FolderDisplayName(path)}");
            return false;
        }
        catch (Exception ex)
        {
            Announce($"Could not list folder: {ex.Message}", true);
            return false;
        }
        finally
        {
            // Only the load that owns the pane's current enumeration clears Loading, so an older
            // load that was replaced leaves the flag to the newer one.
            if (pane.EnumCts?.Token == token)
                pane.Loading = false;
        }

        if (token.IsCancellationRequested || IsDisposed)
            return false;

        // When rows were already shown progressively, the final list goes to that same view
        // instead of a rebuild.
        if (partial.Shown)
        {
            partial.Finish(result);
            pane.LastLoadedPath = path;
            if (_settings.FolderSizes == FolderSizeMode.Automatic)
                CalculateAllFolderSizesAsync(pane, token);
            PrewarmAssociations(result);
            if (result.Count == 0 && pane == Active)
                AnnounceOperation("nav.empty", "This folder is empty");
            return true;
        }

        // Quiet refresh of the same folder with the focused row still present: swap the
        // entries in place instead of rebuilding, so there is no flicker and no lost scroll position
        List<string> quietSelection = null;
        if (keepFocus && sameFolder)
        {
            // Focus is read again after the await because the caret may have moved during the
            // read, and the earlier value is the fallback.
            previousRow = FocusedPathOf(pane) ?? previousRow;
            preferPath = previousRow ?? preferPath;
            quietSelection = SelectedPathsOf(pane);
        }
        if (quiet && keepFocus && sameFolder && previousRow != null && result.Exists(e => string.Equals(e.Path, previousRow, StringComparison.OrdinalIgnoreCase)))
        {
            SwapEntriesQuietly(pane, result, previousRow, quietSelection ?? []);
            pane.LastLoadedPath = path;
            if (_settings.FolderSizes == FolderSizeMode.Automatic)
                CalculateAllFolderSizesAsync(pane, token);
            PrewarmAssociations(result);
            return true;
        }

        SetEntries(pane, result, preferPath);
        pane.LastLoadedPath = path;

        // A refresh that had several files selected: put the selection back by path
        if (quietSelection is { Count: > 1 } sel && previousRow != null && pane.IndexByPath.TryGetValue(previousRow, out int at))
            Reselect(pane, at, sel);

        // In a quiet refresh where the focused row is unchanged, the caret is not moved
        bool rowKept = sameFolder
            && previousRow != null
            && string.Equals(previousRow, FocusedPathOf(pane), StringComparison.OrdinalIgnoreCase);
        // The caret is moved unless this is a quiet refresh that kept the same focused row.
        FocusListAndRow(pane, !(quiet && rowKept));
        if (result.Count == 0 && pane == Active)
        {
            // On a same-folder reload, the empty notice is given only if the folder had entries
            // before, so repeated refreshes of an empty folder stay silent.
            if (!sameFolder || previousCount > 0)
                AnnounceOperation("nav.empty", "This folder is empty");
        }
        if (_settings.FolderSizes == FolderSizeMode.Automatic)
            CalculateAllFolderSizesAsync(pane, token);
        PrewarmAssociations(result);
        return true;
    }

    /// <summary>
    /// Field order and types follow the Win32 DEV_BROADCAST_HANDLE layout and must stay as they are
    /// for marshalling.
    /// </summary>
    private struct DEV_BROADCAST_HANDLE
    {
        public int dbch_size;
        public int dbch_devicetype;
        public int dbch_reserved;
        public nint dbch_handle;
        public nint dbch_hdevnotify;
        public Guid dbch_eventguid;
        public int dbch_nameoffset;
        public byte dbch_data;
    }

    private struct DEV_BROADCAST_VOLUME
    {
        public int dbcv_size;
        public int dbcv_devicetype;
        public int dbcv_reserved;
        /// <summary>
        /// Each bit stands for one drive letter, with bit 0 for A.
        /// </summary>
        public int dbcv_unitmask;
        public short dbcv_flags;
    }

    private enum FolderProbe
    {
        Present = 0,
        Missing = 1,
        NotResponding = 2,
    }

    /// <summary>
    /// Mirrors the Win32 list-view LVITEM layout, so the field order must match the native
    /// structure.
    /// </summary>
    private struct LVITEM
    {
        public int mask;
        public int iItem;
        public int iSubItem;
        public int state;
        public int stateMask;
        public nint pszText;
        public int cchTextMax;
        public int iImage;
        public nint lParam;
    }
}
