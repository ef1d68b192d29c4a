/*
 * Builds the file list's context menu and plays the first track found on an audio CD. Every item
 * is made through Item, which wires its click, registers it as a command and records it, so the
 * menu walk in RegisterCommands skips it. Items are also added to the lists ArchiveHidden,
 * AppleHidden or _drivesHidden use, and many start invisible. The menu's Opened and Closed events
 * keep _menuOpen and _menuClosedAt current for the rest of the form.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ExplorerNative;

public sealed partial class MainForm
{
    // The context menu and its item wiring

    private void BuildContextMenu()
    {
        _contextMenu = new ContextMenuStrip();
        // While the menu is open, _menuOpen is set and each pane's pending name is applied.
        // Closing records the tick count at which it closed.
        _contextMenu.Opened += (_, _) =>
        {
            _menuOpen = true;
            foreach (var p in _panes) ApplyPendingName(p);
        };
        _contextMenu.Closed += (_, _) => { _menuOpen = false; _menuClosedAt = Environment.TickCount64; };

        // Menu order is the order of the Add calls, not of creation. _favoriteItem, for instance,
        // is made before the play items but added after them.
        _contextOpenItem = Item("&Open", Keys.None, () => ActivateFocused());
        _contextMenu.Items.Add(_contextOpenItem);

        _playNextItem = Item("Play ne&xt", Keys.None, PlayFocusedAppleSongNext);
        _favoriteItem = Item("Fa&vorite", Keys.None, ToggleFocusedAppleFavorite);
        _addToPlaylistItem = new ToolStripMenuItem("Add to p&laylist");
        // The placeholder gives the playlist submenu a drop-down from the start.
        _addToPlaylistItem.DropDownItems.Add(new ToolStripMenuItem("(none)"));
        // These items and the other service-specific ones below start hidden; nothing in this
        // method shows them.
        _playNextItem.Visible = _favoriteItem.Visible = _addToPlaylistItem.Visible = false;
        _contextMenu.Items.Add(_playNextItem);
        _playAllItem = Item("&Play all", Keys.None, () => PlayFocusedAppleList("play"));
        _shuffleAllItem = Item("S&huffle all", Keys.None, () => PlayFocusedAppleList("shuffle"));
        _playAllNextItem = Item("Play all ne&xt", Keys.None, () => PlayFocusedAppleList("next"));
        _startStationItem = Item("Start s&tation", Keys.None, StartFocusedAppleStation);
        foreach (var playItem in new[] { _playAllItem, _shuffleAllItem, _playAllNextItem, _startStationItem })
        {
            playItem.Visible = false;
            _contextMenu.Items.Add(playItem);
        }
        _contextMenu.Items.Add(_favoriteItem);
        _contextMenu.Items.Add(_addToPlaylistItem);
        _goToArtistItem = Item("Go to &artist", Keys.None, () => GoToFocusedApple(album: false));
        _goToAlbumItem = Item("Go to al&bum", Keys.None, () => GoToFocusedApple(album: true));
        _libraryItem = Item("Add to librar&y", Keys.None, ToggleFocusedAppleLibrary);
        _appleShuffleItem = Item("&Shuffle", Keys.None, () => Program.RunAudioAction(AudioAction.ToggleShuffle));
        _appleRepeatItem = Item("&Repeat", Keys.None, Program.CycleAppleRepeat);
        _appleUpNextItem = Item("&Up next…", Keys.None, () => Program.RunAudioAction(AudioAction.UpNext));
        _copySongLinkItem = Item("Copy song lin&k", Keys.None, CopyFocusedAppleSongLink);
        _copyLyricsItem = Item("C&opy lyrics", Keys.None, CopyFocusedAppleLyrics);
        foreach (var appleItem in new[] { _goToArtistItem, _goToAlbumItem, _libraryItem, _copySongLinkItem, _copyLyricsItem,
            _appleShuffleItem, _appleRepeatItem, _appleUpNextItem })
        {
            appleItem.Visible = false;
            _contextMenu.Items.Add(appleItem);
        }
        _contextMenu.Items.Add(new ToolStripSeparator());
        _contextCopyItem = AppleHidden(Item("&Copy", Keys.None, () => CopyToClipboard(false)));
        _contextMenu.Items.Add(_contextCopyItem);
        _cutItem = ArchiveHidden(Item("Cu&t", Keys.None, () => CopyToClipboard(true)));
        _pasteItem = ArchiveHidden(Item("&Paste", Keys.None, PasteClipboard));
        _contextMenu.Items.Add(_cutItem);
        _contextMenu.Items.Add(_pasteItem);
        _contextCopyPathItem = AppleHidden(Item("Copy pat&h", Keys.None, CopyPath));
        _contextMenu.Items.Add(_contextCopyPathItem);
        _contextMenu.Items.Add(DriveLinkItem("Copy Drive &link", Keys.None, makePublic: false));
        _contextMenu.Items.Add(DriveLinkItem("Copy p&ublic Drive link", Keys.None, makePublic: true));
        _keepOnDriveItem = Item("&Keep on Drive only", Keys.None, KeepFocusedOnDriveOnly);
        _putBackItem = Item("Put &back on PC", Keys.None, PutFocusedBackOnPc);
        _keepOnDriveItem.Visible = _putBackItem.Visible = false;
        _contextMenu.Items.Add(_keepOnDriveItem);
        _contextMenu.Items.Add(_putBackItem);
        _contextMenu.Items.Add(new ToolStripSeparator());
        _shortcutItem = Item("Create &shortcut", Keys.None, CreateShortcut);
        _contextMenu.Items.Add(_shortcutItem);
        _renameItem = ArchiveHidden(Item("&Rename", Keys.None, RenameSelected));
        _deleteItem = ArchiveHidden(Item("&Delete", Keys.None, () => DeleteSelected(false)));
        _contextMenu.Items.Add(_renameItem);
        _contextMenu.Items.Add(_deleteItem);
        _restoreItem = Item("Re&store", Keys.None, RestoreFromDriveTrash);
        _deleteForeverItem = Item("Delete perma&nently…", Keys.None, DeleteFromDriveTrash);
        _emptyTrashItem = Item("Empty Google Drive &trash…", Keys.None, EmptyDriveTrash);
        _contextMenu.Items.Add(_restoreItem);
        _contextMenu.Items.Add(_deleteForeverItem);
        _contextMenu.Items.Add(_emptyTrashItem);
        _contextMenu.Items.Add(new ToolStripSeparator());
        _compressItem = ArchiveHidden(Item("Co&mpress…", Keys.None, CompressSelection));
        _contextMenu.Items.Add(_compressItem);
        // Cut, paste, rename, delete and compress go into _drivesHidden as well as being
        // archive-hidden.
        _drivesHidden.AddRange(new[] { _cutItem, _pasteItem, _renameItem, _deleteItem, _compressItem });
        _extractItem = Item("&Extract", Keys.None, () => ExtractFocused(true));
        _extractHereItem = Item("E&xtract here", Keys.None, () => ExtractFocused(false));
        _contextMenu.Items.Add(_extractItem);
        _contextMenu.Items.Add(_extractHereItem);
        _testArchiveItem = Item("Test &archive", Keys.None, TestFocusedArchive);
        _contextMenu.Items.Add(_testArchiveItem);
        _convertAudioItem = Item("Con&vert audio…", Keys.None, ConvertAudio);
        _editAudioItem = Item("Edit &audio…", Keys.None, EditAudio);
        _contextMenu.Items.Add(_convertAudioItem);
        _contextMenu.Items.Add(_editAudioItem);
        _describeItem = Item("AI descriptio&n…", Keys.None, DescribeFocused);
        _contextMenu.Items.Add(_describeItem);
        _contextMenu.Items.Add(new ToolStripSeparator());
        _editTagsItem = Item("Edit ta&gs…", Keys.None, EditTagsForSelection);
        _contextMenu.Items.Add(_editTagsItem);
        _formatItem = Item("&Format…", Keys.None, FormatFocusedDrive);
        _contextMenu.Items.Add(_formatItem);
        _contextMenu.Items.Add(ArchiveHidden(Item("Propert&ies", Keys.None, ShowProperties)));
        _contextMenu.Items.Add(new ToolStripSeparator());
        _contextMenu.Items.Add(ArchiveHidden(Item("More &Windows options…", Keys.None, ShowShellMenuForSelection)));
    }

    /// <summary>
    /// Records the item in _archiveHidden and hands it back, so it can wrap an Item call inline.
    /// </summary>
    private ToolStripMenuItem ArchiveHidden(ToolStripMenuItem item) { _archiveHidden.Add(item); return item; }

    private async void PlayCd()
    {
        try
        {
            // The disc search runs on a worker thread. The form may have closed by the time it
            // returns, hence the IsDisposed check.
            var first = await Task.Run(CdTrackStream.FirstTrackOnAnyDisc);
            if (IsDisposed) return;
            if (first == null)
            {
                ShowStatus("No audio CDs found");
                MessageBox.Show(this, "No audio CDs found.", "Play CD", MessageBoxButtons.OK, MessageBoxIcon.Information);
                RestoreListFocus();
                return;
            }
            // Navigates to the disc's root with the first track picked out.
            var root = Path.GetPathRoot(first);
            if (root != null) NavigateAsync(root, first);
            // The track plays in the app only when the setting allows it and PlayAudioFile reports
            // success. Otherwise it is opened in its own app on a worker thread, and failures
            // there are ignored.
            if (!_settings.PlayAudioInApp || !Program.PlayAudioFile(first))
                _ = Task.Run(() => { try { FileLauncher.Open(first); } catch { } });
        }
        catch (Exception ex)
        {
            // Failures are reported only while the form still exists.
            if (!IsDisposed) Announce("Could not play the CD: " + ex.Message, true);
        }
    }

    private static ToolStripMenuItem Item(string text, Keys shortcut, Action action)
    {
        var item = new ToolStripMenuItem(text);
        // The shortcut is set and shown only when one is given; every call in this file passes
        // Keys.None.
        if (shortcut != Keys.None)
        {
            item.ShortcutKeys = shortcut;
            item.ShowShortcutKeys = true;
        }
        item.Click += (_, _) => action();
        // The item is registered by its text and recorded in _commandItems, so the menu walk in
        // RegisterCommands does not register it a second time.
        Commands.RegisterMenu(text, action);
        _commandItems.Add(item);
        return item;
    }
}
