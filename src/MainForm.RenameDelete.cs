/*
 * Runs the rename, delete, properties, Windows menu, picture-describe and folder-size commands for
 * the active pane. Each command first checks the view (drives list, archive, selection) and then
 * does its slow work off the UI thread with Task.Run, or through the Google Drive object when
 * Drive owns the paths. It then refreshes the pane and announces the result. Deleting also
 * consults the Drive sync pairs: touched pairs are removed after the user chooses, and the other
 * end may be deleted afterwards. The _deleting flag and the RunningTransfers counter are set
 * around the delete work and reset in a finally block, and every method checks IsDisposed after an
 * await before touching the form.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace ExplorerNative;
public sealed partial class MainForm : Form
{
    /// <summary>
    /// Prompts for a new name for the focused item and renames it, either on disk or through Drive.
    /// As an async void handler it catches its own failures inside the try and announces them. It
    /// never lets them escape.
    /// </summary>
    private async void RenameSelected()
    {
        if (IsDrivesView)
        {
            Announce("Cannot rename a drive here", true);
            return;
        }
        if (RefuseInArchive()) return;
        string path = FocusedPath();
        if (path is null)
        {
            Announce("Nothing selected");
            return;
        }
        // The trailing separator is trimmed so a folder path such as "C:\Docs\" still yields
        // "Docs" rather than an empty name.
        string oldName = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
        bool isFolder = IsDirectoryInView(path);
        // Folders are asked with selectStem false and files with selectStem true.
        string newName = PromptForm.Ask(this, "Rename", "New name:", oldName, selectStem: !isFolder);
        // A null answer is a cancel. The trimmed comparison also treats input like " a.txt " on a
        // file named "a.txt" as no change, so nothing is moved.
        if (newName is null || newName == oldName || newName.Trim() == oldName)
        {
            RestoreListFocus();
            return;
        }
        newName = newName.Trim();
        // NameRules returns a user-facing reason when the name is unusable and null when it is
        // acceptable, so validation happens before any disk access.
        string problem = DescribeBadName(newName);
        if (problem is not null)
        {
            AnnounceOperation("rename.invalid", problem);
            RestoreListFocus();
            return;
        }
        try
        {
            // The destination keeps the original parent folder; the null-forgiving operator
            // assumes the focused path has a parent.
            string dest = Path.Combine(Path.GetDirectoryName(path)!, newName);
            // A case-only change such as "readme.txt" to "README.txt" would find the file itself
            // in the existence check below, so that check is ignored for it.
            bool sameFileDifferentCase =
                string.Equals(Path.GetFileName(path), newName, StringComparison.OrdinalIgnoreCase);
            // Runs the existence probe on a worker thread. A probe that throws counts as free, so
            // any real problem surfaces later from the move itself.
            bool occupied = await Task.Run(() =>
            {
                // Uses the same NameRules.ExactPath form of the path that the move below uses.
                string exact = NameRules.ExactPath(dest);
                try
                {
                    return File.Exists(exact) || Directory.Exists(exact);
                }
                catch
                {
                    return false;
                }
            });
            // The form may have closed while the probe ran, and nothing else should touch it then.
            if (IsDisposed) return;
            if (!sameFileDifferentCase && occupied)
            {
                AnnounceOperation("rename.failed", "A file with that name already exists");
                RestoreListFocus();
                return;
            }
            // Drive-owned items are renamed by Drive. The name it returns may differ from the one
            // typed, so the refresh and the message use the returned name. A null return ends the
            // command without a refresh or announcement.
            if (Drive is not null && Drive.Owns(path))
            {
                string placed = await Drive.RenameOnDrive(path, newName.Trim(), default, true);
                if (placed is null)
                {
                    RestoreListFocus();
                    return;
                }
                await RefreshAsync(Path.Combine(Path.GetDirectoryName(path)!, placed));
                AnnounceOperation("rename.done", "Renamed to " + placed);
                return;
            }
            // Directory.Exists on the source picks Directory.Move or File.Move. The move runs off
            // the UI thread and any exception reaches the catch below.
            await Task.Run(() =>
            {
                string source = NameRules.ExactPath(path);
                string target = NameRules.ExactPath(dest);
                if (Directory.Exists(source))
                    Directory.Move(source, target);
                else
                    File.Move(source, target);
            });
            if (IsDisposed) return;
            // The pane is refreshed toward the new path, dest, before the success message is
            // spoken.
            await RefreshAsync(dest);
            AnnounceOperation("rename.done", "Renamed to " + newName.Trim());
        }
        catch (Exception ex)
        {
            // Any failure from the probe task, Drive, the move or the refresh ends here with the
            // exception text.
            AnnounceOperation("rename.failed", "Could not rename: " + ex.Message);
            RestoreListFocus();
        }
    }
    private static string DescribeBadName(string name)
    {
        return NameRules.DescribeBadName(name);
    }
    /// <summary>
    /// Trashes each path through Drive one at a time. A false result or an exception becomes an
    /// error line prefixed with the file name, and the remaining paths still continue. After at
    /// least one success, each distinct parent folder (compared case-insensitively) is passed to
    /// Drive.Forget. For example, "G:\A\x" and "G:\a\y" forget one folder.
    /// </summary>
    private async Task<(int done, List<string> errors)> TrashOnDrive(string[] paths)
    {
        int done = 0;
        List<string> errors = [];
        foreach (string path in paths)
        {
            try
            {
                // Drive is checked inside the loop, so if it is null every path is reported as
                // refused.
                if (Drive is not null && await Drive.TrashPath(path,default) )
                {
                    done++;
                    continue;
                }
                errors.Add(Path.GetFileName(path) + ": Drive would not take it");
            }
            catch (Exception ex)
            {
                errors.Add(Path.GetFileName(path) + ": " + ex.Message);
            }
        }
        if (done > 0)
        {
            foreach (string folder in paths.Select(Path.GetDirectoryName).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrEmpty(folder))
                    Drive?.Forget(folder);
            }
        }
        return (done, errors);
    }
    /// <summary>
    /// Chooses the row to land on once the given paths disappear: the first surviving entry after
    /// the current row, otherwise the nearest surviving entry before it. With entries a,b,c,d,
    /// current b and removing {b,c}, the result is d. Removing {b,c,d} gives a. The result is null
    /// when there is no current row or nothing survives.
    /// </summary>
    private string RowAfterRemoving(string[] removing)
    {
        Pane pane = Active;
        HashSet<string> gone = new(removing, StringComparer.OrdinalIgnoreCase);
        int index = CurrentIndex(pane);
        if (index < 0) return null;
        for (int at = index + 1; at < pane.Entries.Count; at++)
        {
            if (!gone.Contains(pane.Entries[at].Path))
                return pane.Entries[at].Path;
        }
        // Math.Min keeps the backward scan inside the list if the current index is at or past the
        // end.
        for (int at = Math.Min(index, pane.Entries.Count) - 1; at >= 0; at--)
        {
            if (!gone.Contains(pane.Entries[at].Path))
                return pane.Entries[at].Path;
        }
        return null;
    }
    /// <summary>
    /// Drops every sync pair whose Id is in ids. With a running DriveMonitor the kept list goes to
    /// the monitor; otherwise the settings are updated and saved directly. In both cases
    /// ForgetRemovedPairs is told about the kept list.
    /// </summary>
    private void RemoveSyncPairs(HashSet<string> ids)
    {
        DriveMonitor monitor = DriveMonitor.Current;
        // Reads the same source, monitor first and then settings, that DeleteSelected used to find
        // the touched pairs.
        List<DriveSyncPair> kept = (monitor?.Pairs ?? _settings.DriveSyncPairs).Where(p => !ids.Contains(p.Id)).ToList();
        if (monitor is not null)
            monitor.SetPairs(kept);
        else
        {
            _settings.DriveSyncPairs = kept;
            _settings.Save();
        }
        DriveMonitor.ForgetRemovedPairs(kept);
    }
    /// <summary>
    /// Deletes the opposite end of each touched sync pair after the user chose to delete anyway.
    /// When driveUs is true the local folder is recycled, but only once Drive confirms its folder
    /// is gone. When it is false the Drive folder is trashed, but only once the local folder is
    /// gone. Returns null for an empty input or a disposed form, and otherwise a possibly empty
    /// error list. The caller reads that empty list as "deleted on both sides".
    /// </summary>
    private async Task<List<string>> DeleteOtherSyncEnds(List<(DriveSyncPair pair, bool driveUs)> ends)
    {
        if (ends.Count == 0)
            return null;
        // The window handle and the Drive client are captured on the UI thread before the
        // background loop, which passes the handle to the shell as the owner.
        nint owner = Handle;
        DriveClient client = Drive?.Client;
        List<string> errors = [];
        await Task.Run(async () =>
        {
            foreach ((DriveSyncPair pair, bool driveUs) in ends)
            {
                try
                {
                    // A local folder that no longer exists means nothing is left to delete on this
                    // side, so it is skipped without an error.
                    string local = NameRules.ExactPath(pair.LocalFolder);
                    if (driveUs)
                    {
                        if (!Directory.Exists(local))
                            continue;
                        if (client is null)
                        {
                            errors.Add(pair.LocalFolder + ": kept, because Google Drive is not connected to say whether " + pair.DriveFolderPath + " went");
                            continue;
                        }
                        // Any doubt about the Drive folder, whether it is still there or the
                        // lookup failed, keeps the local folder.
                        string trouble = await DriveFolderStillThere(client, pair);
                        if (trouble is not null)
                        {
                            errors.Add(trouble);
                            continue;
                        }
                        // A differing exact path is the case the message describes, a name ending
                        // in a dot or a space, and recycling is skipped for it.
                        if (!string.Equals(local, pair.LocalFolder, StringComparison.Ordinal))
                        {
                            errors.Add(pair.LocalFolder + ": kept, because Windows cannot put a name ending in a dot or a space in the Recycle Bin");
                            continue;
                        }
                        // A false result from Recycle keeps the folder rather than risking a
                        // permanent delete.
                        if (!ShellDelete.Recycle(pair.LocalFolder, owner))
                            errors.Add(pair.LocalFolder + ": kept, because it could only have been deleted permanently");
                    }
                    else
                    {
                        // The Drive copy is trashed only after the local end is really gone; a
                        // local folder that is still present keeps both ends.
                        if (Directory.Exists(local))
                        {
                            errors.Add(pair.LocalFolder + ": still here, so " + pair.DriveFolderPath + " in Google Drive was kept too");
                            continue;
                        }
                        if (client is null)
                        {
                            errors.Add(pair.DriveFolderPath + ": Google Drive is not connected, so it was not trashed");
                            continue;
                        }
                        await client.Trash(pair.DriveFolderId, CancellationToken.None);
                    }
                }
                catch (Exception ex)
                {
                    // The catch is per pair, so one failure is recorded and the remaining pairs
                    // are still processed.
                    errors.Add(DriveMonitor.DisplayName(pair) + ": " + ex.Message);
                }
            }
        });
        return IsDisposed ? null : errors;
    }
    /// <summary>
    /// Returns null only when FileNow reports no file for the pair's Drive folder id. Otherwise it
    /// returns a sentence explaining why the local folder is kept, including when the lookup
    /// throws.
    /// </summary>
    private static async Task<string> DriveFolderStillThere(DriveClient client, DriveSyncPair pair)
    {
        try
        {
            return await client.FileNow(pair.DriveFolderId, CancellationToken.None) is null
                ? null
                : pair.LocalFolder + ": kept, because " + pair.DriveFolderPath + " is still in Google Drive";
        }
        catch (Exception ex)
        {
            return $"{pair.LocalFolder}: kept, because Google Drive could not say whether {pair.DriveFolderPath} went ({ex.Message})";
        }
    }
    /// <summary>
    /// Recycles the paths as one shell batch first and then checks each path. A path that is gone
    /// counts as done. A remaining path is reported without retry if the batch was declined, and
    /// otherwise is retried alone with Recycle. For example, with three paths where the batch
    /// removes two and is not declined, only the third is retried. Errors are appended to the
    /// caller's list.
    /// </summary>
    private static int RecycleAll(List<string> paths, nint owner, List<string> errors)
    {
        if (paths.Count == 0)
            return 0;
        ShellDelete.BatchOutcome batch = ShellDelete.RecycleMany(paths, owner);
        int done = 0;
        foreach (string path in paths)
        {
            if (!Directory.Exists(path) && !File.Exists(path))
            {
                done++;
                continue;
            }
            if (batch.Declined)
            {
                errors.Add(Path.GetFileName(path) + ": kept, because it could only have been deleted permanently");
                continue;
            }
            try
            {
                if (ShellDelete.Recycle(path, owner))
                    done++;
                else
                    errors.Add(Path.GetFileName(path) + ": kept, because it could only have been deleted permanently");
            }
            catch (Exception ex)
            {
                errors.Add(Path.GetFileName(path) + ": " + ex.Message);
            }
        }
        return done;
    }
    /// <summary>
    /// Deletes, recycles or Drive-trashes the selected items, with handling for the Drive trash,
    /// mixed selections, sync pairs and confirmation. Only one delete may run at a time, which
    /// _deleting enforces.
    /// </summary>
    private async void DeleteSelected(bool permanentOverride)
    {
        if (IsDrivesView)
        {
            Announce("Cannot delete a drive", true);
            return;
        }
        if (RefuseInArchive()) return;
        if (_deleting)
        {
            Announce("A delete is already running");
            return;
        }
        string[] paths = SelectedPaths();
        if (paths.Length == 0)
        {
            Announce("Nothing selected");
            return;
        }
        GoogleDrive trashDrive = Drive;
        // When every selected item is already in the Drive trash, each one's parent must itself be
        // a trash folder. Items nested deeper are refused, and items directly in the trash go to
        // DeleteFromDriveTrash.
        if (trashDrive is not null && paths.All(trashDrive.IsInTrash))
        {
            if (!paths.All(p => SafeParent(p) is string parent && trashDrive.IsTrashFolder(parent)))
            {
                Announce("Items inside a trashed folder can't be deleted one by one. Restore the folder first.");
                return;
            }
            DeleteFromDriveTrash();
            return;
        }
        // The permanent flag matters only for local items; Drive items always go through
        // TrashOnDrive.
        bool permanent = permanentOverride || _settings.Delete == DeleteMode.Permanent;
        string origin = Active.CurrentPath;
        // The origin folder and the landing row are taken before anything is removed, because the
        // pane entries change afterwards.
        string landOn = RowAfterRemoving(paths);
        bool onDrive = Drive is not null && paths.All(Drive.Owns);
        // A selection that mixes Drive and non-Drive items is refused outright.
        if (!onDrive && Drive is not null && paths.Any(Drive.Owns))
        {
            Announce("Some of these are on Google Drive and some are not; delete them separately", true);
            return;
        }
        List<(DriveSyncPair pair, bool driveUs)> touched = SyncSafety.PairsTouchedBy(
            paths,
            DriveMonitor.Current?.Pairs ?? _settings.DriveSyncPairs,
            Drive?.Letter,
            p => Drive?.KnownIdOf(p));
        // The choice stays Cancel when no pair is touched, so DeleteOtherSyncEnds runs only after
        // the dialog returned DeleteAnyway.
        SyncDeleteChoice syncChoice = SyncDeleteChoice.Cancel;
        if (touched.Count > 0)
        {
            using (SyncDeleteForm dialog = new SyncDeleteForm(touched.Select(t => t.pair).ToList(), onDrive))
            {
                dialog.ShowDialog(this);
                syncChoice = dialog.Choice;
            }
            if (syncChoice == SyncDeleteChoice.Cancel)
            {
                AnnounceOperation("delete.cancelled", "Delete cancelled");
                RestoreListFocus();
                return;
            }
            // The touched pairs are removed for every non-cancel choice, before any file is
            // deleted.
            RemoveSyncPairs(touched.Select(t => t.pair.Id).ToHashSet());
        }
        // The ordinary confirmation is skipped when the sync dialog has already asked.
        if (_settings.ConfirmDelete && touched.Count == 0)
        {
            // One path such as "C:\x\a.txt" is named as "a.txt" in quotes, and three paths become
            // "3 items".
            string what = paths.Length == 1 ? "\"" + Path.GetFileName(paths[0]) + "\"" : $"{paths.Length} items";
            string question = onDrive
                ? "Really move " + what + " to the Google Drive trash?"
                : permanent ? "Really permanently delete " + what + "?" : "Really send " + what + " to the Recycle Bin?";
            if (MessageBox.Show(this, question, "Confirm delete", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                AnnounceOperation("delete.cancelled", "Delete cancelled");
                RestoreListFocus();
                return;
            }
        }
        nint owner = Handle;
        // The distinct parent folders, compared case-insensitively, are each opened with
        // BeginTransferTo here and closed with EndTransferTo in the finally block.
        List<string> fromFolders = paths.Select(SafeParent).Where(f => f is not null).Distinct(StringComparer.OrdinalIgnoreCase).Cast<string>().ToList();
        AnnounceOperation("delete.started", paths.Length == 1 ? "Deleting" : $"Deleting {paths.Length} items");
        _deleting = true;
        RunningTransfers++;
        foreach (string folder in fromFolders)
            BeginTransferTo(folder);
        (int done, List<string> errors) outcome;
        try
        {
            if (onDrive)
            {
                Stopwatch trashing = Stopwatch.StartNew();
                outcome = await TrashOnDrive(paths);
                GoogleDrive.Trace($"window delete: {paths.Length} items trashed in {trashing.ElapsedMilliseconds}ms");
            }
            else
                outcome = await Task.Run(() =>
            {
                // Runs on a worker thread. Vanished items and names that cannot be recycled become
                // errors, permanent deletes happen immediately, and recyclable paths are gathered
                // for one batch.
                int done = 0;
                List<string> errors = [];
                List<string> recyclable = [];
                foreach (string path in paths)
                {
                    try
                    {
                        string exact = NameRules.ExactPath(path);
                        // An item that disappeared since it was selected counts as a failure, not
                        // as deleted.
                        if (!Directory.Exists(exact) && !File.Exists(exact))
                        {
                            errors.Add(Path.GetFileName(path) + ": no longer there");
                            continue;
                        }
                        if (permanent)
                        {
                            ShellDelete.DeletePermanently(path);
                            done++;
                            continue;
                        }
                        // A differing exact path means a name ending in a dot or a space, which
                        // the Recycle Bin cannot take, so the user is pointed to a permanent
                        // delete instead.
                        if (!string.Equals(exact, path, StringComparison.Ordinal))
                        {
                            errors.Add(Path.GetFileName(path) + ": Windows cannot put a name ending in a dot or a space in the Recycle Bin; Shift+Delete deletes it permanently");
                            continue;
                        }
                        recyclable.Add(path);
                    }
                    catch (Exception ex)
                    {
                        errors.Add(Path.GetFileName(path) + ": " + ex.Message);
                    }
                }
                // Batch recycling happens once after the loop; its failures are appended to the
                // same errors list.
                done += RecycleAll(recyclable, owner, errors);
                return (done, errors);
            });
        }
        finally { _deleting = false; RunningTransfers--; foreach (string folder in fromFolders) EndTransferTo(folder); }
        // The finally block has already cleared _deleting and the transfer counts, even if the
        // form closed meanwhile.
        if (IsDisposed) return;
        List<string> otherSide = null;
        // Only pairs marked CopyDeletes have their other end deleted.
        if (syncChoice == SyncDeleteChoice.DeleteAnyway)
            otherSide = await DeleteOtherSyncEnds(touched.Where(t => t.pair.CopyDeletes).ToList());
        Stopwatch refreshing = Stopwatch.StartNew();
        await RefreshAsync(landOn,origin);
        if (onDrive) GoogleDrive.Trace($"window delete: refresh afterwards {refreshing.ElapsedMilliseconds}ms");
        if (IsDisposed) return;
        // The message depends on the counts. With done 3 and two errors, it reports the deleted
        // items through NameRules.Items and "2 could not be deleted". With no success and one
        // error it quotes that error. A note is added when other-side deletions also failed.
        if (outcome.errors.Count > 0)
        {
            int failed = outcome.errors.Count;
            string message = (outcome.done > 0
                    ? $"Deleted {NameRules.Items(outcome.done, "item")}, but {failed:N0} could not be deleted"
                    : failed == 1 ? "Could not delete: " + outcome.errors[0] : $"Could not delete {failed:N0} items")
                + (otherSide is not null && otherSide.Count > 0 ? "; the other copy was not deleted" : "");
            AnnounceOperation("delete.failed", message);
            // The error list shows the local failures followed by any other-side failures.
            ShowErrors([.. outcome.errors, .. otherSide ?? []]);
        }
        else if (otherSide is not null && otherSide.Count > 0)
        {
            Announce(
                NameRules.SayCount("Deleted", outcome.done, "item") + ", but the other copy was not deleted. " + string.Join("; ", otherSide),
                true);
            ShowErrors(otherSide);
        }
        else if (otherSide is not null)
            AnnounceOperation("delete.both", "Deleted on both sides");
        else
        {
            string said = NameRules.SayCount("Deleted", outcome.done, "item");
            // A single Drive item gets no announcement here; only batches of more than one are
            // announced.
            if (onDrive)
            {
                if (outcome.done > 1)
                    AnnounceOperation("drive.trash.many", $"{outcome.done} items moved to the Google Drive trash");
            }
            else if (permanent) AnnounceOperation("delete.permanent", said);
            else AnnounceOperation(outcome.done == 1 ? "delete.recycled" : "delete.recycled.many", said);
        }
    }
    /// <summary>
    /// Returns a screen point 20 pixels in from the left edge of the focused row and at its bottom
    /// edge. It falls back to point (20,20) of the list when there is no valid focused row or
    /// GetItemRect throws.
    /// </summary>
    private static Point MenuAnchor(ListView list)
    {
        int focused = FocusedIndex(list);
        if (focused >= 0 && focused < list.VirtualListSize)
        {
            try
            {
                Rectangle rectangle = list.GetItemRect(focused);
                return list.PointToScreen(new Point(rectangle.Left + 20, rectangle.Bottom));
            }
            catch
            {
            }
        }
        return list.PointToScreen(new Point(20, 20));
    }
    /// <summary>
    /// Requires a focused picture file that is not a folder. Without an AI provider it opens
    /// Preferences and checks again, opening the describer only if one was set up there.
    /// </summary>
    private void DescribeFocused()
    {
        string path = FocusedPath();
        if (path is null || !AiDescriber.IsPicture(path) || IsDirectoryInView(path))
        {
            Announce("Choose a picture first", true);
            return;
        }
        if (_settings.AiActive() is null)
        {
            Announce("No AI is set up yet. Set one up here, then press OK.", false);
            OpenPreferences("AI image describer");
            if (_settings.AiActive() is null) return;
        }
        OpenDescriber(path, Path.GetFileName(path));
    }
    /// <summary>
    /// Builds a byte reader for the picture and opens the describer form without blocking.
    /// Drive-owned pictures are read through a ranged source, and local ones with
    /// File.ReadAllBytesAsync. Both reject pictures larger than 62914560 bytes before reading.
    /// </summary>
    private void OpenDescriber(string path, string name)
    {
        try
        {
            if (_settings.AiActive() is not { } provider)
            {
                Announce("No AI is set up yet. Set one up in Preferences, AI image describer.", true);
                return;
            }
            bool driveOwned = Drive is not null && Drive.Owns(path);
            GoogleDrive drive = Drive;
            Func<CancellationToken, Task<byte[]>> read = driveOwned
                ? async _ =>
                {
                    using IRangeSource source = drive.OpenRange(path) ?? throw new AiException("Google Drive couldn't find the picture.");
                    // The size is checked before the buffer is allocated at the source's full
                    // length.
                    if (source.Length > 62914560L)
                        throw new AiException("The picture is too big to describe.");
                    byte[] bytes = new byte[source.Length];
                    int offset = 0;
                    while (offset < bytes.Length)
                    {
                        // Each read asks for at most 4194304 bytes at the current offset. A read
                        // of zero or less before the buffer is full throws instead of looping
                        // forever.
                        int n = await source.ReadAsync(offset, bytes.AsMemory(offset, Math.Min(4194304, bytes.Length - offset)), _).ConfigureAwait(false);
                        if (n <= 0) throw new AiException("Google Drive stopped sending the picture part way. Try again.");
                        offset += n;
                    }
                    return bytes;
                }
                : async _ =>
                {
                    FileInfo info = new FileInfo(path);
                    if (!info.Exists) throw new AiException("The picture isn't there any more.");
                    if (info.Length > 62914560L)
                        throw new AiException("The picture is too big to describe.");
                    return await File.ReadAllBytesAsync(path, _).ConfigureAwait(false);
                };

            // The local path is passed only for non-Drive pictures. The stored key and model are
            // trimmed before use.
            AiDescriberForm form = new AiDescriberForm(_settings, provider, _settings.AiKeyFor(provider).Trim(), _settings.AiModelFor(provider).Trim(), name, read, driveOwned ? null : path)
                { Icon = Icon };
            // When the describer closes, focus is sent back to the list through BeginInvoke, so it
            // runs after the close finishes; this is skipped if the main form is disposed.
            form.FormClosed += (_, _) =>
            {
                if (!IsDisposed) BeginInvoke(new Action(RestoreListFocus));
            };
            form.Show(this);
        }
        catch (Exception ex)
        {
            Announce("Couldn't open the picture describer: " + ex.Message, true);
        }
    }
    /// <summary>
    /// Focus is given to the active list only while the form is alive and visible.
    /// </summary>
    private void RestoreListFocus()
    {
        if (!IsDisposed && Visible)
            Active.List.Focus();
    }
    /// <summary>
    /// Opens the shell Properties dialog for the focused item. Apple Music items and archive
    /// contents are refused. After the call, a false result or exception is announced and focus
    /// returns to the list.
    /// </summary>
    private async void ShowProperties()
    {
        string path = FocusedPath();
        if (path is null)
        {
            Announce("Nothing selected");
            return;
        }
        if (RefuseForAppleMusic([path])) return;
        if (Active.Archive is not null)
        {
            AnnounceOperation("archive.refused", "Properties are not available inside an archive");
            return;
        }
        try
        {
            if (!await ShellContextMenu.ShowPropertiesAsync(Handle, path))
                Announce("Could not open properties", true);
        }
        catch (Exception ex)
        {
            Announce("Could not open properties: " + ex.Message, true);
        }
        RestoreListFocus();
    }
    /// <summary>
    /// Shows the Windows context menu for the selection, or for the current folder when nothing is
    /// selected outside the drives view. The menu is built only after the folder answers its probe
    /// within MenuNameWindowMs. Each MenuOutcome then maps to a focus restore or an explanation.
    /// </summary>
    private async void ShowShellMenuForSelection()
    {
        if (RefuseForAppleMusic(SelectedPaths())) return;
        if (Active.Archive is not null)
        {
            AnnounceOperation("archive.refused", "The Windows menu is not available inside an archive");
            return;
        }
        string[] paths = SelectedPaths();
        if (paths.Length == 0)
        {
            if (IsDrivesView)
            {
                Announce("Nothing selected");
                return;
            }
            paths = [Active.CurrentPath];
        }
        Pane pane = Active;
        ListView list = pane.List;
        ShellContextMenu.MenuOutcome outcome;
        try
        {
            // SafeParent can return null, for example for a drive root, and then the path itself
            // is probed.
            string folder = SafeParent(paths[0]) ?? paths[0];
            FolderProbe folderState = await ProbeDirectoryAsync(folder, MenuNameWindowMs);
            if (IsDisposed) return;
            if (folderState != FolderProbe.Present)
            {
                Announce(folderState == FolderProbe.NotResponding
                    ? FolderDisplayName(folder) + " is not responding, so the Windows menu cannot be built"
                    : FolderDisplayName(folder) + " is not available", true);
                return;
            }
            // If the user switched panes during the probe, the menu is dropped silently rather
            // than anchored to the wrong list.
            if (!ReferenceEquals(pane, Active))
                return;
            Point anchor = MenuAnchor(list);
            outcome = ShellContextMenu.Show(this, paths, anchor.X, anchor.Y, StartupProbeMs);
        }
        catch (Exception ex)
        {
            Announce("Windows menu unavailable: " + ex.Message, true);
            return;
        }
        // Shown, Dismissed and TooSlow return focus to the list; the refusal outcomes only
        // announce why.
        switch (outcome)
        {
            case ShellContextMenu.MenuOutcome.Shown:
            case ShellContextMenu.MenuOutcome.Dismissed:
                RestoreListFocus();
                break;
            case ShellContextMenu.MenuOutcome.TooSlow:
                AnnounceOperation("shell.menu.slow",
                    "Windows would take too long to build a menu for " + paths.Length + " items. "
                    + "Copy, Cut, Paste, Delete and Rename in this application have no such limit.");
                RestoreListFocus();
                break;
            case ShellContextMenu.MenuOutcome.MixedFolders:
                Announce("The Windows menu can only act on items from one folder. Select items from a single folder, or use this application's own commands.", true);
                break;
            case ShellContextMenu.MenuOutcome.AwkwardName:
                Announce("The Windows menu is not offered for a name ending in a dot or a space, because Windows could act on a different file. Use this application's own commands instead.", true);
                break;
            default:
                Announce("Windows menu unavailable here", true);
                break;
        }
    }
    /// <summary>
    /// Measures the focused folder and shows the size in its row. Archive folders are measured
    /// directly. Drive folders use Drive's reported size, falling back to a listing walk. Other
    /// folders go through _folderSizes. Incomplete measurements get a "+" after the size text.
    /// </summary>
    private async void CalculateFocusedFolderSize()
    {
        if (IsDrivesView)
        {
            Announce("Folder size is not available for drives", true);
            return;
        }
        string path = FocusedPath();
        if (path is null)
        {
            Announce("Select a folder first");
            return;
        }
        if (RefuseForAppleMusic([path])) return;
        Pane pane = Active;
        if (pane.Archive is { } archive)
        {
            string inside = ArchiveBrowser.InnerPathOf(archive.ArchivePath, path);
            if (inside is null || !archive.IsFolder(inside))
            {
                Announce("Select a folder first");
                return;
            }
            (long size, int files, int folders) measured = archive.Measure(inside);
            string inArchiveSize = SizeFormatter.Format(measured.size, _settings.SizeUnits);
            SetSizeOverride(pane, path, inArchiveSize);
            AnnounceOperation("size.done",
                SizeSentence(Path.GetFileName(path), inArchiveSize, measured.files, measured.folders, true));
            return;
        }
        try
        {
            // A probe that does not answer gets its own message; any other state other than
            // Present is treated as no folder selected.
            FolderProbe state = await ProbeDirectoryAsync(path, MenuNameWindowMs);
            if (state == FolderProbe.NotResponding)
            {
                Announce(Path.GetFileName(path.TrimEnd('\\')) + " is not answering, so its size can't be measured now", true);
                return;
            }
            if (state != FolderProbe.Present)
            {
                Announce("Select a folder first");
                return;
            }
            AnnounceOperation("size.calculating", "Measuring " + Path.GetFileName(path));
            GoogleDrive drive = Drive;
            if (drive is not null && drive.Owns(path))
            {
                FolderSizeResult? fromDrive = null;
                // Any exception from FolderSizeAsync is swallowed so the listing walk below is
                // used instead.
                try { fromDrive = await Task.Run(() => drive.FolderSizeAsync(path)); } catch { }
                if (IsDisposed) return;
                FolderSizeResult result;
                if (fromDrive is { } reported)
                    result = reported;
                else
                {
                    int listed = 0;
                    (int files, long bytes) = await Task.Run(() => drive.MeasureOnDrive([path], _ => Interlocked.Increment(ref listed), CancellationToken.None));
                    if (IsDisposed) return;
                    // The folder count is one less than the number of listing callbacks, floored
                    // at zero, so 5 callbacks give 4 folders. The walk's result is always marked
                    // complete.
                    result = new FolderSizeResult(bytes, files, Math.Max(0, listed - 1), true);
                }
                string driveText = SizeFormatter.Format(result.Bytes, _settings.SizeUnits);
                SetSizeOverride(pane, path, driveText + (result.Complete ? "" : "+"));
                AnnounceOperation("size.done",
                    SizeSentence(Path.GetFileName(path), driveText, result.Files, result.Folders, result.Complete));
                return;
            }
            FolderSizeResult measured = await _folderSizes.CalculateAsync(path);
            if (IsDisposed) return;
            string sizeText = SizeFormatter.Format(measured.Bytes, _settings.SizeUnits);
            SetSizeOverride(pane, path, sizeText + (measured.Complete ? "" : "+"));
            AnnounceOperation("size.done",
                SizeSentence(Path.GetFileName(path), sizeText, measured.Files, measured.Folders, measured.Complete));
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
                Announce("Could not measure " + Path.GetFileName(path) + ": " + ex.Message, true);
        }
    }
    /// <summary>
    /// Builds the spoken size sentence. With "Docs", "5 MB", 1 file and 3 folders, complete gives
    /// "Docs is 5 MB, 1 file in 3 folders"; with 0 folders it gives "Docs is 5 MB, 1 file".
    /// Incomplete gives "Docs is at least 5 MB; measuring stopped before the end". Counts use N0,
    /// so 1200 reads "1,200" in an English culture.
    /// </summary>
    internal static string SizeSentence(string name, string size, long files, long folders, bool complete)
    {
        static string Of(long n, string noun) => $"{n:N0} {noun}{(n == 1 ? "" : "s")}";
        if (!complete)
            return name + " is at least " + size + "; measuring stopped before the end";
        string within = folders > 0 ? Of(files, "file") + " in " + Of(folders, "folder") : Of(files, "file");
        return $"{name} is {size}, {within}";
    }
}
