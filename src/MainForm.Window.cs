using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using WinForms = System.Windows.Forms;

namespace ExplorerNative;

/// <summary>
/// Explorer Native's one window.
/// </summary>
public sealed partial class MainForm : WinForms.Form
{
    /// <summary>
    /// The flag is cleared in the finally block, so a second request while one is running is turned
    /// away instead of opening a second dialog or download.
    /// </summary>
    private async void CheckForUpdates()
    {
        if (_checkingForUpdates)
        {
            Announce("Already checking for updates", false);
            return;
        }
        _checkingForUpdates = true;
        try
        {
            Announce("Checking for updates", false);
            Updater.Release release;
            try { release = await Updater.CheckAsync(); }
            catch (System.Exception ex)
            {
                WinForms.MessageBox.Show(this,
                    $"Could not check for updates. {UpdateFailureText(ex)}",
                    "Check for updates", WinForms.MessageBoxButtons.OK,
                    WinForms.MessageBoxIcon.Warning);
                return;
            }

            if (release is null)
            {
                WinForms.MessageBox.Show(this,
                    $"You have the latest version, {Updater.CurrentText}.",
                    "Check for updates", WinForms.MessageBoxButtons.OK,
                    WinForms.MessageBoxIcon.Information);
                return;
            }

            using (var dialog = new UpdateForm(release))
            {
                if (dialog.ShowDialog(this) != WinForms.DialogResult.OK) return;
            }

            if (!ConfirmCarryOn("Update")) return;
            if (!AudioEditorForm.ConfirmEndingEditors(this, "Update")) return;

            string exe;
            try
            {
                Announce("Downloading update", false);
                exe = await Updater.DownloadAsync(release);
            }
            catch (System.Exception ex)
            {
                WinForms.MessageBox.Show(this,
                    $"The update could not be downloaded. {UpdateFailureText(ex)}",
                    "Update", WinForms.MessageBoxButtons.OK,
                    WinForms.MessageBoxIcon.Warning);
                return;
            }

            // The download can take long enough for new work or open editors to appear, so the
            // same questions are asked again before installing.
            if (!ConfirmCarryOn("Update")) return;
            if (!AudioEditorForm.ConfirmEndingEditors(this, "Update")) return;
            if (!Program.ConfirmUnsavedDrive("updates", "Update anyway?")) return;

            // Carryable work is settled before state is captured and the installer started, so the
            // saved state reflects where that work left things.
            await CarryOnLaterAsync();

            Announce("Installing update. Explorer Native will restart", false);
            // State, geometry and settings are saved before the installer starts, so the restarted
            // window comes back as it was left.
            CaptureState();
            CaptureWindowGeometry();
            _settings.Save();

            Process installer;
            try { installer = Updater.StartInstall(exe, release); }
            catch (System.Exception ex)
            {
                WinForms.MessageBox.Show(this,
                    $"The update could not be started. {UpdateFailureText(ex)}",
                    "Update", WinForms.MessageBoxButtons.OK,
                    WinForms.MessageBoxIcon.Warning);
                // The start failed after work was paused for the update, so it is set going here
                // again.
                CarryOnHereAsync();
                return;
            }

            // The installer is awaited so that a failing exit code can be reported here; a zero
            // exit adds nothing, since the install itself restarts the window.
            using (installer)
            {
                await installer.WaitForExitAsync();
                // IsDisposed is checked because the window may have closed while the installer
                // ran, and a message box cannot be owned by a disposed form.
                if (installer.ExitCode != 0 && !IsDisposed)
                {
                    WinForms.MessageBox.Show(this,
                        "The update could not be installed. The details are in the "
                        + "install log, which is locked to this account. To read it, "
                        + "run Explorer Native from a command prompt with the option "
                        + "--read-log.",
                        "Update", WinForms.MessageBoxButtons.OK,
                        WinForms.MessageBoxIcon.Warning);
                    CarryOnHereAsync();
                }
            }
        }
        finally
        {
            _checkingForUpdates = false;
            // The agreement from ConfirmCarryOn is cleared on every way out, so it cannot carry
            // over to a later update or restart.
            _carryOnAgreed = null;
            if (!IsDisposed) RestoreListFocus();
        }
    }

