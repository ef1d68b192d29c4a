/*
 * Handles keyboard input on the file list, switching between the two tabs, leaving or cancelling
 * searches, refreshing after a change, and building the list's context menu, including its Apple
 * Music actions. KeyDown, KeyPress and KeyUp share one pane's type-ahead state: KeyDown decides
 * whether Space toggles selection or is passed on as a character, and KeyPress then uses that
 * character to extend the type-ahead search. KeyDown sets _selectedWithCtrl so that the later Ctrl
 * release can announce the selection count. The menu's items are made visible or hidden again on
 * every opening, and later rules override earlier ones. The Apple Music actions run asynchronously
 * under a 20-second deadline, and each failure becomes a spoken message.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using ExplorerNative.Smb;
using Concentus.Structs;

namespace ExplorerNative
{
    public sealed partial class MainForm
    {
        // The window title names the active tab and, in two-tab mode, the other one too.
        private void UpdateTitle()
        {
            // With _activeIndex 0 this gives 1, and with 1 it gives 0. The bounds check below
            // covers a single-pane array, and other + 1 is the one-based tab number given to the
            // title. For example, when the first tab is active the other is index 1 and is shown
            // as tab 2.
            int other = 1 - _activeIndex;
            // Only in two-tab mode does another tab's name mean anything.
            string? otherLabel = _settings.TwoTabs && other >= 0 && other < _panes.Length && HasFolder(_panes[other])
                ? TitleLabelFor(_panes[other]) : null;
            string title = NameRules.WindowTitle(_settings.DisplayTitle, HasFolder(Active) ? TitleLabelFor(Active) : null, otherLabel, other + 1);
            // Compares first, so an unchanged title is not assigned again on every call.
            if (Text != title)
            {
                Text = title;
            }
        }

        // Stops a running search: flip the flag so in flight rows are dropped, then tell the
        // enumeration to stop.
        private void CancelSearch()
        {
            Pane pane = Active;
            // Not searching means nothing to back out of: don't announce a stop that didn't stop.
            if (!pane.Searching) { return; }
            // The flag is cleared before Cancel is called, so rows that arrive between the two
            // steps already find the pane not searching.
            pane.Searching = false;
            try
            {
                // EnumCts may be null when no enumeration token was ever made; the
                // null-conditional call then does nothing.
                pane.EnumCts?.Cancel();
            }
            catch
            {
                // The CTS can be disposed by a finishing search racing this; either way the
                // enumeration is done or on its way out.
            }
            AnnounceOperation("search.cancelled", "Search stopped");
        }

        // Returns false when we were not in a search, so the caller's loser stage runs.
        private bool LeaveSearch()
        {
            Pane pane = Active;
            if (pane.SearchTerm == null)
            {
                return false;
            }
            // Read the term out before navigating: NavigateAsync is what clears pane.SearchTerm.
            string left = pane.SearchTerm;
            AnnounceOperation("search.left", "Left the results for " + left);
            // Goes back to the plain listing of the folder the search ran in, focusing the row
            // last remembered there. Returning true tells the key handler that the key was used.
            NavigateAsync(pane.CurrentPath, pane.Positions.Recall(pane.CurrentPath), null, false, false);
            return true;
        }

        // Refreshes after a change to 'folder' (by default selectAfter's parent, else the current
        // folder). Other tabs on that folder are marked to refresh later; the active tab either
        // re-runs its search, is marked, or navigates again. Returns whether the active tab was
        // navigated.
        private async System.Threading.Tasks.Task<bool> RefreshAsync(string? selectAfter = null, string? folder = null, bool quiet = false)
        {
            // For example, selectAfter "C:\a\b.txt" gives folder "C:\a". A selectAfter whose
            // parent is null, such as a drive root, falls back to the active tab's folder.
            folder ??= selectAfter == null ? Active.CurrentPath : (SafeParent(selectAfter) ?? Active.CurrentPath);

            bool activeShowsFolder = false;
            foreach (Pane other in _panes)
            {
                // This is an exact, case-insensitive match with no trimming, so "C:\a" and "C:\a\"
                // are treated as different folders here, unlike in IsUnder.
                if (!string.Equals(other.CurrentPath, folder, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (ReferenceEquals(other, Active))
                {
                    // This flag records that the active tab itself shows the changed folder.
                    activeShowsFolder = true;
                }
                else
                {
                    // Inactive tabs are only flagged here; none of them is reloaded during this
                    // call.
                    other.NeedsRefresh = true;
                }
            }

            Pane pane = Active;
            if (!activeShowsFolder)
            {
                // folder isn't this pane's own directory, but if this pane is searching inside
                // it, the search is what needs the refresh.
                if (pane.SearchTerm == null || !IsUnder(folder, pane.CurrentPath))
                {
                    return false;
                }
            }
            if (pane.Searching)
            {
                // A quiet search still running is re-run right away unless this refresh is quiet;
                // anything else is left for later.
                if (!quiet && pane.SearchTerm is { } busySearch && string.Equals(pane.QuietSearchTerm, busySearch, StringComparison.Ordinal))
                {
                    _ = RerunSearchAsync(busySearch, selectAfter ?? FocusedPath());
                    return false;
                }
                // A loud search still running is not interrupted. It is flagged, so a later
                // refresh can pick it up.
                pane.NeedsRefresh = true;
                return false;
            }
            if (pane.SearchTerm is { } rerun)
            {
                // A quiet refresh never restarts a finished search; it only flags the pane.
                if (quiet)
                {
                    pane.NeedsRefresh = true;
                    return false;
                }
                // Re-running a search is not a navigation, so false is returned even though the
                // listing changes.
                _ = RerunSearchAsync(rerun, selectAfter ?? FocusedPath());
                return false;
            }
            if (!quiet)
            {
                Drive?.Forget(pane.CurrentPath);
            }
            // The last argument is true only when no row was named to select afterwards.
            // NavigateAsync's own result becomes this method's result.
            return await NavigateAsync(pane.CurrentPath, selectAfter, pane, quiet, selectAfter == null);
        }

        // Asks a question on the pool under a deadline; only a clean 'yes' within it counts.
        private static async Task<bool> Bounded(Func<bool> question)
        {
            // Any exception thrown by the question counts as a 'no' rather than escaping.
            Task<bool> asking = Task.Run(() =>
            {
                try { return question(); }
                catch { return false; }
            });
            // If the delay finishes first, the result is false and the question keeps running on
            // the pool with its answer ignored. Reading Result cannot block here, because asking
            // has already completed when it wins.
            return await Task.WhenAny(asking, Task.Delay(NavigationProbeMs)) == asking && asking.Result;
        }

        // Whether 'path' is 'root' itself or somewhere inside it. The drives view contains nothing.
        private static bool IsUnder(string path, string root)
        {
            // An empty root, or the drives pseudo-path, contains nothing, so the answer is false.
            if (string.IsNullOrEmpty(root) || root == DrivesPath)
            {
                return false;
            }
            // Trailing separators are trimmed so that "C:\a\" and "C:\a" match. The prefix keeps
            // the separator, so "C:\ab" is not inside "C:\a". Root "C:\" trims to "C:", and "C:\x"
            // then matches the prefix "C:\".
            string trimmed = root.TrimEnd(Path.DirectorySeparatorChar);
            return string.Equals(path.TrimEnd(Path.DirectorySeparatorChar), trimmed, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(trimmed + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private static string? SafeParent(string path)
        {
            try
            {
                // The trailing separator is trimmed first: without it, "C:\a\b\" would give
                // "C:\a\b" instead of "C:\a". Any exception from path parsing yields null.
                return Path.GetDirectoryName(path.TrimEnd(Path.DirectorySeparatorChar));
            }
            catch
            {
                return null;
            }
        }

        private void List_KeyDown(object? sender, KeyEventArgs e)
        {
            PerfCounters.KeyDown();
            Pane pane = Active;
            // Counted once before the switch. The wrap check after the switch uses this count for
            // Up and Down.
            int count = pane.Entries.Count;
            switch (e.KeyCode)
            {
                case Keys.Enter:
                    // Whether Shift is held is passed on to the activation.
                    ActivateFocused(e.Shift);
                    e.Handled = e.SuppressKeyPress = true;
                    break;
                case Keys.Escape:
                    // A search's own cancel wins over the filter it may be sitting on top
                    // of: the filter narrows what was enumerated, it doesn't own the
                    // enumeration.
                    if (pane.Searching && !pane.SearchQuietly)
                    {
                        CancelSearch();
                        e.Handled = e.SuppressKeyPress = true;
                    }
                    else if (pane.Filter != null)
                    {
                        ClearFilter(pane, say: true);
                        e.Handled = e.SuppressKeyPress = true;
                    }
                    else if (pane.SearchTerm != null)
                    {
                        LeaveSearch();
                        e.Handled = e.SuppressKeyPress = true;
                    }
                    // When none of the three cases applies, Escape is left unhandled and goes on
                    // to the list and form.
                    break;
                case Keys.Back:
                    // What the 'Go up' button does.
                    GoUp();
                    e.Handled = e.SuppressKeyPress = true;
                    break;
                case Keys.Down:
                case Keys.Up:
                case Keys.PageDown:
                case Keys.PageUp:
                case Keys.Home:
                case Keys.End:
                    // Shift+movement is left unhandled, so the list still extends the selection
                    // itself. Only the spoken announcement is scheduled.
                    if (e.Shift)
                    {
                        ScheduleSelectionAnnouncement();
                    }
                    else if (e.Control && !e.Shift && !e.Alt)
                    {
                        // Ctrl+arrow only moves the focus cursor and leaves the selection alone,
                        // so the focused row is spoken once the move has happened.
                        BeginInvoke(() =>
                        {
                            if (IsDisposed || !pane.List.Focused)
                            {
                                return;
                            }
                            int row = FocusedIndex(pane.List);
                            SpeakRow(pane, row, pane.List.SelectedIndices.Contains(row));
                        });
                    }
                    break;
                case Keys.Space:
                    // Space toggles the focused row's selection unless it is part of a type-ahead
                    // search already under way (Ctrl+Space always toggles).
                    if (!e.Alt && !e.Shift)
                    {
                        // An empty Current string means no type-ahead search is under way at this
                        // moment.
                        if (e.Control || pane.TypeAhead.Current(Environment.TickCount64).Length == 0)
                        {
                            pane.TypeAhead.Reset();
                            // False means there was no focused row, so nothing was toggled and
                            // Ctrl's release will not announce anything.
                            if (ToggleFocusedRow(pane))
                            {
                                // Releasing Ctrl afterwards announces the selection count.
                                if (e.Control)
                                {
                                    _selectedWithCtrl = true;
                                }
                            }
                            e.Handled = e.SuppressKeyPress = true;
                            break;
                        }
                    }

                    // Reached when a type-ahead search is under way. Handled is set without
                    // SuppressKeyPress, which keeps the list from toggling the row while still
                    // letting KeyPress receive the space to extend the search.
                    if (!e.Alt && !e.Shift)
                    {
                        e.Handled = true;
                    }
                    break;
            }

            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
            {
                // An unmodified Up/Down on the first or last row: wrap round when that's on,
                // otherwise drop the keypress.
                if (count > 0 && !e.Shift && !e.Control && FocusedIndex(pane.List) is var edge && edge >= 0
                    && (e.KeyCode == Keys.Down ? edge == count - 1 : edge == 0))
                {
                    if (_settings.WrapArrowNavigation)
                    {
                        SelectIndex(pane, e.KeyCode == Keys.Down ? 0 : count - 1);
                    }
                    e.Handled = e.SuppressKeyPress = true;
                }
            }
        }

        private bool ToggleFocusedRow(Pane pane)
        {
            int row = FocusedIndex(pane.List);
            if (row < 0 || row >= pane.Entries.Count)
            {
                return false;
            }

            bool wasChecked = pane.List.SelectedIndices.Contains(row);
            // stateMask limits the change to the selected bit, so focus and other row states stay
            // as they were. state 0 clears the bit and LVIS_SELECTED sets it.
            LVITEM item = new() { mask = LVIF_STATE, state = wasChecked ? 0 : LVIS_SELECTED, stateMask = LVIS_SELECTED };
            SendMessage(pane.List.Handle, LVM_SETITEMSTATE, (IntPtr)row, ref item);
            ScheduleSelectionAnnouncement();
            return true;
        }

        // Releasing Ctrl after Ctrl+Space selections announces the change and the selection count.
        private void List_KeyUp(object? sender, KeyEventArgs e)
        {
            // Only the release of Ctrl after a successful Ctrl+Space toggle is acted on.
            if (e.KeyCode != Keys.ControlKey || !_selectedWithCtrl)
            {
                return;
            }

            // Cleared first, so a second Ctrl release does not announce again.
            _selectedWithCtrl = false;

            System.Windows.Forms.Timer? pending = _selectionSpeechTimer;
            // A selection announcement still waiting on its timer is spoken now, so it comes
            // before the count rather than after it.
            if (pending is { Enabled: true })
            {
                pending.Stop();
                AnnounceSelectionChange(ctrlHeld: true);
            }

            int selected = Active.List.SelectedIndices.Count;
            AnnounceOperation("select.count", selected == 0 ? "Nothing selected" : NameRules.Items(selected, "item") + " selected");
        }

        // Type-ahead: KeyPress has already mapped shifted punctuation and the keyboard layout.
        private void List_KeyPress(object? sender, KeyPressEventArgs e)
        {
            // Control characters such as Backspace, Enter and Escape are left to KeyDown.
            if (char.IsControl(e.KeyChar))
            {
                return;
            }

            Pane pane = Active;
            // Space only continues a type-ahead search already under way; otherwise it was
            // handled in KeyDown.
            if (e.KeyChar == ' ')
            {
                // KeyPressEventArgs carries no modifier flags, so Ctrl is read from the form's
                // current ModifierKeys.
                if ((ModifierKeys & Keys.Control) != 0 || pane.TypeAhead.Current(Environment.TickCount64).Length == 0)
                {
                    return;
                }
            }

            // Handled here keeps the list control's own incremental search from acting on the
            // character as well.
            e.Handled = true;

            // The character is accepted before the emptiness check, so it becomes part of the key
            // even when there is no list to match against yet.
            string searchKey = pane.TypeAhead.Accept(e.KeyChar, Environment.TickCount64);
            // && binds tighter than ||: the test is true for an empty list, or for stale rows
            // while the folder is probing or loading.
            if (pane.Entries.Count == 0 || pane.StaleRows && (pane.Probing != 0 || pane.Loading))
            {
                // No current list to match against: a folder that's still loading holds the
                // search for its real results.
                if (pane.Probing != 0 || pane.Loading)
                {
                    pane.TypeAhead.Hold();
                }
                return;
            }

            int focused = CurrentIndex(pane);
            var rows = pane.Entries;
            bool extensions = _settings.ShowExtensions;
            // Matching starts from the focused row. A result lower than the focused index means
            // the search went past the last row and wrapped round.
            int found = TypeAhead.FindFolded(rows.Count, i => rows[i].FoldedDisplayName(extensions), searchKey, focused);
            if (found < 0)
            {
                AnnounceOperation("find.nomatch", "Nothing starts with " + searchKey);
                return;
            }

            SelectIndex(pane, found);
            // For example, with focus on row 7 and the first match at row 2, the focus moves to
            // row 2 and the wrap message is spoken instead of the row's name.
            if (found < focused)
            {
                // Past the end and back round to an earlier match.
                AnnounceOperation("find.wrapped", "Wrapped to the top");
                return;
            }

            AnnounceOperation("find.typed", DisplayNameOf(pane.Entries[found]));
        }

        // The name a row is spoken as: its override if any, else its name, without the
        // extension while extensions are hidden.
        private string DisplayNameOf(Entry entry)
        {
            // For example, "report.txt" shows as "report" while extensions are hidden. A name
            // whose only dot is its first character, such as ".hidden", is kept whole because
            // LastIndexOf gives 0. Folders always keep their full name.
            return entry.DisplayOverride
                ?? (!_settings.ShowExtensions && !entry.IsDir && entry.Name.LastIndexOf('.') > 0
                    ? Path.GetFileNameWithoutExtension(entry.Name)
                    : entry.Name);
        }

        /// <summary>
        /// ProcessCmdKey sees keys before the focused control does, so returning true keeps the key
        /// from reaching it at all.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Ctrl+Tab/Ctrl+Shift+Tab switch tabs in two-tab mode.
            if (_settings.TwoTabs
                && (keyData == (Keys.Control | Keys.Tab) || keyData == (Keys.Control | Keys.Shift | Keys.Tab)))
            {
                SwitchTab();
                return true;
            }

            // Tab/Shift+Tab switch tabs too, but only while the list has focus.
            if (_settings.TwoTabs && (keyData == Keys.Tab || keyData == (Keys.Tab | Keys.Shift)))
            {
                if (Active.List.Focused)
                {
                    SwitchTab();
                    return true;
                }
            }

            // Shift+F10/Apps opens our context menu at the focused row.
            if (keyData == (Keys.Shift | Keys.F10) || keyData == Keys.Apps)
            {
                if (Active.List.Focused)
                {
                    ShowOurContextMenu();
                    return true;
                }
            }

            // Alt+Enter: Properties.
            if (keyData == (Keys.Alt | Keys.Enter))
            {
                ShowProperties();
                return true;
            }

            if (keyData == Keys.F8)
            {
                CreateNewFolder();
                return true;
            }

            if (keyData == (Keys.Control | Keys.D))
            {
                AddFavourite();
                return true;
            }

            // Ctrl+Shift+1 to 9 go to the numbered favourite.
            if ((keyData & Keys.Modifiers) == (Keys.Control | Keys.Shift))
            {
                // Keys.D1 to Keys.D9 follow Keys.D0 in order, so the difference is the digit:
                // Ctrl+Shift+3 gives 3.
                Keys digit = keyData & Keys.KeyCode;
                if (digit >= Keys.D1 && digit <= Keys.D9)
                {
                    GoToFavourite(digit - Keys.D0);
                    return true;
                }
            }

            // Any key not matched above gets the form's default processing.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void ShowOurContextMenu()
        {
            var showAt = MenuAnchor(Active.List);
            string? focused = FocusedPath();
            bool inArchive = Active.Archive != null || AppleMusic.Is(Active.CurrentPath);
            bool inDrive = Drive != null && Drive.Owns(Active.CurrentPath);
            // Extraction is offered only for a file outside archives and drive folders whose name
            // maps to a format that can extract.
            bool extract = focused != null
                && !inArchive && !inDrive
                && !(Drive != null && Drive.Owns(focused))
                && !IsDirectoryInView(focused)
                && ArchiveFormats.FromName(focused) is { CanExtract: true };
            ShowArchiveHidden();
            // Inside a drive folder, Compress stays hidden whatever ShowArchiveHidden set.
            if (inDrive) { _compressItem.Visible = false; }

            // Song rows get the Apple Music actions; the open item says what it will do.
            AppleMusicItem? focusedApple = focused is null ? null : AppleMusic.ItemAt(focused);
            bool appleSong = focusedApple is { IsSong: true };
            bool nowPlayingSong = appleSong && AppleMusic.IsNowPlayingRow(Active.CurrentPath, focused)
                && string.Equals(AppleMusicPlayer.CurrentPath, focused, StringComparison.OrdinalIgnoreCase);
            // Only the song currently playing in the now-playing row offers Pause or Resume; any
            // other song offers Play.
            _contextOpenItem.Text = nowPlayingSong ? (AppleMusicPlayer.IsPlaying ? "&Pause" : "&Resume")
                : appleSong ? "&Play"
                : "&Open";
            // The null-forgiving operator is sound here, because appleSong can only be true when
            // focused is not null.
            _copySongLinkItem.Visible = appleSong && AppleMusic.SongLink(focused!) != null;
            _copyLyricsItem.Visible = appleSong;
            _playNextItem.Visible = appleSong;
            _startStationItem.Visible = appleSong;
            bool appleContainer = AppleMusic.CanPlayAll(focused);
            _playAllItem.Visible = _playAllNextItem.Visible = _shuffleAllItem.Visible = appleContainer;
            bool? appleFavourite = appleSong ? AppleMusic.IsFavorite(focused!) : null;
            _favoriteItem.Visible = appleFavourite != null;
            _favoriteItem.Text = appleFavourite == true ? "Unfa&vorite" : "Fa&vorite";

            // Playlists the song can be added to: every editable one, bar the playlist being browsed.
            AppleMusicItem? here = AppleMusic.ItemAt(Active.CurrentPath);
            // Stays null when EditablePlaylists is not loaded, and that null is what asks for a
            // load below.
            List<AppleMusicItem>? playlistTargets = appleSong
                ? AppleMusic.EditablePlaylists?.Where(playlist =>
                    here == null || here.Kind != "playlist" || here.Id != playlist.Id).ToList()
                : null;
            _addToPlaylistItem.Visible = appleSong;
            if (appleSong)
            {
                // The old submenu items are disposed before the submenu is rebuilt, because Clear
                // alone only removes them from the collection.
                foreach (var stale in _addToPlaylistItem.DropDownItems.Cast<ToolStripItem>().ToArray()) { stale.Dispose(); }
                _addToPlaylistItem.DropDownItems.Clear();
                _addToPlaylistItem.DropDownItems.Add(new ToolStripMenuItem("&New playlist…", null, (_, _) => NewPlaylistForFocusedAppleSong()));
                foreach (var playlist in playlistTargets ?? new List<AppleMusicItem>())
                {
                    var chosen = playlist;
                    _addToPlaylistItem.DropDownItems.Add(new ToolStripMenuItem(
                        playlist.Name.Replace("&", "&&"), null, (_, _) => AddFocusedAppleSongToPlaylist(chosen)));
                }
            }

            // Playlists not loaded yet: ask for them so a later menu has them.
            if (appleSong && playlistTargets == null) { AppleMusic.LoadPlaylistsSoon(); }
            _goToAlbumItem.Visible = _goToArtistItem.Visible = appleSong;

            bool? inLibrary = appleSong ? AppleMusic.InLibrary(focused!) : null;
            _libraryItem.Visible = inLibrary != null;
            _libraryItem.Text = inLibrary == true ? "Remove from librar&y" : "Add to librar&y";

            bool appleMusic = AppleMusic.Is(Active.CurrentPath);
            _appleShuffleItem.Visible = _appleRepeatItem.Visible = appleMusic;
            _appleUpNextItem.Visible = appleMusic;
            _appleUpNextItem.Visible = appleMusic && AppleMusicPlayer.IsActive;
            _appleShuffleItem.Checked = AppleMusicPlayer.Shuffle;
            _appleRepeatItem.Text = AppleMusicPlayer.Repeat switch
            {
                AppleMusicPlayer.RepeatMode.All => "&Repeat: all",
                AppleMusicPlayer.RepeatMode.One => "&Repeat: this song",
                _ => "&Repeat: off",
            };
            _extractItem.Visible = extract;
            _extractHereItem.Visible = extract;
            _testArchiveItem.Visible = extract && ArchiveTester.CanTest(focused!);

            // Edit tags only shows for audio files whose tags can actually be edited.
            bool hasFocus = focused != null && !IsDirectoryInView(focused);
            // A null refusal means the file's tags can be edited.
            _editTagsItem.Visible = hasFocus && !inArchive && AudioFiles.IsAudio(focused!, _settings.AudioExtensions)
                && TagEditing.RefusalFor(focused!, IsOnDrive, null) == null;
            bool onInternalDrive = !IsDrivesView && !inArchive && (Drive == null || !Drive.Owns(Active.CurrentPath));
            // CD track names are excluded from the audio edit even though they count as audio.
            bool audioRow = hasFocus && AudioFiles.IsAudio(focused!, _settings.AudioExtensions) && !CdTrackStream.IsCdaName(Path.GetExtension(focused!));
            _editAudioItem.Visible = onInternalDrive && audioRow;
            _describeItem.Visible = hasFocus && !inArchive && !AppleMusic.Is(focused!) && AiDescriber.IsPicture(focused!);
            bool canConvert = !IsDrivesView && !inArchive && !InDriveTrash(Active.CurrentPath);
            // One suitable item in the selection is enough: a folder, or an audio file that is not
            // a CD track.
            _convertAudioItem.Visible = canConvert && focused != null
                && SelectedPaths().Any(p => IsDirectoryInView(p) || AudioFiles.IsAudio(p, _settings.AudioExtensions) && !CdTrackStream.IsCdaName(Path.GetExtension(p)));

            ShowDriveLinkItems();
            ShowDriveOnlyItems(focused, inArchive);

            _shortcutItem.Visible = focused != null && !IsDrivesView && !inArchive
                && (Drive == null || !Drive.Owns(Active.CurrentPath));

            // Formatting is offered for the drive focused in the Drives view.
            _formatItem.Visible = IsDrivesView && FormattableDrive(focused) != null;
            var drive = Drive;
            // True only when the current folder is a drive's trash folder or lies inside the
            // trash, and never in the Drives view.
            bool driveHasTrashConcept = drive != null && !IsDrivesView && (drive.IsTrashFolder(Active.CurrentPath) || drive.IsInTrash(Active.CurrentPath));
            bool inTrashFolder = driveHasTrashConcept && drive!.IsTrashFolder(Active.CurrentPath);
            bool focusedIsTrash = drive != null && focused != null && drive.IsTrashFolder(focused);
            _restoreItem.Visible = inTrashFolder && focused != null;
            _deleteForeverItem.Visible = inTrashFolder && focused != null;
            _emptyTrashItem.Visible = driveHasTrashConcept || focusedIsTrash;
            // This comes after the general visibility rules, so it overrides them for trash views
            // and for a focused trash folder.
            if (driveHasTrashConcept || focusedIsTrash)
            {
                // Drive trash has no ordinary mutations.
                foreach (var item in new[] { _cutItem, _pasteItem, _renameItem, _deleteItem, _compressItem })
                {
                    item.Visible = false;
                }
            }
            // Paste is shown again for a focused trash folder when the current view is not itself
            // trash, the Drives view or an archive.
            if (focusedIsTrash && !driveHasTrashConcept && !IsDrivesView && !inArchive)
            {
                _pasteItem.Visible = true;
            }

            // Comes last, so with no focused row these items stay hidden whatever was decided
            // earlier.
            if (focused == null)
            {
                foreach (var item in new[] { _contextOpenItem, _contextCopyItem, _contextCopyPathItem,
                             _cutItem, _renameItem, _deleteItem, _compressItem })
                {
                    item.Visible = false;
                }
            }
            _contextMenu.Show(showAt);
        }

        // The audio files (or station playlists) an ordinary, fully loaded tab shows for 'folder',
        // in list order; null when no tab shows that folder's listing.
        public List<string>? AudioFilesShown(string folder, bool stations = false)
        {
            // Both sides are trimmed of a trailing backslash, so "D:\Music\" matches a tab showing
            // "D:\Music".
            folder = folder.TrimEnd('\\');
            foreach (Pane pane in _panes)
            {
                if (pane.Archive == null && pane.SearchTerm == null && !string.IsNullOrEmpty(pane.CurrentPath)
                    && !AppleMusic.Is(pane.CurrentPath) && pane.CurrentPath != DrivesPath
                    && string.Equals(pane.CurrentPath.TrimEnd('\\'), folder, StringComparison.OrdinalIgnoreCase))
                {
                    // The last loaded path must also match, so a tab that has moved but not
                    // finished loading is skipped. The first matching tab wins.
                    if (string.Equals(pane.LastLoadedPath?.TrimEnd('\\'), folder, StringComparison.OrdinalIgnoreCase))
                    {
                        return pane.Entries
                            .Where(e => !e.IsDir && (stations ? StreamPlaylists.IsPlaylistName(e.Path) : AudioFiles.IsAudio(e.Path, _settings.AudioExtensions)))
                            .Select(e => e.Path)
                            .ToList();
                    }
                }
            }
            return null;
        }

        private void CopyFocusedAppleSongLink()
        {
            // A focused row with no song link makes the menu action do nothing.
            string? focused = FocusedPath(); string? link = focused == null ? null : AppleMusic.SongLink(focused);
            if (link == null) return;
            if (!ClipboardInterop.SetText(link))
            {
                AnnounceAfterMenu("applemusic.failed", "Could not take the clipboard, another application is holding it");
                return;
            }
            AnnounceAfterMenu("clip.path", "Copied the song link");
        }

        private async void CopyFocusedAppleLyrics()
        {
            // The flag keeps a second click from starting another request while one is still
            // waiting. The finally block clears it on every path, including early returns and
            // failures.
            if (_copyingLyrics)
            {
                return;
            }
            _copyingLyrics = true;
            try
            {
                string? focused = FocusedPath();
                if (focused == null || AppleMusic.ItemAt(focused) is not { IsSong: true })
                {
                    return;
                }
                // When the 20-second deadline expires, the call ends in
                // OperationCanceledException, which is spoken as taking too long.
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var lines = await AppleMusic.LyricsAsync(focused, deadline.Token);
                // The form can be closed while the request is awaited, so nothing is announced
                // after that.
                if (IsDisposed)
                {
                    return;
                }
                if (lines == null)
                {
                    AnnounceAfterMenu("applemusic.lyrics", "Apple Music has no lyrics for this song.");
                    return;
                }
                if (!ClipboardInterop.SetText(string.Join(Environment.NewLine, lines)))
                {
                    AnnounceAfterMenu("applemusic.failed", "Could not take the clipboard, another application is holding it");
                    return;
                }
                AnnounceAfterMenu("applemusic.lyrics", "Copied the lyrics");
            }
            catch (AppleMusicException ex)
            {
                AnnounceAfterMenu("applemusic.failed", ex.Message);
            }
            catch (OperationCanceledException)
            {
                AnnounceAfterMenu("applemusic.failed", "Apple Music took too long to answer.");
            }
            catch (Exception ex)
            {
                AnnounceAfterMenu("applemusic.failed", "Apple Music couldn't get the lyrics: " + ex.Message);
            }
            finally
            {
                _copyingLyrics = false;
            }
        }

        private async void GoToFocusedApple(bool album)
        {
            try
            {
                string? focused = FocusedPath();
                if (focused == null || AppleMusic.ItemAt(focused) is not { IsSong: true })
                {
                    return;
                }
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                string parent = await AppleMusic.GoToAsync(focused, album, deadline.Token);
                // If the form closed while waiting, the navigation is skipped.
                if (!IsDisposed)
                {
                    Navigate(parent);
                }
            }
            catch (AppleMusicException ex)
            {
                AnnounceAfterMenu("applemusic.failed", ex.Message);
            }
            catch (OperationCanceledException)
            {
                AnnounceAfterMenu("applemusic.failed", "Apple Music took too long to answer.");
            }
            catch (Exception ex)
            {
                AnnounceAfterMenu("applemusic.failed", "Apple Music couldn't open it: " + ex.Message);
            }
        }

        private async void ToggleFocusedAppleLibrary()
        {
            try
            {
                string? focused = FocusedPath();
                if (focused == null)
                {
                    return;
                }
                // Read at click time, not at menu build time; an unknown answer does nothing.
                if (AppleMusic.InLibrary(focused) is not { } isIn)
                {
                    return;
                }
                // Removing asks first, with No as the default button. Adding goes ahead without
                // asking.
                if (isIn && MessageBox.Show(this,
                        "Remove " + AppleMusic.ItemAt(focused)?.Name + " from your Apple Music library? It comes out of your playlists too.",
                        "Remove from library",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    RestoreListFocus();
                    return;
                }
                if (isIn)
                {
                    // Focus goes back to the list after the confirmation dialog, whether the
                    // answer was yes or no.
                    RestoreListFocus();
                }
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                string result = isIn
                    ? await AppleMusic.RemoveFromLibraryAsync(focused, deadline.Token)
                    : await AppleMusic.AddToLibraryAsync(focused, deadline.Token);
                AnnounceAfterMenu("applemusic.library", result);
            }
            catch (AppleMusicException ex)
            {
                AnnounceAfterMenu("applemusic.failed", ex.Message);
            }
            catch (OperationCanceledException)
            {
                AnnounceAfterMenu("applemusic.failed", "Apple Music took too long to answer.");
            }
            catch (Exception ex)
            {
                AnnounceAfterMenu("applemusic.failed", "Apple Music couldn't change your library: " + ex.Message);
            }
        }

        private async void NewPlaylistForFocusedAppleSong()
        {
            try
            {
                string? focused = FocusedPath();
                if (focused == null || AppleMusic.ItemAt(focused) is not { IsSong: true })
                {
                    return;
                }
                string name = PromptForm.Ask(this, "New playlist", "Playlist name:", "", false);
                // Focus returns to the list before the name is checked, so a cancelled or empty
                // prompt still leaves the list focused.
                RestoreListFocus();
                // An empty or blank name ends the action without creating a playlist.
                if (string.IsNullOrWhiteSpace(name))
                {
                    return;
                }
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                string result = await AppleMusic.CreatePlaylistAsync(focused, name, deadline.Token);
                AnnounceAfterMenu("applemusic.playlist", result);
            }
            catch (AppleMusicException ex)
            {
                AnnounceAfterMenu("applemusic.failed", ex.Message);
            }
            catch (OperationCanceledException)
            {
                AnnounceAfterMenu("applemusic.failed", "Apple Music took too long to answer.");
            }
            catch (Exception ex)
            {
                AnnounceAfterMenu("applemusic.failed", "Apple Music couldn't make the playlist: " + ex.Message);
            }
        }

        // The sync pair (if any) whose folder 'path' sits in, and its local folder; null when
        // nothing is syncing.
        private (DriveSyncPair Pair, string LocalFolder)? SyncedFolderOf(string path)
        {
            // With no monitor, or a monitor with no sync pairs, the result is null.
            var monitor = DriveMonitor.Current;
            if (monitor == null)
            {
                return null;
            }
            var pairs = monitor.Pairs;
            if (pairs.Count == 0)
            {
                return null;
            }
            var d = Drive;
            if (d != null && d.Owns(path))
            {
                // Paths owned by the drive are looked up with its letter and its id lookup. All
                // other paths go through the PC-side lookup below.
                return DriveOnlyFolders.OnDrive(path, pairs, d.Letter, id => d.KnownIdOf(id));
            }
            return DriveOnlyFolders.OnPc(path, pairs);
        }
    }
}
