/*
 * Runs the actions on the focused row of the active pane and the reactions to focus moving. The
 * actions cover keeping a synced folder on Google Drive only or putting it back, Apple Music
 * playback, favourites and playlists, formatting a drive, and restoring or deleting items in the
 * Google Drive trash. Each action reads the path, awaits the work and checks IsDisposed before
 * touching the window, because the form can close during the await. Focus changes feed debounced
 * WinForms timers, and a generation counter drops results meant for a row that has lost focus.
 * Selection is set by messages to the native list, with _suppressStatus raised so that
 * intermediate changes do not each update the status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Path = System.IO.Path;

namespace ExplorerNative
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Both menu items are hidden first, so every early return leaves them off. They are shown
        /// only for a directory in view under a synced folder, outside archives and the drives
        /// list. Put back appears when the pair's drive-only list already covers the folder. Keep
        /// on Drive only appears otherwise, unless Drive owns the path or the pair does not offer
        /// it. Because one needs driveOnly and the other needs its opposite, the two are never
        /// visible together.
        /// </summary>
        private void ShowDriveOnlyItems(string focused, bool inArchive)
        {
            _keepOnDriveItem!.Visible = _putBackItem!.Visible = false;
            if (focused == null || inArchive || IsDrivesView || !IsDirectoryInView(focused)) return;
            if (SyncedFolderOf(focused) is not (var pair, var rel)) return;
            bool driveOnly = DriveOnlyFolders.Covers(pair.DriveOnlyFolders, rel);
            bool owned = Drive != null && Drive.Owns(focused);
            _putBackItem.Visible = driveOnly;
            _keepOnDriveItem.Visible = !driveOnly && !owned && DriveOnlyFolders.Offered(pair);
        }

        /// <summary>
        /// Because this is async void, every failure must be caught here, and it is reported only
        /// while the form still exists. _driveOnlyBusy lets one drive-only or put-back job run at a
        /// time across both commands. mine records whether this call set the flag, so a call that
        /// returns early (busy, nothing focused, not synced or declined) never clears a flag that
        /// another call owns.
        /// </summary>
        private async void KeepFocusedOnDriveOnly()
        {
            if (_driveOnlyBusy) { Announce("Still working on the last one. Try again when it has finished"); return; }
            bool mine = false;
            try
            {
                string path = FocusedPath();
                if (path == null || DriveMonitor.Current is not { } monitor) return;
                if (SyncedFolderOf(path) is not (var pair, var rel)) return;

                string name = Path.GetFileName(path.TrimEnd('\\'));
                if (MessageBox.Show(this,
                    $"Keep {name} on Google Drive only? Every file in it is checked against Google Drive first. " +
                    $"Then it is removed from this PC, and stays in Google Drive. The rest of {DriveMonitor.DisplayName(pair)} keeps syncing both ways. " +
                    "Put back on PC brings it back.",
                    "Keep on Drive only", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { RestoreListFocus(); return; }

                // The flag is set only after the user says Yes, so declining never blocks later
                // runs.
                _driveOnlyBusy = mine = true;
                RestoreListFocus();
                AnnounceOperation("sync.driveonly", $"Checking {name} against Google Drive");
                // The pane's folder and the row to land on are captured before the await. The
                // landing row is worked out as if the focused folder were already gone from the
                // listing, which it will be once it is removed.
                string origin = Active.CurrentPath;
                string landOn = RowAfterRemoving(new[] { path });
                // RunningTransfers counts work in progress. The finally brings it back down even
                // when the await throws.
                RunningTransfers++;
                DriveMonitor.DriveOnlyOutcome outcome;
                try { outcome = await monitor.KeepOnDriveOnlyAsync(pair.Id, rel); } finally { RunningTransfers--; }
                if (IsDisposed) return;
                AnnounceOperation("sync.driveonly", outcome.Message);
                // The outcome message is announced either way, but only a finished job changes the
                // listing and triggers the refresh.
                if (outcome.Done) await RefreshAsync(landOn, origin);
            }
            catch (Exception ex) { if (!IsDisposed) Announce("Could not keep it on Google Drive only: " + ex.Message, true); }
            finally { if (mine) _driveOnlyBusy = false; }
        }

        /// <summary>
        /// Uses the same busy and ownership rules as KeepFocusedOnDriveOnly, but with no
        /// confirmation, no transfer count and no refresh: only the outcome message is announced.
        /// </summary>
        private async void PutFocusedBackOnPc()
        {
            if (_driveOnlyBusy) { Announce("Still working on the last one. Try again when it has finished"); return; }
            bool mine = false;
            try
            {
                string path = FocusedPath();
                if (path == null || DriveMonitor.Current is not { } monitor) return;
                if (SyncedFolderOf(path) is not (var pair, var rel)) return;

                _driveOnlyBusy = mine = true;
                var outcome = await monitor.PutBackOnPcAsync(pair.Id, rel);
                if (IsDisposed) return;
                AnnounceOperation("sync.putback", outcome.Message);
            }
            catch (Exception ex) { if (!IsDisposed) Announce("Could not put it back on this PC: " + ex.Message, true); }
            finally { if (mine) _driveOnlyBusy = false; }
        }

        /// <summary>Puts the focused song right after whatever is playing now.</summary>
        private void PlayFocusedAppleSongNext()
        {
            string path = FocusedPath();
            // Only songs are queued. Any other focused item does nothing, and nothing is said.
            if (path != null && AppleMusic.ItemAt(path) is { IsSong: true })
                Program.PlayAppleMusicNext(path);
        }

        /// <summary>Plays the songs of the focused list, starting at the one that was chosen.</summary>
        private async void PlayFocusedAppleList(string how)
        {
            try
            {
                string path = FocusedPath();
                if (path == null || !AppleMusic.CanPlayAll(path)) return;
                // The whole fetch of the list's songs is limited to 60 seconds. A timeout arrives
                // as OperationCanceledException and is announced as Apple Music taking too long.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                var (why, songs, startingAt) = await AppleMusic.SongsOfAsync(path, cts.Token);
                if (IsDisposed) return;
                // how chooses the mode. "next" queues the list after the current song and also
                // passes a second sentence built as for "play". "shuffle" plays the list shuffled,
                // and any other value plays it in order from startingAt.
                string said = AppleMusic.PlayAllSaid(how, why, songs.Count);
                if (how == "next") Program.PlayAppleMusicListNext(songs, startingAt, said, AppleMusic.PlayAllSaid("play", why, songs.Count));
                else Program.PlayAppleMusicList(songs, startingAt, shuffle: how == "shuffle", announce: said);
            }
            catch (AppleMusicException ex) { AnnounceAfterMenu("applemusic.failed", ex.Message); }
            catch (OperationCanceledException) { AnnounceAfterMenu("applemusic.failed", "Apple Music took too long to answer."); }
            catch (Exception ex) { AnnounceAfterMenu("applemusic.failed", "Apple Music couldn't play that: " + ex.Message); }
        }

        private async void StartFocusedAppleStation()
        {
            try
            {
                string path = FocusedPath();
                // Only a focused song starts a station. The song item is kept so its name can go
                // in the announcement.
                if (path == null || AppleMusic.ItemAt(path) is not { IsSong: true } song) return;
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                // The station request has 30 seconds. Playback starts at the first item it
                // returns.
                var station = await AppleMusic.StartSongStationAsync(path, cts.Token);
                if (IsDisposed) return;
                Program.PlayAppleMusic(station[0].Path);
                AnnounceAfterMenu("applemusic.station", "Playing a station from " + song.Name);
            }
            catch (AppleMusicException ex) { AnnounceAfterMenu("applemusic.failed", ex.Message); }
            catch (OperationCanceledException) { AnnounceAfterMenu("applemusic.failed", "Apple Music took too long to answer."); }
            catch (Exception ex) { AnnounceAfterMenu("applemusic.failed", "Apple Music couldn't start the station: " + ex.Message); }
        }

        /// <summary>Adds the focused song to favorites or takes it off. A song already being changed is left alone until that finishes.</summary>
        private async void ToggleFocusedAppleFavorite()
        {
            string busy = null;
            try
            {
                string path = FocusedPath();
                // A null from IsFavorite, such as before the favourites have been fetched, means
                // there is nothing to toggle. Otherwise the request sets the opposite of the
                // current state.
                if (path == null || AppleMusic.IsFavorite(path) is not bool yes) return;
                // _favoriteBusy holds the paths that have a change in flight, so Add fails for a
                // song already being changed. busy is set only after Add succeeds, so the finally
                // never removes an entry that belongs to another call.
                if (!_favoriteBusy.Add(path)) return;
                busy = path;
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                string said = await AppleMusic.SetFavoriteAsync(path, !yes, cts.Token);
                AnnounceAfterMenu("applemusic.favorite", said);
            }
            catch (AppleMusicException ex) { AnnounceAfterMenu("applemusic.failed", ex.Message); }
            catch (OperationCanceledException) { AnnounceAfterMenu("applemusic.failed", "Apple Music took too long to answer."); }
            catch (Exception ex) { AnnounceAfterMenu("applemusic.failed", "Apple Music couldn't change that: " + ex.Message); }
            finally { if (busy != null) _favoriteBusy.Remove(busy); }
        }

        /// <summary>Adds the focused song to the given playlist.</summary>
        private async void AddFocusedAppleSongToPlaylist(AppleMusicItem playlist)
        {
            try
            {
                string path = FocusedPath();
                if (path == null) return;
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                // AddToPlaylistAsync returns the sentence to announce, whether the song was added
                // or was already in the playlist.
                AnnounceAfterMenu("applemusic.playlist", await AppleMusic.AddToPlaylistAsync(path, playlist, cts.Token));
            }
            catch (AppleMusicException ex) { AnnounceAfterMenu("applemusic.failed", ex.Message); }
            catch (OperationCanceledException) { AnnounceAfterMenu("applemusic.failed", "Apple Music took too long to answer."); }
            catch (Exception ex) { AnnounceAfterMenu("applemusic.failed", "Apple Music couldn't add it: " + ex.Message); }
        }

        /// <summary>A bare drive root such as "E:\" that may be formatted: neither the system drive nor the Google Drive letter.
        /// Returned as "E:".</summary>
        private string FormattableDrive(string path)
        {
            // Only three characters of the form letter, colon, separator pass. "e:\" becomes "E:",
            // while "E:" or "E:\Music" return null.
            if (path == null || path.Length != 3 || path[1] != ':' || path[2] != Path.DirectorySeparatorChar) return null;
            char letter = char.ToUpperInvariant(path[0]);
            if (letter < 'A' || letter > 'Z') return null;
            // The system drive letter comes from the root of the system directory and is compared
            // without regard to case, so that drive is never offered.
            if (Path.GetPathRoot(Environment.SystemDirectory) is { Length: > 0 } system && char.ToUpperInvariant(system[0]) == letter) return null;
            // Only the first character of Drive.Letter is compared. A missing or empty letter
            // skips this check.
            if (Drive?.Letter is { Length: > 0 } drive && char.ToUpperInvariant(drive[0]) == letter) return null;
            return $"{letter}:";
        }

        /// <summary>
        /// Opens the Windows Format dialog for the focused drive and says how it ended.
        /// </summary>
        private async void FormatFocusedDrive()
        {
            try
            {
                if (FormattableDrive(FocusedPath()) is not { } drive) return;
                // The drive number counts from A as zero, so "E:" gives 4.
                uint result = SHFormatDrive(Handle, (uint)(drive[0] - 'A'), 0xFFFF, 0);
                string said = result switch
                {
                    0xFFFFFFFFu => $"{drive} cannot be formatted",
                    0xFFFFFFFEu => $"Format of {drive} cancelled",
                    0xFFFFFFFDu => $"{drive} was not formatted",
                    _           => $"{drive} formatted",
                };
                RestoreListFocus();
                // Show the drive as it is now; the answer goes after, so the new listing's status does not hide it.
                if (IsDrivesView) await NavigateAsync(DrivesPath, drive + Path.DirectorySeparatorChar);
                if (!IsDisposed) ShowStatus(said);
            }
            catch (Exception ex)
            {
                if (!IsDisposed) Announce("Could not open Format: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Runs only when every selected path is in the Google Drive trash, and a mixed selection
        /// returns without a word. EachInDriveTrash restores each path and refreshes the pane. A
        /// count is announced only when more than one item succeeds. Failures are announced by name
        /// when there is one and by count otherwise, and are then listed through ShowErrors.
        /// </summary>
        private async void RestoreFromDriveTrash()
        {
            try
            {
                if (Drive is not { } drive) return;
                var paths = SelectedPaths();
                if (paths.Length == 0) { Announce("Nothing selected"); return; }
                // Only when everything selected is in the Google Drive trash.
                if (!paths.All(drive.IsInTrash)) return;

                var (done, errors) = await EachInDriveTrash(paths, p => drive.RestoreFromTrash(p));
                if (IsDisposed) return;
                if (done > 1) { AnnounceOperation("drive.restored", "Restored " + NameRules.Items(done, "item")); }
                if (errors.Count > 0)
                {
                    AnnounceOperation("drive.restore.failed", errors.Count == 1 ? "Could not restore " + errors[0] : $"Could not restore {errors.Count:N0} items");
                    ShowErrors(errors);
                }
            }
            catch (Exception ex) { if (!IsDisposed) Announce("Could not restore: " + ex.Message, true); }
        }

        private async void DeleteFromDriveTrash()
        {
            try
            {
                if (Drive is not { } drive) return;
                var paths = SelectedPaths();
                if (paths.Length == 0) { Announce("Nothing selected"); return; }
                if (!paths.All(drive.IsInTrash)) return;

                // A single item is named in quotes by its last path segment. The trailing
                // backslash is trimmed so a folder still gives its name. Several items are given
                // as a grouped count, for example "1,250 items".
                string what = paths.Length == 1 ? "\"" + Path.GetFileName(paths[0].TrimEnd('\\')) + "\"" : $"{paths.Length:N0} items";
                // Button2, which is No, is the default, so pressing Enter does not delete.
                if (MessageBox.Show(this, "Permanently delete " + what + " from Google Drive? This cannot be undone.",
                        "Delete permanently", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                { AnnounceOperation("delete.cancelled", "Delete cancelled"); RestoreListFocus(); return; }

                var (done, errors) = await EachInDriveTrash(paths, p => drive.DeleteForever(p));
                if (IsDisposed) return;
                if (done > 1) { AnnounceOperation("drive.deleted", "Deleted " + NameRules.Items(done, "item") + " permanently"); }
                if (errors.Count > 0)
                {
                    AnnounceOperation("delete.failed", errors.Count == 1 ? "Could not delete " + errors[0] : $"Could not delete {errors.Count:N0} items");
                    ShowErrors(errors);
                }
            }
            catch (Exception ex) { if (!IsDisposed) Announce("Could not delete: " + ex.Message, true); }
        }

        /// <summary>
        /// Asks once for the whole trash, then empties it as a carryable job counted in
        /// RunningTransfers. A failure of the empty itself is swallowed, because the refresh
        /// afterwards shows what remains. After the await, the pane is moved or refreshed only if
        /// it still shows the folder it had when the job began.
        /// </summary>
        private async void EmptyDriveTrash()
        {
            try
            {
                if (Drive is not { } drive) return;
                if (MessageBox.Show(this, "Permanently delete everything in the Google Drive trash? This cannot be undone.",
                        "Empty Google Drive trash", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                { AnnounceOperation("delete.cancelled", "Emptying the trash cancelled"); RestoreListFocus(); return; }

                // If this pane is showing a folder inside the trash, walk up to one that is still there afterwards.
                string origin = Active.CurrentPath;
                string land = origin;
                while (drive.IsInTrash(land) && SafeParent(land) is { } up) land = up;

                // The pane is captured so that the check after the await is made on the pane that
                // started the job, even if the other pane is active by then.
                var pane = Active;
                RunningTransfers++;
                // The job is registered for the length of the empty. It is ended in finally
                // together with the transfer count, whatever the outcome.
                int job = StartCarryable(new CarryOnTransfers.Job(CarryOnTransfers.Kind.EmptyTrash, Array.Empty<string>(), drive.Letter ?? "", "", null));
                try { await drive.EmptyTrash(); }
                catch (Exception) { /* whatever remains shows after the refresh below */ }
                finally
                {
                    RunningTransfers--;
                    EndCarryable(job);
                }
                if (IsDisposed) return;

                // If the user has gone elsewhere meanwhile, shown is false and nothing is
                // navigated or refreshed. When land is the trash folder itself, the pane navigates
                // there. Otherwise the original folder is refreshed.
                bool shown = string.Equals(pane.CurrentPath, origin, StringComparison.OrdinalIgnoreCase);
                if (drive.IsTrashFolder(land) && shown) await NavigateAsync(land, null, pane);
                else if (shown) await RefreshAsync(null, origin);
            }
            catch (Exception ex) { if (!IsDisposed) Announce("Could not empty the Google Drive trash: " + ex.Message, true); }
        }

        /// <summary>
        /// Runs one drive trash action across the selection and returns how many went through and which failed,
        /// so deleting one item and deleting eight say different things. The pane is refreshed afterwards.
        /// </summary>
        private async Task<(int done, List<string> errors)> EachInDriveTrash(string[] paths, Func<string, Task<bool>> one)
        {
            // The origin and the landing row are captured before any item is touched, while the
            // listing still holds the selected rows.
            string origin = Active.CurrentPath;
            string landOn = RowAfterRemoving(paths);
            int done = 0;
            var errors = new List<string>();
            RunningTransfers++;
            // BeginTransferTo and EndTransferTo bracket the loop for the origin folder and are
            // paired in finally, so an exception cannot leave the folder marked.
            BeginTransferTo(origin);
            try
            {
                foreach (var path in paths)
                {
                    string name = Path.GetFileName(path.TrimEnd('\\'));
                    // Items run one at a time. A false result records the bare name, and an
                    // exception records the name with its message. The loop goes on either way.
                    // For example, 8 paths with one throwing give done = 7 and one error.
                    try { if (await one(path)) done++; else errors.Add(name); }
                    catch (Exception ex) { errors.Add(name + ": " + ex.Message); }
                }
            }
            finally
            {
                RunningTransfers--;
                EndTransferTo(origin);
            }
            // The refresh runs after the counters are released and only while the form exists. The
            // tallies are returned in every case.
            if (!IsDisposed) await RefreshAsync(landOn, origin);
            return (done, errors);
        }

        /// <summary>
        /// Works as a debounce: each focus move restarts the timer, so only a row that stays
        /// focused for PrefetchSettleMilliseconds is prefetched. Nothing is scheduled while status
        /// is suppressed, when in-app audio is off, or when the prefetch size is zero or less. The
        /// timer is created once and reused.
        /// </summary>
        private void SchedulePrefetch()
        {
            if (_suppressStatus > 0) return;
            if (!_settings.AudioPlayerEnabled || !_settings.PlayAudioInApp) return;
            if (_settings.AudioPrefetchKilobytes <= 0) return;
            if (_prefetchTimer == null)
            {
                _prefetchTimer = new Timer { Interval = PrefetchSettleMilliseconds };
                _prefetchTimer.Tick += (_, _) =>
                {
                    _prefetchTimer.Stop();
                    // The focus is read again at tick time rather than captured when scheduled.
                    // Archive contents, Apple Music paths and any time _converting is not zero are
                    // skipped.
                    if (FocusedPath() is not { } p || Active.Archive != null || AppleMusic.Is(p) || _converting != 0) return;
                    Program.PrefetchAudioFile(p);
                };
            }
            _prefetchTimer.Stop();
            _prefetchTimer.Start();
        }

        /// <summary>Everything that reacts to the focus moving. Keeping it together makes covering a new path obvious.</summary>
        private void OnSelectionChanged()
        {
            PerfCounters.SelectionChange();
            ScheduleStatusUpdate();
            SchedulePrefetch();
            ScheduleDetails();
        }

        private void ScheduleDetails()
        {
            // Every move invalidates whatever is on its way, including one that has not begun.
            _detailsGeneration++;
            if (_suppressStatus > 0) return;
            // Details are produced only when the channels for nav.details equal Speech. Any other
            // setting skips the timer, but the generation has already moved on.
            if (Notifications.ChannelsFor("nav.details", _settings) != NotificationChannel.Speech) return;
            if (_detailsTimer == null)
            {
                _detailsTimer = new Timer { Interval = DetailsSettleMilliseconds };
                // The tick handler runs as async void through the event, which is why it catches
                // everything.
                _detailsTimer.Tick += async (_, _) =>
                {
                    _detailsTimer.Stop();
                    try { await SayDetailsAsync(); }
                    catch { /* an exception here would otherwise take the application down */ }
                };
            }
            _detailsTimer.Stop();
            _detailsTimer.Start();
        }

        /// <summary>
        /// Only a single focused file on a local path is described. Folders, multi-selections,
        /// paths owned by Google Drive, archive contents and Apple Music items return early. The
        /// description is built off the UI thread, with the audio extensions copied first so the
        /// worker does not read settings. Afterwards the line is dropped if another move has bumped
        /// _detailsGeneration or the focused path differs (ignoring case), so a slow file never
        /// speaks over a newer one.
        /// </summary>
        private async Task SayDetailsAsync()
        {
            if (IsDisposed || !_settings.SpeakEnabled) return;
            var pane = Active;
            if (!pane.List.Focused || pane.List.SelectedIndices.Count > 1) return;
            int index = CurrentIndex(pane);
            if (index < 0 || index >= pane.Entries.Count) return;
            var item = pane.Entries[index];
            if (item.IsDir) return;
            string path = item.Path;
            if (Drive != null && Drive.Owns(path)) return;
            if (pane.Archive != null || AppleMusic.Is(path)) return;
            int generation = _detailsGeneration;
            string audio = _settings.AudioExtensions;
            string line = await Task.Run(() => FileDetails.Describe(path, audio));
            if (line == null || IsDisposed || generation != _detailsGeneration) return;
            if (!string.Equals(FocusedPath(), path, StringComparison.OrdinalIgnoreCase)) return;
            ShowStatus(line);
            Speech.Speak(line);
        }

        /// <summary>Speaks new selections after arrowing or typing settles.</summary>
        private void ScheduleSelectionAnnouncement()
        {
            if (IsDisposed) return;
            // Restarting a 90 ms timer means only the state after the keys stop is spoken.
            _selectionSpeechTimer ??= new Timer { Interval = 90 };
            _selectionSpeechTimer.Stop();
            _selectionSpeechTimer.Start();
            // The handler is a local function that uses only instance members, so each call makes
            // an equal delegate. Removing before adding therefore keeps exactly one subscription
            // however often this runs.
            _selectionSpeechTimer.Tick -= SelectionSpeechTimerTick;
            _selectionSpeechTimer.Tick += SelectionSpeechTimerTick;

            void SelectionSpeechTimerTick(object _, EventArgs _2)
            {
                _selectionSpeechTimer?.Stop();
                if (!IsDisposed) AnnounceSelectionChange();
            }
        }

        private void AnnounceSelectionChange(bool ctrlHeld = false)
        {
            var pane = Active;
            if (!pane.List.Focused) return;
            int index = CurrentIndex(pane);
            if (index < 0 || index >= pane.Entries.Count) return;
            int count = pane.List.SelectedIndices.Count;
            bool focusedSelected = pane.List.SelectedIndices.Contains(index);
            string name = DisplayNameOf(pane.Entries[index]);
            // The long form with the running total is used when the selection is more than just
            // the focused row and neither Ctrl nor Shift is held. For example, a selected focused
            // row among 3 gives "Selected name, 3 selected in all", and with nothing selected the
            // result is "Not selected name". A lone selected focused row, or Ctrl or Shift held,
            // gives only "Selected" or "Not selected" and the name.
            string summary = !(focusedSelected && count == 1 || ctrlHeld) && (Control.ModifierKeys & Keys.Shift) == 0
                ? count == 0 ? "Not selected " + name : $"{(focusedSelected ? "Selected" : "Not selected")} {name}, {count:N0} selected in all"
                : (focusedSelected ? "Selected" : "Not selected") + " " + name;
            AnnounceOperation("select.count", summary);
        }

        /// <summary>Clicking a column header sorts. Clicking the one already in use flips it, which is how Windows works.</summary>
        private void List_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // Apple Music folders have their own order that goes with what is in them, and a click here
            // should not be allowed to change the one every Apple Music folder shares.
            if (AppleMusic.Is(Active.CurrentPath)) return;
            // The column is matched by its header text. Any header not listed, Name included,
            // sorts by name.
            string text = Active.List.Columns[e.Column].Text;
            SortColumn chosen = text switch
            {
                "Type" => SortColumn.Type,
                "Size" => SortColumn.Size,
                "Modified" => SortColumn.Modified,
                _ => SortColumn.Name,
            };
            // A folder with its own sort keeps the change to itself. Its current column flips
            // direction, any other column starts in that column's default direction, and the
            // global settings are neither changed nor saved.
            if (FolderSortOf(Active.CurrentPath) is (var folderBy, var folderUp))
            {
                SetFolderSort(Active.CurrentPath, folderBy == chosen ? (chosen, !folderUp) : (chosen, StartsAscending(chosen)));
                return;
            }
            else if (_settings.SortBy == chosen)
            {
                _settings.SortAscending = !_settings.SortAscending;
            }
            else
            {
                _settings.SortBy = chosen;
                _settings.SortAscending = StartsAscending(chosen);
            }
            _settings.Save();
            ResortActive();
            AnnounceOperation("nav.sorted", "Sorted by " + text + ", " + (_settings.SortAscending ? "ascending" : "descending"));
        }

        /// <summary>The item the keyboard is on, asked of the list directly.</summary>
        private static int FocusedIndex(ListView list) =>
            list.IsHandleCreated ? (int)SendMessage(list.Handle, LVM_GETNEXTITEM, new IntPtr(-1), new IntPtr(LVNI_FOCUSED)) : -1;

        /// <summary>
        /// Prefers the keyboard-focused row, which FocusedIndex asks of the native list starting
        /// from -1, the start. When there is none or no handle, it falls back to the first selected
        /// index, and to -1 when nothing is selected.
        /// </summary>
        private static int CurrentIndex(Pane pane) =>
            FocusedIndex(pane.List) is var f && f >= 0 ? f :
            pane.List.SelectedIndices is { Count: > 0 } s ? s[0] : -1;

        /// <summary>
        /// With a handle, one LVM_SETITEMSTATE at index -1 selects every row at once. Without a
        /// handle, the rows are added one by one. Status updates are held back for the duration,
        /// and a single UpdateStatus follows.
        /// </summary>
        private void SelectAll()
        {
            var list = Active.List;
            int count = Active.Entries.Count;
            if (count == 0) return;
            _suppressStatus++;
            try
            {
                if (list.IsHandleCreated)
                {
                    var item = new LVITEM { mask = LVIF_STATE, state = LVIS_SELECTED, stateMask = LVIS_SELECTED }; // LVIS_SELECTED
                    SendMessage(list.Handle, LVM_SETITEMSTATE, new IntPtr(-1), ref item);
                }
                else for (int i = 0; i < count; i++) list.SelectedIndices.Add(i);
            }
            finally { _suppressStatus--; }
            UpdateStatus();
            AnnounceOperation("select.all", "Selected " + NameRules.Items(count, "item"));
        }

        /// <summary>Selects and focuses one item only, with status updates held back until it is done.</summary>
        private void SelectIndex(Pane pane, int index)
        {
            if (index < 0 || index >= pane.Entries.Count) return;
            ListView list = pane.List;
            _suppressStatus++;
            try
            {
                if (list.IsHandleCreated)
                {
                    // The first message clears focus and selection on every row (index -1), and
                    // the second sets both on the target, so exactly one row ends focused and
                    // selected.
                    var unselect = new LVITEM { mask = LVIF_STATE, state = 0, stateMask = LVIS_FOCUSED | LVIS_SELECTED }; // LVIS_FOCUSED | LVIS_SELECTED
                    SendMessage(list.Handle, LVM_SETITEMSTATE, new IntPtr(-1), ref unselect);
                    var select = new LVITEM { mask = LVIF_STATE, state = LVIS_FOCUSED | LVIS_SELECTED, stateMask = LVIS_FOCUSED | LVIS_SELECTED };
                    SendMessage(list.Handle, LVM_SETITEMSTATE, new IntPtr(index), ref select);
                    try
                    {
                        list.EnsureVisible(index);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // Listing can shrink under this after a refresh lands, or a late rename click can arrive with a stale index.
                    }
                }
                else
                {
                    // Without a handle the managed collection is used. An out-of-range index or an
                    // invalid list state is ignored here too.
                    try
                    {
                        list.SelectedIndices.Clear();
                        list.SelectedIndices.Add(index);
                    }
                    catch (ArgumentOutOfRangeException) { }
                    catch (InvalidOperationException) { }
                }
            }
            finally { _suppressStatus--; }
            ScheduleStatusUpdate();
            // Only the active pane starts an audio prefetch.
            if (pane == Active) SchedulePrefetch();
        }

        /// <summary>
        /// The count comes from the native list and is 0 before the handle exists.
        /// </summary>
        private static int SelectedCountOf(ListView list) =>
            list.IsHandleCreated ? (int)SendMessage(list.Handle, LVM_GETSELECTEDCOUNT, IntPtr.Zero, IntPtr.Zero) : 0;

        /// <summary>
        /// The state mask covers only LVIS_FOCUSED, so the focus mark moves while the selection
        /// stays as it was. Nothing happens before the handle exists.
        /// </summary>
        private void RefocusIndex(Pane pane, int index)
        {
            if (index < 0 || index >= pane.Entries.Count || !pane.List.IsHandleCreated) return;
            var list = pane.List;
            _suppressStatus++;
            try
            {
                var unfocus = new LVITEM { mask = LVIF_STATE, state = 0, stateMask = LVIS_FOCUSED };
                SendMessage(list.Handle, LVM_SETITEMSTATE, new IntPtr(-1), ref unfocus);
                var focus = new LVITEM { mask = LVIF_STATE, state = LVIS_FOCUSED, stateMask = LVIS_FOCUSED };
                SendMessage(list.Handle, LVM_SETITEMSTATE, new IntPtr(index), ref focus);
                try { list.EnsureVisible(index); }
                catch (ArgumentOutOfRangeException) { }
            }
            finally { _suppressStatus--; }
            ScheduleStatusUpdate();
        }

        /// <summary>
        /// A screen reader announces the pane's name when focus arrives into it, even if the name changed while focus was
        /// elsewhere. Hold it back then, so hearing it means the pane actually changed.
        /// </summary>
        private static void UpdatePaneName(Pane pane)
        {
            // A search pane is named by its query. An empty path gives a generic name, and any
            // other path is given its description.
            string name = pane.SearchTerm is string query ? "Results for " + query
                : string.IsNullOrEmpty(pane.CurrentPath) ? "Files and folders" : DescribePath(pane.CurrentPath);
            // An unchanged name also clears any pending name, which ApplyPendingName would
            // otherwise apply over it later.
            if (pane.List.AccessibleName == name) { pane.PendingName = null; return; }
            // While a context menu is open or has just closed, the name is set straight away.
            bool menuOpen = _menuOpen || Environment.TickCount64 - _menuClosedAt < MenuNameWindowMs;
            if (pane.List.Focused && !menuOpen) pane.PendingName = name;
            else { pane.PendingName = null; pane.List.AccessibleName = name; }
        }

        /// <summary>Says that a settled folder or search is empty once focus has rested on it briefly.</summary>
        private void SayIfEmpty(Pane pane)
        {
            if (!IsEmptyAndSettled(pane)) return;
            // Ctrl+Tab already announces the tab itself: the empty folder's job there was to mark the landing.
            if (_switchingTab && _settings.SpeakEnabled && Notifications.ChannelsFor("nav.tab", _settings) == NotificationChannel.Speech)
                return;
            // Only the last pane asked about is kept, and the timer restarts on each call, so
            // quick moves say at most one thing, 200 ms after the last.
            _emptyPane = pane;
            if (_emptyTimer == null)
            {
                _emptyTimer = new Timer { Interval = 200 };
                _emptyTimer.Tick += (_, _) =>
                {
                    _emptyTimer?.Stop();
                    var p = _emptyPane;
                    _emptyPane = null;
                    // Everything is checked again at tick time: the pane must still be active,
                    // focused, empty and settled, so a folder that started loading again stays
                    // quiet. The toast is raised regardless, while speech needs speaking on and
                    // the nav.empty channels to equal Speech.
                    if (IsDisposed || p == null || p != Active || !p.List.Focused || !IsEmptyAndSettled(p)) return;
                    string words = EmptyWords(p);
                    ShowStatus(words);
                    WindowsToasts.Raise("nav.empty", words, _settings);
                    if (_settings.SpeakEnabled && Notifications.ChannelsFor("nav.empty", _settings) == NotificationChannel.Speech) Speech.Speak(words);
                };
            }
            _emptyTimer.Stop();
            _emptyTimer.Start();
        }

        /// <summary>
        /// Order matters. A search pane says "No results" even inside Apple Music. The Apple Music
        /// search folder, matched ignoring case, gets its hint, other Apple Music folders count as
        /// lists, and everything else is a folder.
        /// </summary>
        private static string EmptyWords(Pane pane) =>
            pane.SearchTerm != null ? "No results" : string.Equals(pane.CurrentPath, "::applemusic\\Search", StringComparison.OrdinalIgnoreCase) ? "No searches yet. Press F1 to search Apple Music" : AppleMusic.Is(pane.CurrentPath) ? "This list is empty" : "This folder is empty";

        /// <summary>Only for folders that have finished loading and genuinely have nothing in them.</summary>
        private static bool IsEmptyAndSettled(Pane pane) =>
            pane.Entries.Count == 0 && !pane.Loading && pane.Probing == 0 && !pane.Searching &&
            !string.IsNullOrEmpty(pane.CurrentPath);

        /// <summary>
        /// The pending name is cleared before it is applied, so it takes effect once. The setter is
        /// skipped when the name is already in place.
        /// </summary>
        private static void ApplyPendingName(Pane pane)
        {
            string pending = pane.PendingName;
            if (pending == null) return;
            pane.PendingName = null;
            if (pane.List.AccessibleName != pending) pane.List.AccessibleName = pending;
        }
    }
}