    /// <summary>
    /// Takes Explorer Native down and brings it straight back up.
    /// </summary>
    private void RestartApp()
    {
        // When _restartAgreed is already set, the questions were answered on an earlier pass and
        // are not asked twice.
        if (!_restartAgreed)
        {
            if (!ConfirmCarryOn("Restart")) return;
            // A refusal here clears the earlier agreement from ConfirmCarryOn, so it is not reused
            // later.
            if (!AudioEditorForm.ConfirmEndingEditors(this, "Restart")) { _carryOnAgreed = null; return; }
            if (!Program.ConfirmUnsavedDrive("restarts", "Restart anyway?"))
            {
                _carryOnAgreed = null;
                return;
            }
            // Carryable work is finished first; CarryOnThenRestartAsync is left to come back once
            // it is done, so this pass stops here.
            if (_carryable.Count > 0)
            {
                CarryOnThenRestartAsync();
                return;
            }
        }
        // Cleared before the restart is tried, so a failure leaves the next restart asking again.
        _restartAgreed = false;
        try
        {
            CaptureState();
            CaptureWindowGeometry();
            _settings.Save();
            Announce("Restarting", false);
            var psi = new ProcessStartInfo(WinForms.Application.ExecutablePath)
            {
                Arguments = "--restart",
                UseShellExecute = false,
            };
            // The new process is started before this one quits; if starting throws, the window
            // stays up and carries on with its work.
            Process.Start(psi);
        }
        catch (System.Exception ex)
        {
            Announce($"Could not restart: {ex.Message}", true);
            CarryOnHereAsync();
            return;
        }
        // Reached only when the new process was started.
        Program.QuitForRestart();
    }

