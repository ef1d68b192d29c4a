/*
 * Builds the Audio menu of the main window, keeps its items in step with playback state and
 * settings, and handles song properties and tag editing. AudioItem registers each action item in
 * _audioShortcutItems and _commandItems and sends clicks to Program.RunAudioAction.
 * RefreshAudioMenu runs on every DropDownOpening and re-reads Program.AudioState and the settings
 * to relabel, check and show items. Tag editing runs from EditTagsForSelection into EditTagsAsync,
 * which sets aside Drive files, offers to stop a playing file, reads tags on the thread pool,
 * shows TagEditorForm, then writes in the background and reports a summary. Other helpers register
 * items whose visibility depends on archive, Apple Music, drives view or Drive ownership.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using AppClipboard = System.Windows.Forms.Clipboard;

namespace ExplorerNative;

public sealed partial class MainForm : Form
{
	/// <summary>
	/// Stores the stateful items in fields so RefreshAudioMenu can relabel them. It must run before
	/// the menu first opens, because RefreshAudioMenu uses those fields.
	/// </summary>
	private ToolStripMenuItem BuildAudioMenu()
	{
		var menu = new ToolStripMenuItem("&Audio");

		_playPauseItem = AudioItem(AudioAction.PlayPause);
		_muteItem = AudioItem(AudioAction.Mute);
		_repeatItem = AudioItem(AudioAction.ToggleRepeat);
		// Disabled so it acts as a status line rather than a command; its text is rewritten on
		// each open.
		_nowPlayingItem = new ToolStripMenuItem("Nothing is playing") { Enabled = false };
		menu.DropDownItems.Add(_nowPlayingItem);
		menu.DropDownItems.Add(new ToolStripSeparator());
		menu.DropDownItems.Add(_playPauseItem);
		menu.DropDownItems.Add(AudioItem(AudioAction.Stop));
		menu.DropDownItems.Add(new ToolStripSeparator());
		menu.DropDownItems.Add(AudioItem(AudioAction.VolumeUp));
		menu.DropDownItems.Add(AudioItem(AudioAction.VolumeDown));
		menu.DropDownItems.Add(_muteItem);
		menu.DropDownItems.Add(new ToolStripSeparator());
		menu.DropDownItems.Add(AudioItem(AudioAction.SeekBackward));
		menu.DropDownItems.Add(AudioItem(AudioAction.SeekForward));
		menu.DropDownItems.Add(AudioItem(AudioAction.SeekBackwardLong));
		menu.DropDownItems.Add(AudioItem(AudioAction.SeekForwardLong));
		menu.DropDownItems.Add(AudioItem(AudioAction.RestartTrack));
		menu.DropDownItems.Add(new ToolStripSeparator());
		_speedItem = AudioItem(AudioAction.SpeedDialog);
		menu.DropDownItems.Add(_speedItem);
		_pitchItem = AudioItem(AudioAction.PitchDialog);
		menu.DropDownItems.Add(_pitchItem);
		menu.DropDownItems.Add(AudioItem(AudioAction.DeviceDialog));
		_limiterItem = AudioItem(AudioAction.LimiterDialog);
		menu.DropDownItems.Add(_limiterItem);
		_equaliserItem = AudioItem(AudioAction.EqualiserDialog);
		menu.DropDownItems.Add(_equaliserItem);
		_silenceItem = AudioItem(AudioAction.SilenceDialog);
		menu.DropDownItems.Add(_silenceItem);
		menu.DropDownItems.Add(_repeatItem);
		_shuffleItem = AudioItem(AudioAction.ToggleShuffle);
		// Replaces the text AudioItem took from AudioActions, for these three items only.
		_shuffleItem.Text = "S&huffle";
		_upNextItem = AudioItem(AudioAction.UpNext);
		_upNextItem.Text = "Up ne&xt…";
		_lyricsItem = AudioItem(AudioAction.Lyrics);
		_lyricsItem.Text = "&Lyrics…";
		menu.DropDownItems.Add(_shuffleItem);
		menu.DropDownItems.Add(_upNextItem);
		menu.DropDownItems.Add(_lyricsItem);
		menu.DropDownItems.Add(new ToolStripSeparator());
		menu.DropDownItems.Add(AudioItem(AudioAction.WhatIsPlaying));
		menu.DropDownItems.Add(AudioItem(AudioAction.SayElapsed));
		menu.DropDownItems.Add(AudioItem(AudioAction.SayRemaining));
		menu.DropDownItems.Add(AudioItem(AudioAction.SayTotal));
		menu.DropDownItems.Add(Item("Son&g properties…", Keys.None, ShowSongProperties));
		menu.DropDownItems.Add(new ToolStripSeparator());
		menu.DropDownItems.Add(Item("Audio prefere&nces…", Keys.None, OpenAudioPreferences));
		// Refreshing on each open keeps labels current without any polling.
		menu.DropDownOpening += delegate { RefreshAudioMenu(); };
		return menu;
	}

	/// <summary>
	/// Items are listed in _audioShortcutItems so their shortcut text can be re-applied after
	/// settings change. Only display text is set, never ShortcutKeys, so a click runs the action
	/// through Program.RunAudioAction.
	/// </summary>
	private ToolStripMenuItem AudioItem(AudioAction action)
	{
		var info = AudioActions.For(action);
		var item = new ToolStripMenuItem(info.MenuText);
		ApplyAudioShortcut(item, action);
		_audioShortcutItems.Add((item, action));
		item.Click += delegate { Program.RunAudioAction(action); };
		_commandItems.Add(item);
		return item;
	}

	private void ApplyAudioShortcut(ToolStripMenuItem item, AudioAction action)
	{
		// The shortcut string comes from the settings through the action's Get. When it is
		// unassigned, the display string is cleared and shortcut keys are hidden.
		var shortcut = Shortcut.Parse(AudioActions.For(action).Get(_settings));
		item.ShortcutKeyDisplayString = shortcut.IsAssigned ? shortcut.ToString() : null;
		item.ShowShortcutKeys = shortcut.IsAssigned;
	}

	private void RefreshAudioShortcuts()
	{
		foreach (var (item, action) in _audioShortcutItems)
			ApplyAudioShortcut(item, action);
	}

	private void RefreshAudioMenu()
	{
		// The snapshot is read once so all labels agree. A null state counts as not playing, not
		// muted and not repeating.
		AudioSnapshot state = Program.AudioState;
		RefreshAudioShortcuts();
		var playPause = AudioActions.For(AudioAction.PlayPause);
		bool playing = state is not null && state.Playing;
		// While playing, MenuText is shown with accessible name "Pause"; otherwise
		// AlternateMenuText with "Play". Mute is the other way round: AlternateMenuText when
		// muted.
		_playPauseItem.Text = playing ? playPause.MenuText : playPause.AlternateMenuText;
		_playPauseItem.AccessibleName = playing ? "Pause" : "Play";
		var mute = AudioActions.For(AudioAction.Mute);
		bool muted = state is not null && state.Muted;
		_muteItem.Text = muted ? mute.AlternateMenuText : mute.MenuText;
		_muteItem.AccessibleName = muted ? "Unmute" : "Mute";
		_repeatItem.Checked = state is not null && state.Repeating;
		_limiterItem.Checked = _settings.AudioLimiter;
		_equaliserItem.Checked = _settings.AudioEqualiser;
		_silenceItem.Checked = _settings.AudioSilenceReduction;
		_pitchItem.Checked = _settings.AudioPitchSemitones != 0;
		// Ampersands are doubled, so a name like "Rock & Roll" shows literally instead of creating
		// a mnemonic.
		_nowPlayingItem.Text = state is not null && state.HasTrack
			? ((playing ? "Playing " : "Paused: ") + state.Name).Replace("&", "&&")
			: "Nothing is playing";
		bool applePlaying = AppleMusicPlayer.IsActive;
		foreach (var item in new[] { _speedItem, _pitchItem, _limiterItem, _equaliserItem, _silenceItem })
			item.Visible = true;
		// Shuffle, up next and lyrics are shown only while AppleMusicPlayer.IsActive, though the
		// shuffle check is read either way.
		_shuffleItem.Visible = _upNextItem.Visible = _lyricsItem.Visible = applePlaying;
		_shuffleItem.Checked = AppleMusicPlayer.Shuffle;
		// With Apple Music active, the repeat item shows the three-state mode, and its check
		// overrides the snapshot's; RepeatMode.One gives "&Repeat: this song", checked.
		if (applePlaying)
		{
			var mode = AppleMusicPlayer.Repeat;
			_repeatItem.Text = mode == AppleMusicPlayer.RepeatMode.All ? "&Repeat: all"
				: mode == AppleMusicPlayer.RepeatMode.One ? "&Repeat: this song"
				: "&Repeat: off";
			_repeatItem.Checked = mode != AppleMusicPlayer.RepeatMode.Off;
		}
		else
		{
			_repeatItem.Text = AudioActions.For(AudioAction.ToggleRepeat).MenuText;
		}
	}

	private void OpenAudioPreferences() => OpenPreferences("Audio");

	/// <summary>Speaks after the menu has closed; layout changes while it's open eat the text.</summary>
	private void AnnounceAfterMenu(string id, string text)
	{
		// Waits 450 ms on the default scheduler, then marshals back with BeginInvoke. If the form
		// is torn down, BeginInvoke can throw ObjectDisposedException or
		// InvalidOperationException; these are swallowed, so the announcement is simply dropped.
		Task.Delay(450).ContinueWith(_ =>
		{
			try
			{
				BeginInvoke(new Action(() =>
				{
					// Checked again on the UI thread, because the form can close between the post
					// and the run.
					if (!IsDisposed)
					{
						AnnounceOperation(id, text);
					}
				}));
			}
			catch (ObjectDisposedException)
			{
			}
			catch (InvalidOperationException)
			{
			}
		}, TaskScheduler.Default);
	}

	private void ShowSongProperties()
	{
		var playing = Program.AudioState;
		// In an Apple Music view, the focused entry's details are tried first; if there are none,
		// the general path below is used.
		if (AppleMusic.Is(Active.CurrentPath))
		{
			var id = FocusedPath();
			if (id != null)
			{
				if (AppleMusic.Details(id) is { } music)
				{
					AnnounceAfterMenu("applemusic.details", music);
					return;
				}
			}
		}
		// The focused path is only considered outside archives and Apple Music views.
		var focused = Active.Archive == null && !AppleMusic.Is(Active.CurrentPath) ? FocusedPath() : null;
		// If focus is missing, a directory or not audio, the playing track is used instead. For
		// example, a focused .txt while a song plays shows that song's properties; with nothing
		// playing, focused is left unchanged.
		if (focused == null || IsDirectoryInView(focused)
			|| !AudioFiles.IsAudio(focused, _settings.AudioExtensions))
			focused = playing is not null && playing.HasTrack ? playing.Path : focused;
		if (focused == null)
		{
			Announce("Nothing selected", false);
			return;
		}
		if (AppleMusic.Is(focused))
		{
			// Falls back to the playing name when Apple Music gives no details.
			var details = AppleMusic.Details(focused) ?? playing?.Name;
			AnnounceAfterMenu("applemusic.details", string.IsNullOrEmpty(details) ? "Nothing is playing" : details);
			return;
		}
		// Compared case-insensitively; the playing file is accepted even when its extension is not
		// in AudioExtensions.
		bool playingFile = playing is not null && playing.HasTrack
			&& string.Equals(focused, playing.Path, StringComparison.OrdinalIgnoreCase);
		if (!playingFile && (IsDirectoryInView(focused) || !AudioFiles.IsAudio(focused, _settings.AudioExtensions)))
		{
			Announce("Nothing is playing, and this is not an audio file", false);
			return;
		}
		string song = focused;
		// Files under the archive cache, or those TagEditing.RefusalFor rejects, get a null
		// offerTags, so the dialog has no tag-editing callback.
		bool inArchiveCache = song.StartsWith(ArchiveBrowser.CacheRoot + Path.DirectorySeparatorChar,
			StringComparison.OrdinalIgnoreCase);
		Func<IWin32Window, Task<bool>> offerTags = inArchiveCache || TagEditing.RefusalFor(song, IsOnDrive, null) is not null
			? null
			: owner => EditTagsAsync(new[] { song }, owner);
		using var dialog = new SongPropertiesForm(focused, offerTags);
		dialog.ShowDialog(this);
		RestoreListFocus();
	}

	/// <summary>True when the file already sits behind the Google Drive handler.</summary>
	private bool IsOnDrive(string path) => Drive is { } drive && drive.Owns(path);

	/// <summary>
	/// Edits the tags of the selected audio files, or of the focused file when nothing is selected.
	/// </summary>
	private async void EditTagsForSelection()
	{
		if (RefuseInArchive())
		{
			return;
		}
		// This is async void with no awaiting caller, so every failure must be caught here.
		try
		{
			string[] paths = SelectedPaths();
			// The selection takes precedence; the focused item is used only when nothing is
			// selected.
			if (paths.Length == 0 && FocusedPath() is { } focused)
			{
				paths = new[] { focused };
			}
			string[] audio = paths.Where(p => !IsDirectoryInView(p) && AudioFiles.IsAudio(p, _settings.AudioExtensions)).ToArray();
			if (audio.Length == 0)
			{
				Announce(paths.Length == 0 ? "Nothing selected" : "Select one or more audio files to edit their tags", true);
				return;
			}
			await EditTagsAsync(audio, this);
			if (!IsDisposed)
			{
				RestoreListFocus();
			}
		}
		catch (Exception error)
		{
			if (!IsDisposed)
			{
				Announce("Could not edit the tags: " + error.Message, true);
			}
		}
	}

	/// <summary>
	/// Reads, asks about and writes the tags of <paramref name="paths"/>. Files on Google Drive are
	/// reported as not editable. <paramref name="owner"/> owns the dialogs. Returns true when at least
	/// one file was saved.
	/// </summary>
	private async Task<bool> EditTagsAsync(string[] paths, IWin32Window owner)
	{
		// Drive files are set aside and added to the results at the end; if every file is on
		// Drive, nothing else runs.
		List<string> drive = paths.Where(IsOnDrive).ToList();
		string[] local = paths.Where(p => !IsOnDrive(p)).ToArray();
		if (local.Length == 0)
		{
			Announce("It is on Google Drive, and tags cannot be edited there yet.", true);
			return false;
		}
		var refusedBefore = new List<TagResult>();
		string playing = Program.AudioState is { HasTrack: true } track ? track.Path : null;
		// Only held[0] is named in the prompt, and the default button is No.
		string[] held = TagEditing.LoadedAmong(local, playing);
		if (held.Length > 0)
		{
			DialogResult answer = MessageBox.Show(owner,
				Path.GetFileName(held[0]) + " is playing. Stop it so its tags can be saved?",
				"Edit tags", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
			// Yes stops playback. No with one file aborts. No with several files drops the held
			// ones and records a refusal for each: three files with one playing edits two and
			// reports one.
			if (answer == DialogResult.Yes)
			{
				Program.RunAudioAction(AudioAction.Stop);
			}
			else if (local.Length == 1)
			{
				Announce("It is playing; stop it and try again.", true);
				return false;
			}
			else
			{
				local = local.Where(p => !held.Contains(p, StringComparer.OrdinalIgnoreCase)).ToArray();
				refusedBefore.AddRange(held.Select(p => new TagResult(p, "It is playing; stop it and try again.")));
			}
		}
		ShowStatus(local.Length == 1 ? "Reading tags" : $"Reading tags of {local.Length} files");
		// Reading runs on the thread pool in local order; Ogg-family files contribute null
		// entries.
		List<Dictionary<TagField, string>> read = await Task.Run(() => local.Select(p =>
			TagEditing.IsOggFamily(p) ? null : AudioTags.ReadFields(p)).ToList());
		// The form may have closed during the await, so nothing further touches it.
		if (IsDisposed)
		{
			return false;
		}
		Dictionary<TagField, TagFieldState> shown = TagEditing.Merge(read);
		Dictionary<TagField, string> changes;
		bool numberInOrder;
		using (var form = new TagEditorForm(local.Length == 1 ? "Edit tags — " + Path.GetFileName(local[0]) : $"Edit tags — {local.Length} files", shown, local.Length))
		{
			if (form.ShowDialog(owner) != DialogResult.OK)
			{
				ShowStatus("Tags not changed");
				return false;
			}
			changes = form.Changes;
			numberInOrder = form.NumberInListOrder;
		}
		// There is nothing to write when no field changed and numbering in list order was not
		// requested.
		if (changes.Count == 0 && !numberInOrder)
		{
			Announce("Nothing was changed", false);
			return false;
		}
		// What is playing may have changed while the editor was open.
		playing = Program.AudioState is { HasTrack: true } nowPlaying ? nowPlaying.Path : null;
		ShowStatus(local.Length == 1 ? "Saving tags" : $"Saving tags for {local.Length} files");
		List<TagResult> results = drive.Select(p =>
				new TagResult(p, "It is on Google Drive, and tags cannot be edited there yet.")).ToList();
		results.AddRange(refusedBefore);
		// Apply gets a predicate that matches the current playing path case-insensitively. Results
		// are ordered: Drive refusals, earlier refusals, then Apply's own results.
		results.AddRange(await Task.Run(() => TagEditing.Apply(local, changes, numberInOrder, null,
			p => playing is not null && string.Equals(p, playing, StringComparison.OrdinalIgnoreCase))));
		if (IsDisposed)
		{
			return false;
		}
		string summary = TagEditing.Summary(results);
		// When any result has an error, the summary goes to the status bar and a warning box;
		// otherwise it is only spoken. The method returns true when any result has a null Error.
		if (results.Any(r => r.Error != null))
		{
			ShowStatus(summary);
			MessageBox.Show(owner, summary, "Edit tags", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
		else
		{
			Announce(summary, false);
		}
		return results.Any(r => r.Error == null);
	}

	/// <summary>
	/// Registers the item so ShowArchiveHidden hides it in Apple Music contexts.
	/// </summary>
	private ToolStripMenuItem AppleHidden(ToolStripMenuItem item)
	{
		_appleHidden.Add(item);
		return item;
	}

	private void ShowArchiveHidden()
	{
		// True inside an Apple Music folder, or in the drives view when the focused entry is Apple
		// Music.
		bool apple = AppleMusic.Is(Active.CurrentPath) || (IsDrivesView && FocusedPath() is { } selected && AppleMusic.Is(selected));
		bool file = Active.Archive == null && !apple;
		foreach (var item in _archiveHidden)
			// Apple Music's folders live on this computer, so Search here indexes them like anything else.
			item.Visible = item == _searchHereItem ? Active.Archive == null : file;
		foreach (var item in _appleHidden)
			item.Visible = !apple;
		// Runs after the other loops, so in the drives view outside an archive these items end up
		// hidden. This method never shows them again.
		if (IsDrivesView && Active.Archive == null)
			foreach (var item in _drivesHidden)
				item.Visible = false;
	}

	/// <summary>
	/// Registers the item for ShowDriveLinkItems; makePublic is passed to CopyDriveLink on click.
	/// </summary>
	private ToolStripMenuItem DriveLinkItem(string text, Keys shortcut, bool makePublic)
	{
		var item = Item(text, shortcut, () => CopyDriveLink(makePublic));
		_driveLinkItems.Add(item);
		return item;
	}

	private void ShowDriveLinkItems()
	{
		// False when nothing is focused, no Drive handler exists, or it does not own the path, so
		// the items are hidden.
		bool onDrive = FocusedPath() is { } path && Drive is { } drive && drive.Owns(path);
		foreach (var item in _driveLinkItems)
			item.Visible = onDrive;
	}
}