    /// <summary>
    /// The first of the given places which can be shown, together with the
    /// first place passed over because it waits for Google Drive's letter.
    /// The drives list is taken at once, a folder only when it answers
    /// within the start-up probe, and the profile folder is used when no
    /// place can be shown.
    /// </summary>
    private async Task<(string folder, string waitFor)> FirstExistingFolderAsync(
        params string[] candidates)
    {
        // A null letter is passed on when Google Drive is switched off.
        string letter = _settings.GoogleDriveEnabled
            ? (Drive?.Letter ?? _settings.GoogleDriveLetter)
            : null;
        bool shown = Drive?.LetterShown ?? false;

        string waitFor = null;
        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            // The drives list needs no probe, so it is taken at once.
            if (candidate == DrivesPath) return (candidate, waitFor);
            if (NavigationHistory.WaitsForDrive(candidate, letter, shown))
            {
                // Only the first place passed over is kept; later ones that also wait do not
                // replace it.
                if (waitFor is null) waitFor = candidate;
                continue;
            }
            // A folder that does not answer within StartupProbeMs is passed over like a missing
            // one, so a slow share cannot hold up start-up.
            if (await ProbeDirectoryAsync(candidate, StartupProbeMs) == FolderProbe.Present)
                return (candidate, waitFor);
        }
        // The profile folder is the fallback.
        return (
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            waitFor);
    }

    /// <summary>
    /// Remembers that this pane wanted a folder which is not on the computer
    /// yet, so the pane can be moved there when its drive's letter is known.
    /// The folder wanted, the row wanted, and the folder and focus the pane
    /// has instead are all kept.
    /// </summary>
    private void NoteWaitingForDrive(int index, string folder)
    {
        if (folder is null || IsDisposed) return;
        var pane = _panes[index];
        // The pane's current folder and focus are kept so StillWaitingForDrive can tell whether
        // the pane has since been moved.
        _waitingForDrive[index] = (folder, NullIfBlank(RememberedRowOf(index)),
            pane.CurrentPath, FocusedPathOf(pane));

        // The letter can be here already, in which case nothing would ever
        // come to say so.
        if (Drive is { LetterShown: true } d) ResumeWaitingForDrive(d.Letter);
    }

    /// <summary>
    /// The pane's waiting note, if the pane is still showing what it was put
    /// on instead of what it wanted, since the wanting was noted. If it is
    /// not, it has been moved by hand and the note is no longer wanted.
    /// </summary>
    private (string wanted, string row, string shown, string focus)? StillWaitingForDrive(int index)
    {
        if (_waitingForDrive[index] is { } waiting)
        {
            var pane = _panes[index];
            // Both the folder and the focused row must still match, ignoring case; a change to
            // either counts as a move by hand.
            if (string.Equals(pane.CurrentPath, waiting.Item3, StringComparison.OrdinalIgnoreCase)
                && string.Equals(FocusedPathOf(pane), waiting.Item4, StringComparison.OrdinalIgnoreCase))
                return waiting;
        }
        return null;
    }

    /// <summary>
    /// The drive is here, so put any pane which was waiting for it where it
    /// was wanted, on the drive's letter. A pane which is not on show is
    /// laid in the background.
    /// </summary>
    private void ResumeWaitingForDrive(string letter)
    {
        if (string.IsNullOrEmpty(letter) || IsDisposed) return;
        for (int i = 0; i < _panes.Length; i++)
        {
            var waiting = StillWaitingForDrive(i);
            // Cleared whether or not the pane is still waiting.
            _waitingForDrive[i] = null;
            if (waiting is { } w)
            {
                var pane = _panes[i];
                // A pane not on show is navigated in the background, so focus and speech stay with
                // the active pane.
                bool background = !ReferenceEquals(pane, Active);
                NavigateAsync(
                    NavigationHistory.RebaseOnLetter(w.wanted, letter),
                    NavigationHistory.RebaseOnLetter(w.row, letter),
                    pane, background, background);
            }
        }
    }

    /// <summary>
    /// A drive letter has just changed, so any pane showing a folder on the
    /// old letter is laid again on the new one, keeping its focus. A pane
    /// on any other drive is left where it is.
    /// </summary>
    public void DriveLetterMoved(string from, string to)
    {
        foreach (var pane in _panes)
        {
            if (pane is null) continue;
            // Rebase gives null for a path not on the old letter, and that pane is skipped.
            string path = Rebase(pane.CurrentPath, from, to);
            if (path is null) continue;
            string focus = Rebase(FocusedPathOf(pane), from, to);
            NavigateAsync(path, focus, pane, true,
                !ReferenceEquals(pane, Active));
        }
        RefreshDrivesList();
    }

    /// <summary>
    /// Settings were just saved, so the window takes them up.
    /// </summary>
    public void ApplyNewSettings(Settings settings)
    {
        _settings = settings;

        ApplySettingsToUi();
        RefreshAudioShortcuts();

        // With the second tab switched off, the first one is put on show.
        if (!settings.TwoTabs && _activeIndex == 1) SetActiveTab(0);

        UpdateTitle();
        // Shown only where the configurator can be reached
        if (_syncConfiguratorItem is not null)
            _syncConfiguratorItem.Visible = DriveMonitorForm.OnFileMenu(settings);

        // The lists read their options again on their next fetch.
        foreach (var pane in _panes)
        {
            // Both flags are set so the next fetch reloads with the new options without announcing
            // it as a fresh navigation.
            pane.NeedsRefresh = true;
            pane.ReloadQuietly = true;
        }

        ScheduleWatchCheck();

        if (settings.TwoTabs) LoadTabAsync(1);
        // With Google Drive off no letter will arrive, so waiting notes are dropped.
        if (!settings.GoogleDriveEnabled) Array.Clear(_waitingForDrive);
    }

    /// <summary>
    /// Called when someone else (a second launch handing its parameter
    /// over) asks this window to go to a folder.
    /// </summary>
    public async void ShowFolderFromOutside(string path)
    {
        if (IsDisposed || string.IsNullOrWhiteSpace(path)) return;

        // Kept for when the window has finished starting.
        if (_initialising)
        {
            // Only the latest path is kept; a second one arriving during start-up replaces the
            // first.
            _waitingOutside = path;
            return;
        }

        string select = null;
        string target = NameRules.NormaliseLaunchPath(path);
        if (target.Length == 0) return;

        // A path to a file opens its folder with the file selected.
        var pane = Active;
        // Bumping NavigationId lets any other navigation of this pane that starts during the probe
        // make this one give up below.
        int navigation = ++pane.NavigationId;
        pane.Probing = navigation;
        try
        {
            if (await ProbeDirectoryAsync(target, NavigationProbeMs) == FolderProbe.Missing)
            {
                // A missing folder may be a file: it is looked up at its
                // casing on disk, with a bounded wait.
                if (await Bounded(() => File.Exists(NameRules.ExactPath(target))))
                {
                    select = target;
                    // GetDirectoryName gives null for a root, and then the path itself is kept.
                    target = Path.GetDirectoryName(target) ?? target;
                }
            }
        }
        finally
        {
            // Probing is cleared only if it still belongs to this navigation, so a newer one's
            // marker is left alone.
            if (pane.Probing == navigation) pane.Probing = 0;
        }

        // Abandoned if the window closed, or the pane was sent somewhere
        // else, while the disk was being asked.
        if (IsDisposed || pane.NavigationId != navigation) return;

        await NavigateAsync(target, select, pane, false, false);

        if (IsDisposed) return;

        // Focus is moved only when the window is shown and the pane is still active, so a hidden
        // window is not pulled forward.
        if (Visible && ReferenceEquals(pane, Active))
            pane.List.Focus();
    }

    #region Layout

    private void BuildLayout()
    {
        _pathLabel = new WinForms.Label
        {
            Dock = WinForms.DockStyle.Top,
            Height = 24,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new WinForms.Padding(6, 0, 0, 0),
        };
        _pathLabel.AccessibleName = "Current folder";

        for (int i = 0; i < 2; i++)
        {
            var list = new FileListView
            {
                Dock = WinForms.DockStyle.Fill,
                View = WinForms.View.Details,
                FullRowSelect = true,
                MultiSelect = true,
                HideSelection = false,
                LabelEdit = false,
                Visible = false,
                VirtualMode = true,
                VirtualListSize = 0,
            };
            list.AccessibleName = "Files and folders";
            list.KeyDown += List_KeyDown;
            list.KeyUp += List_KeyUp;
            list.KeyPress += List_KeyPress;
            list.DoubleClick += (_, _) => ActivateFocused();
            list.ColumnClick += List_ColumnClick;
            // The loop variable is copied so each handler keeps its own pane index rather than the
            // final value of i.
            int index = i;
            list.RetrieveVirtualItem += (_, e) =>
                e.Item = BuildVirtualItem(_panes[index], e.ItemIndex);
            list.SelectedIndexChanged +=
                (_, _) => { if (ReferenceEquals(_panes[index], Active)) OnSelectionChanged(); };
            list.VirtualItemsSelectionRangeChanged +=
                (_, _) => { if (ReferenceEquals(_panes[index], Active)) OnSelectionChanged(); };
            list.Leave += (_, _) => ApplyPendingName(_panes[index]);
            // Leaving the list ends a Ctrl selection, so the next key starts fresh.
            list.LostFocus += (_, _) =>
            {
                _selectedWithCtrl = false;
            };
            // Entering an empty list would otherwise say nothing at all
            // and leave the keyboard with no readable label.
            list.Enter += (_, _) => SayIfEmpty(_panes[index]);
            _panes[i] = new Pane { List = list };
            Controls.Add(list);
        }

        _statusLabel = new WinForms.ToolStripStatusLabel { Spring = true };
        _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
        var status = new WinForms.StatusStrip();
        status.Items.Add(_statusLabel);

        Controls.Add(_pathLabel);
        Controls.Add(status);
    }

    /// <summary>
    /// Opens the Google Drive sync configurator from the File menu.
    /// </summary>
    private void OpenSyncConfigurator()
    {
        var configurator = new DriveMonitorForm(_settings.DriveSyncPairs)
        {
            MaySpeak = _settings.SpeakEnabled,
        };
        using (configurator)
            configurator.ShowDialog(this);
        RestoreListFocus();
    }

    /// <summary>
    /// Syncs every Google Drive folder now, from the File menu. When Google
    /// Drive is not switched on, the command says so and goes no further.
    /// </summary>
    private void SyncAllNow()
    {
        if (DriveMonitor.Current is not { } monitor
            || !DriveMonitorForm.OnFileMenu(_settings))
        {
            Announce("Google Drive is not switched on", false);
            return;
        }
        AnnounceOperation("sync.all", monitor.SyncAllNow());
    }

    private void PauseOrResumeAll()
    {
        if (DriveMonitor.Current is not { } monitor) return;
        AnnounceOperation("sync.all", monitor.PauseAll(!monitor.AllPaused));
    }

    #endregion

    #region Menu

    private void BuildMenu()
    {
        // The menu can be built again, so old command registrations and items are dropped first to
        // avoid duplicates.
        Commands.ForgetWindow();
        _commandItems.Clear();

        var menu = new WinForms.MenuStrip();
        // Opening the menu commits any pending name in both panes first, so a command acts on the
        // renamed item.
        menu.MenuActivate += (_, _) => { _menuOpen = true; foreach (var p in _panes) ApplyPendingName(p); };
        // The close time is kept so a key arriving just after the menu closes can be told apart.
        menu.MenuDeactivate += (_, _) => { _menuOpen = false; _menuClosedAt = Environment.TickCount64; };

        var file = new WinForms.ToolStripMenuItem("&File");
        file.DropDownItems.Add(Item("&Open", WinForms.Keys.None, ActivateFocused));
        var playCd = Item("Play &CD", WinForms.Keys.None, PlayCd);
        file.DropDownItems.Add(playCd);

        var edit = new[]
        {
            Item("New f&ile", WinForms.Keys.F7, CreateNewFile),
            Item("New &folder", WinForms.Keys.Control | WinForms.Keys.N, CreateNewFolder),
            Item("&Rename", WinForms.Keys.F2, RenameSelected),
            Item("&Delete", WinForms.Keys.Delete, () => DeleteSelected(false)),
            Item("Delete &permanently", WinForms.Keys.Shift | WinForms.Keys.Delete,
                () => DeleteSelected(true)),
        };
        foreach (var i in edit) file.DropDownItems.Add(i);
        _archiveHidden.AddRange(edit);
        _drivesHidden.AddRange(edit);

        _syncConfiguratorItem = Item("Google Drive &sync...", WinForms.Keys.None, OpenSyncConfigurator);
        _syncConfiguratorItem.Visible = DriveMonitorForm.OnFileMenu(_settings);
        file.DropDownItems.Add(_syncConfiguratorItem);
        // Visibility is worked out again on each opening, since settings can change while the
        // window is open.
        file.DropDownOpening += (_, _) =>
        {
            _syncConfiguratorItem.Visible = DriveMonitorForm.OnFileMenu(_settings);
        };

        var syncAll = Item("S&ync all Google Drive folders now",
            WinForms.Keys.Control | WinForms.Keys.Shift | WinForms.Keys.Y, SyncAllNow);
        var pauseAll = Item("Pa&use all syncing", WinForms.Keys.None, PauseOrResumeAll);
        file.DropDownItems.Add(syncAll);
        file.DropDownItems.Add(pauseAll);
        file.DropDownOpening += (_, _) =>
        {
            var monitor = DriveMonitor.Current;
            bool showing = DriveMonitorForm.OnFileMenu(_settings)
                && monitor is not null && monitor.Pairs.Count > 0;
            syncAll.Visible = pauseAll.Visible = showing;
            // The text follows the current paused state, so the same item pauses or resumes.
            if (showing) pauseAll.Text = monitor!.AllPaused
                ? "Res&ume all syncing" : "Pa&use all syncing";
        };

        file.DropDownOpening += (_, _) => ShowArchiveHidden();

        file.DropDownItems.Add(new WinForms.ToolStripSeparator());
        var sortMenu = BuildSortMenu();
        file.DropDownItems.Add(sortMenu);
        file.DropDownOpening += (_, _) =>
        {
            bool apple = AppleMusic.Is(Active.CurrentPath);
            sortMenu.Text = apple ? "Sort &by" : "Sort this folder &by";
            sortMenu.Visible = !IsDrivesView
                && (!apple || AppleMusic.SortsFor(Active.CurrentPath).Count > 0);
        };
        var properties = Item("Proper&ties (Alt+Enter)", WinForms.Keys.None, ShowProperties);
        file.DropDownItems.Add(properties);
        _archiveHidden.Add(properties);

        file.DropDownItems.Add(new WinForms.ToolStripSeparator());
        file.DropDownItems.Add(Item("&Export settings...", WinForms.Keys.None,
            () => ExportSettings(this)));
        file.DropDownItems.Add(Item("I&mport settings...", WinForms.Keys.None,
            () => ImportSettings(this, null)));
        file.DropDownItems.Add(new WinForms.ToolStripSeparator());

        file.DropDownItems.Add(Item("E&xit", WinForms.Keys.None, () =>
        {
            // Close is called only when QuitAsked returns false.
            if (!Program.QuitAsked()) Close();
        }));
        menu.Items.Add(file);

        var editMenu = new WinForms.ToolStripMenuItem("&Edit");
        editMenu.DropDownItems.Add(AppleHidden(Item("&Copy", WinForms.Keys.Control | WinForms.Keys.C,
            () => CopyToClipboard(cut: false))));
        var cut = Item("Cu&t", WinForms.Keys.Control | WinForms.Keys.X,
            () => CopyToClipboard(true));
        var paste = Item("&Paste", WinForms.Keys.Control | WinForms.Keys.V, PasteClipboard);
        editMenu.DropDownItems.Add(cut);
        editMenu.DropDownItems.Add(paste);
        _archiveHidden.Add(cut); _archiveHidden.Add(paste);
        _drivesHidden.Add(cut);  _drivesHidden.Add(paste);
        editMenu.DropDownItems.Add(new WinForms.ToolStripSeparator());
        editMenu.DropDownItems.Add(AppleHidden(Item("Copy pat&h",
            WinForms.Keys.Alt | WinForms.Keys.C, CopyPath)));
        editMenu.DropDownItems.Add(DriveLinkItem(
            "Copy Drive &link",
            WinForms.Keys.Alt | WinForms.Keys.L,
            false));
        editMenu.DropDownItems.Add(DriveLinkItem(
            "Copy p&ublic Drive link",
            WinForms.Keys.Alt | WinForms.Keys.Shift | WinForms.Keys.L,
            true));
        editMenu.DropDownItems.Add(Item("Select &all", WinForms.Keys.Control | WinForms.Keys.A,
            SelectAll));
        editMenu.DropDownItems.Add(new WinForms.ToolStripSeparator());
        editMenu.DropDownItems.Add(Item(
            "Pre&ferences",
            WinForms.Keys.Control | WinForms.Keys.P,
            OpenPreferences));
        editMenu.DropDownOpening += (_, _) => { ShowDriveLinkItems(); ShowArchiveHidden(); };
        menu.Items.Add(editMenu);

        var go = new WinForms.ToolStripMenuItem("&Go");
        go.DropDownItems.Add(Item("&Up one level", WinForms.Keys.Alt | WinForms.Keys.Up, GoUp));
        go.DropDownItems.Add(Item("&Drives", WinForms.Keys.Alt | WinForms.Keys.D,
            () => Navigate(DrivesPath)));
        go.DropDownItems.Add(Item("Go to &path…", WinForms.Keys.Control | WinForms.Keys.L, GoToPath));
        go.DropDownItems.Add(Item("&Home", WinForms.Keys.Alt | WinForms.Keys.Home,
            () => Navigate(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))));
        var searchHere = _searchHereItem = Item(
            "&Search here…", WinForms.Keys.F1, SearchHere);
        go.DropDownItems.Add(searchHere);
        _archiveHidden.Add(searchHere);
        _drivesHidden.Add(searchHere);
        go.DropDownOpening += (_, _) => ShowArchiveHidden();
        go.DropDownItems.Add(Item(
            "&Filter this folder…",
            WinForms.Keys.Control | WinForms.Keys.F,
            FilterThisFolder));
        go.DropDownItems.Add(Item("&Refresh", WinForms.Keys.F5, Refresh_));
        go.DropDownItems.Add(Item(
            "Res&tart application",
            WinForms.Keys.Control | WinForms.Keys.R,
            RestartApp));
        menu.Items.Add(go);

        menu.Items.Add(BuildFavouritesMenu());

        menu.Items.Add(BuildAudioMenu());

        var tools = new WinForms.ToolStripMenuItem("T&ools");
        var sizeItem = AppleHidden(Item(
            "Calculate folder &size", WinForms.Keys.Control | WinForms.Keys.Shift | WinForms.Keys.S,
            CalculateFocusedFolderSize));
        tools.DropDownItems.Add(sizeItem);
        _drivesHidden.Add(sizeItem);
        var explorerItem = Item(
            "&Windows context menu", WinForms.Keys.None, ShowShellMenuForSelection);
        tools.DropDownItems.Add(explorerItem);
        _archiveHidden.Add(explorerItem);
        tools.DropDownOpening += (_, _) => ShowArchiveHidden();
        tools.DropDownItems.Add(new WinForms.ToolStripSeparator());
        tools.DropDownItems.Add(Item("&Announce current folder",
            WinForms.Keys.Control | WinForms.Keys.Shift | WinForms.Keys.A, AnnounceFolder));
        var transfers = Item("&Running transfers",
            WinForms.Keys.Control | WinForms.Keys.Shift | WinForms.Keys.Alt | WinForms.Keys.T,
            ShowRunningTransfers);
        tools.DropDownItems.Add(transfers);

        tools.DropDownItems.Add(Item("Say transfer &progress",
            WinForms.Keys.Control | WinForms.Keys.Alt | WinForms.Keys.T,
            SayTransferProgress));
        menu.Items.Add(tools);

        var help = new WinForms.ToolStripMenuItem("&Help");
        help.DropDownItems.Add(Item(
            "Check for &updates…", WinForms.Keys.None, CheckForUpdates));
        help.DropDownItems.Add(Item(
            "&Keyboard shortcuts",
            WinForms.Keys.Control | WinForms.Keys.F1, ShowKeyboardShortcuts));
        help.DropDownItems.Add(Item(
            "&Changelog",
            WinForms.Keys.Shift | WinForms.Keys.F1, ShowChangelog));
        help.DropDownItems.Add(Item(
            "&About Explorer Native", WinForms.Keys.None, ShowAbout));
        menu.Items.Add(help);

        MainMenuStrip = menu;
        Controls.Add(menu);
    }

    #endregion
}
