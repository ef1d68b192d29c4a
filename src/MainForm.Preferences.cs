/*
 * Keeps the main window's panes, status bar and settings in step with background work, and drives
 * the Preferences, settings import/export and close flows. Folder sizes are worked out one folder
 * at a time and written into each row's size override. Messages go through Announce or
 * AnnounceOperation, which share the status label with a 60 ms debounced status refresh. Transfers
 * that can be finished after a restart are registered in _carryable under increasing ids.
 * CarryOnLaterAsync saves them and cancels running progress windows, and CarryOnOneAsync later
 * polls until their folders are back before running them again.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ExplorerNative;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Sizes every folder row of the pane in order and stops at the first cancellation or disposal.
    /// Folders the Google drive owns are sized by the drive; all others are sized through
    /// _folderSizes.
    /// </summary>
    private async Task CalculateAllFolderSizesAsync(Pane pane, CancellationToken token)
    {
        // Drive is read once, so every folder in this pass is tested against the same drive
        // object.
        GoogleDrive drive = Drive;
        // The paths are copied out first, so the loop below never enumerates pane.Entries across
        // its awaits.
        var folders = new List<string>();
        foreach (Entry entry in pane.Entries)
        {
            if (entry.IsDir) folders.Add(entry.Path);
        }

        foreach (string folder in folders)
        {
            if (IsDisposed || token.IsCancellationRequested) return;
            if (drive != null && drive.Owns(folder))
            {
                FolderSizeResult? sized;
                // A cancelled drive query ends the whole pass, not just this folder.
                try { sized = await Task.Run(() => drive.FolderSizeAsync(folder, token)); }
                catch (OperationCanceledException) { return; }
                // The form may have closed, or the pass been cancelled, while the query ran.
                if (IsDisposed || token.IsCancellationRequested) return;
                // Google counts its own storage, so the size is exact and has no trailing "+".
                if (sized is FolderSizeResult driveSize) SetSizeOverride(pane, folder, SizeFormatter.Format(driveSize.Bytes, _settings.SizeUnits));
                continue;
            }
            FolderSizeResult r = await _folderSizes.CalculateAsync(folder, token);
            if (IsDisposed || token.IsCancellationRequested) return;
            // An incomplete result gets a trailing "+" to mark a lower bound, for example "1.2
            // GB+" when some subfolders could not be read.
            SetSizeOverride(pane, folder, SizeFormatter.Format(r.Bytes, _settings.SizeUnits) + (r.Complete ? "" : "+"));
        }
    }

    /// <summary>
    /// Puts new size text on one row and asks the list to repaint it. Paths no longer listed, or
    /// with a stale index, are ignored.
    /// </summary>
    private void SetSizeOverride(Pane pane, string path, string text)
    {
        if (!pane.IndexByPath.TryGetValue(path, out int index))
        {
            return;
        }
        // IndexByPath can hold an index from an older listing, so it is bounds-checked against the
        // current entries.
        if (index < 0 || index >= pane.Entries.Count)
        {
            return;
        }
        // Unchanged text returns early, which skips both the eviction and the repaint.
        if (pane.Entries[index].SizeOverride == text)
        {
            return;
        }
        pane.Entries[index].SizeOverride = text;
        EvictItem(pane, index);
        try
        {
            // RedrawItems needs a window handle; without one there is nothing on screen to
            // refresh.
            if (pane.List.IsHandleCreated)
            {
                pane.List.RedrawItems(index, index, invalidateOnly: true);
            }
        }
        catch
        {
        }
    }

    private void OpenPreferences()
    {
        OpenPreferences(null);
    }

    // Whether Preferences is showing, so that a second request does not stack another copy.
    public bool PreferencesOpen { get; private set; }

    /// <summary>
    /// Static, so it is shared by every MainForm; while it is true, OpenPreferences refuses to
    /// open.
    /// </summary>
    public static bool AudioDialogOpen { get; set; }

    /// <summary>
    /// Runs the dialog at most once at a time. The flag is cleared in finally, so an exception
    /// inside the dialog cannot leave Preferences marked as open.
    /// </summary>
    private void OpenPreferences(string startCategory, bool openShortcuts = false)
    {
        if (PreferencesOpen)
        {
            // A second request would stack another copy of the same settings behind the first.
            return;
        }
        if (AudioDialogOpen)
        {
            Announce("Close the audio dialog first", true);
            return;
        }
        PreferencesOpen = true;
        try { OpenPreferencesCore(startCategory, openShortcuts); }
        finally { PreferencesOpen = false; }
    }

    /// <summary>
    /// Shows the settings dialog and acts on how it closed. Yes with an import path imports, Retry
    /// resets to defaults, and OK applies the edits. Any other result changes nothing.
    /// </summary>
    private void OpenPreferencesCore(string startCategory, bool openShortcuts = false)
    {
        // Taken before the dialog opens, so it holds the values the dialog started from. It is
        // handed to WithChanges with the live settings and the dialog's result.
        Settings snapshot = _settings.Clone();
        using var dialog = new SettingsForm(_settings, startCategory)
        {
            OpenShortcutsWhenShown = openShortcuts,
            ExportRequested = owner => ExportSettings(owner)
        };
        DialogResult result = dialog.ShowDialog(this);
        // The dialog asks for an import by closing with Yes and setting ImportPath.
        if (result == DialogResult.Yes && dialog.ImportPath != null)
        {
            // Focus goes back to the list before the import starts, because the import shows its
            // own dialogs.
            RestoreListFocus();
            ImportSettings(this, dialog.ImportPath);
            return;
        }
        RestoreListFocus();
        if (result == DialogResult.Retry)
        {
            // A non-null refusal is a reason the reset cannot go ahead, and it is announced
            // instead of resetting.
            string refusal = SettingsReset.Refusal(_settings);
            if (refusal != null)
            {
                AnnounceOperation("settings.failed", refusal);
                return;
            }
            // Geometry is captured first, so _settings carries the current window placement when
            // Defaults reads it.
            CaptureWindowGeometry();
            // ApplySettings returns false when the new settings took effect but could not be
            // written, which the else branch reports.
            if (Program.ApplySettings(SettingsReset.Defaults(_settings, _panes[0].CurrentPath, _panes[1].CurrentPath)))
            {
                AnnounceOperation("settings.reset", "Preferences reset to defaults");
            }
            else
            {
                AnnounceOperation("settings.failed", "Preferences were reset for this session, but could not be saved. They come back on the next launch.");
            }
            return;
        }
        if (result != DialogResult.OK)
        {
            return;
        }
        if (Program.ApplySettings(Settings.WithChanges(_settings, snapshot, dialog.Result)))
        {
            AnnounceOperation("settings.saved", "Preferences saved");
        }
        else
        {
            AnnounceOperation("settings.failed", "Preferences could not be saved. The change applies to this session only.");
        }
    }

    // Exports the settings plus the Google client ID and secret. The file is written off the UI
    // thread, so that the window does not freeze meanwhile.
    private async void ExportSettings(IWin32Window owner)
    {
        try
        {
            string path;
            using (var save = new SaveFileDialog
            {
                Title = "Export settings",
                FileName = "Explorer Native settings.json",
                Filter = "Settings files (*.json)|*.json|All files (*.*)|*.*",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                OverwritePrompt = true
            })
            {
                DialogResult r = save.ShowDialog(owner);
                // When the owner is the settings dialog, focus stays there rather than jumping to
                // the list.
                if (owner == this)
                {
                    RestoreListFocus();
                }
                if (r != DialogResult.OK)
                {
                    return;
                }
                path = save.FileName;
            }

            // The clone is taken on the UI thread, so the background write does not read _settings
            // while it may change.
            Settings settings = _settings.Clone();
            await Task.Run(() =>
            {
                string json = settings.ToExportJson(GoogleAuth.Credentials(GoogleDrive.CredentialsDirectory));
                // UTF8Encoding(false) writes the JSON without a byte order mark.
                File.WriteAllText(path, json, new UTF8Encoding(false));
            });
            // The form may have closed while the file was written.
            if (!IsDisposed)
            {
                AnnounceOperation("settings.exported", "Settings exported to " + Path.GetFileName(path));
            }
        }
        catch (Exception e)
        {
            if (!IsDisposed)
            {
                AnnounceOperation("settings.export.failed", "Could not export settings: " + e.Message);
            }
        }
    }

    // Imports a settings file, and puts back on disk any Google client ID and secret it carries.
    private async void ImportSettings(IWin32Window owner, string chosen)
    {
        // A null chosen path means the user has not picked a file yet, so an open dialog asks for
        // one first.
        try
        {
            string path = chosen;
            if (path == null)
            {
                using var open = new OpenFileDialog
                {
                    Title = "Import settings",
                    Filter = "Settings files (*.json)|*.json|All files (*.*)|*.*",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    CheckFileExists = true
                };
                DialogResult r = open.ShowDialog(owner);
                RestoreListFocus();
                if (r != DialogResult.OK)
                {
                    return;
                }
                path = open.FileName;
            }

            (Settings imported, string problem, (string Id, string Secret)? client) = await Task.Run(() =>
            {
                string text = Settings.ExportFileText(File.ReadAllBytes(path));
                Settings s = Settings.FromExportJson(text, out string p);
                return (s, p, Settings.GoogleClientInExport(text));
            });
            if (IsDisposed)
            {
                return;
            }
            // A null result means the file did not parse as settings. The parser's own reason is
            // preferred over the generic message.
            if (imported == null)
            {
                AnnounceOperation("settings.import.failed", problem ?? "That file is not Explorer Native settings, so nothing was changed.");
                return;
            }

            string name = Path.GetFileName(path);
            DialogResult ask = MessageBox.Show(this, "Replace your current settings with the ones in " + name + "? Your Google sign-in and synced folders' progress are not changed.", "Import settings", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            RestoreListFocus();
            if (ask != DialogResult.Yes)
            {
                return;
            }
            // PrepareImport gets a copy of the live settings and Directory.Exists, and returns how
            // many synced folders it paused, for example because a folder is not on this PC.
            Settings live = _settings.Clone();
            int paused = await Task.Run(() => Settings.PrepareImport(live, imported, Directory.Exists));
            if (IsDisposed)
            {
                return;
            }

            string savedClient = null;
            bool clientChanged = false;
            // Only a file that carries a client ID and secret touches the saved credentials.
            if (client is var (id, secret))
            {
                savedClient = await Task.Run(() =>
                {
                    (string Id, string Secret)? current = GoogleAuth.Credentials(GoogleDrive.CredentialsDirectory);
                    // Identical credentials return null without saving, which leaves clientChanged
                    // false.
                    if (current is var (ci, cs) && ci == id && cs == secret)
                    {
                        return null;
                    }
                    // SaveClient returns an error text or null, and sets clientChanged through the
                    // variable the lambda captured; that value is read after the await.
                    return GoogleAuth.SaveClient(id, secret, GoogleDrive.CredentialsDirectory, out clientChanged);
                });
                if (IsDisposed)
                {
                    return;
                }
                // A client that was saved and differs from the old one invalidates the existing
                // sign-in, so it is dropped.
                if (savedClient == null && clientChanged && GoogleDrive.HasSavedSignIn)
                {
                    GoogleDrive.ForgetSignIn();
                }
            }

            // On failure the imported settings still apply for this session, as the message says,
            // but the outcome report below is skipped.
            if (!Program.ApplySettings(imported))
            {
                AnnounceOperation("settings.failed", "The imported settings apply to this session, but could not be saved. They are lost on the next launch.");
                return;
            }
            string spoken = "Settings imported from " + name;
            // The counts build the spoken summary; paused == 3 adds ". 3 synced folders are
            // paused, because their folders are not on this PC".
            if (paused == 1)
            {
                spoken += ". One synced folder is paused, because its folder is not on this PC";
            }
            else if (paused > 1)
            {
                spoken += $". {paused} synced folders are paused, because their folders are not on this PC";
            }
            if (savedClient != null)
            {
                // Trailing periods are trimmed from the save error before it ends the spoken
                // sentence.
                spoken += ". The Google client ID and secret could not be saved: " + savedClient.TrimEnd('.');
            }
            else if (clientChanged)
            {
                spoken += ". Sign in to Google Drive again, because the Google client changed";
            }
            AnnounceOperation("settings.imported", spoken);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // A settings file that is locked to another PC or account cannot be read here.
            if (!IsDisposed)
            {
                // A CryptographicException gets its own message pointing to export on the other
                // PC; any other failure falls to the general catch below.
                AnnounceOperation("settings.import.failed", "Could not import settings. That settings file is locked to the PC and account that wrote it. On that PC, use File, Export settings, and import the exported file here.");
            }
        }
        catch (Exception e)
        {
            if (!IsDisposed)
            {
                AnnounceOperation("settings.import.failed", "Could not import settings: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Says the tab, the place ("Drives" in the drives view) and the entry count, with "1 item" but
    /// "3 items".
    /// </summary>
    private void AnnounceFolder()
    {
        int count = Active.Entries.Count;
        string place = IsDrivesView ? "Drives" : AppleMusic.DisplayPath(Active.CurrentPath);
        Announce($"{TabSaid(", ")}{place}, {count} item{(count == 1 ? "" : "s")}");
    }

    /// <summary>
    /// Debounces status refreshes: Stop then Start restarts the 60 ms interval, so a burst of calls
    /// gives a single UpdateStatus. Calls are dropped while _suppressStatus is above zero.
    /// </summary>
    private void ScheduleStatusUpdate()
    {
        if (_suppressStatus > 0 || IsDisposed)
        {
            return;
        }
        if (_statusTimer == null)
        {
            // The timer is created once, on first use, and reused after that.
            _statusTimer = new System.Windows.Forms.Timer { Interval = 60 };
            _statusTimer.Tick += StatusTimerTick;
        }
        _statusTimer.Stop();
        _statusTimer.Start();
    }

    private void StatusTimerTick(object sender, EventArgs e)
    {
        // Stopping on the first tick makes the timer fire once per schedule.
        _statusTimer?.Stop();
        if (IsDisposed)
        {
            return;
        }
        UpdateStatus();
    }

    /// <summary>
    /// Writes counts and, for small selections, the total size of the selected files. A folder, an
    /// Apple Music location or more than MaxSelectionToSum selected gives the count only.
    /// </summary>
    private void UpdateStatus()
    {
        if (IsDisposed)
        {
            return;
        }
        PerfCounters.StatusUpdate();
        // A direct call stops any pending tick, so the same refresh does not run twice.
        _statusTimer?.Stop();
        Pane pane = Active;
        int count = pane.Entries.Count;
        int selected = pane.List.SelectedIndices.Count;
        string prefix = TabSaid(" — ");
        string cap = pane.SearchTruncated ? ", and there are more" : "";
        if (selected == 0)
        {
            SetStatusText(prefix + CountSaid(pane, count) + cap);
            return;
        }
        if (selected > MaxSelectionToSum || AppleMusic.Is(pane.CurrentPath))
        {
            SetStatusText($"{prefix}{CountSaid(pane, count)}{cap}, {selected} selected");
            return;
        }
        long total = 0;
        var entries = pane.Entries;
        // Folders and non-positive sizes are skipped; files of 1000 and 500 bytes plus a folder
        // sum to 1500. Indices outside the entries are ignored.
        foreach (int i in pane.List.SelectedIndices)
        {
            if (i < 0 || i >= entries.Count)
            {
                continue;
            }
            Entry e = entries[i];
            if (!e.IsDir && e.Size > 0)
            {
                total += e.Size;
            }
        }
        SetStatusText($"{prefix}{CountSaid(pane, count)}{cap}, {selected} selected " +
                    $"({SizeFormatter.Format(total, _settings.SizeUnits)})");
    }

    private void SetStatusText(string text)
    {
        // The label is only assigned when the text differs by ordinal comparison.
        if (!string.Equals(_statusLabel.Text, text, StringComparison.Ordinal))
        {
            _statusLabel.Text = text;
        }
    }

    private void ShowStatus(string message)
    {
        // A pending status update would overwrite the message straight away, so it is dropped.
        _statusTimer?.Stop();
        _statusLabel.Text = message;
    }
    /// <summary>
    /// Errors are sent through AnnounceOperation as "error.generic", so they also raise a toast.
    /// Other messages go to the status bar and, when speech is enabled, to speech.
    /// </summary>
    private void Announce(string message, bool isError = false)
    {
        if (isError)
        {
            AnnounceOperation("error.generic", message);
            return;
        }
        ShowStatus(message);
        if (_settings.SpeakEnabled)
        {
            Speech.Speak(message, _settings.InterruptSpeech);
        }
    }

    /// <summary>
    /// Announces a finished operation: shown in the status bar, raised as a Windows toast, and spoken
    /// where the notification's channels allow it.
    /// </summary>
    internal void AnnounceOperation(string notificationId, string message)
    {
        // The status bar and the toast request always happen; only speech depends on the settings
        // and the notification's channels.
        ShowStatus(message);
        WindowsToasts.Raise(notificationId, message, _settings);
        if (!_settings.SpeakEnabled)
        {
            return;
        }
        NotificationInfo info = Notifications.ById(notificationId);
        // An unknown id is spoken, as always: a message must never be lost to a catalogue gap.
        if (info != null && Notifications.ChannelsFor(notificationId, _settings) != NotificationChannel.Speech)
        {
            return;
        }
        Speech.Speak(message, _settings.InterruptSpeech);
    }

    /// <summary>
    /// Shows at most 20 errors in one warning box. Each is flattened to one line and cut at 300
    /// characters plus an ellipsis, so 25 errors give 20 lines and "… and 5 more". A null error
    /// shows as an empty line.
    /// </summary>
    private void ShowErrors(IReadOnlyList<string> errors)
    {
        if (errors.Count == 0)
        {
            return;
        }
        // A name can carry a newline, and one that runs past the screen cannot be read at all, so the
        // list is laid out here instead of being handed to the dialog verbatim.
        IEnumerable<string> shown = errors.Take(20).Select(one =>
        {
            one = (one ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            return one.Length > 300 ? one[..300] + "…" : one;
        });
        string text = string.Join(Environment.NewLine, shown);
        if (errors.Count > 20)
        {
            text += $"{Environment.NewLine}… and {errors.Count - 20} more";
        }
        MessageBox.Show(this, text, "Some items could not be processed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        RestoreListFocus();
    }

    /// <summary>
    /// With speak false, the message only reaches the status bar.
    /// </summary>
    public void AnnounceAudio(string message, bool speak)
    {
        if (speak)
        {
            Announce(message);
            return;
        }
        ShowStatus(message);
    }

    public void RestoreListFocusExternally()
    {
        RestoreListFocus();
    }

    public void OpenPreferencesExternally(string category = null, bool openShortcuts = false)
    {
        OpenPreferences(category, openShortcuts);
    }

    internal void AdoptSettings(Settings settings)
    {
        // Later reads of _settings in this form use the new object.
        _settings = settings;
    }

    // Closes for good, instead of hiding to the tray.
    public void ForceClose()
    {
        // _forceClosing makes OnFormClosing skip the save, the hide to tray and the transfer
        // question.
        _forceClosing = true;
        Close();
    }

    /// <summary>
    /// Geometry and state are captured on every close. A user close with CloseToTray hides the
    /// window instead of closing. Otherwise running transfers need confirmation before the close
    /// goes ahead.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        CaptureWindowGeometry();
        CaptureState();
        if (!_forceClosing)
        {
            _settings.Save();
        }
        if (!_forceClosing && _settings.CloseToTray && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        // Read before the question, so the check below knows whether transfers were running when
        // the user agreed to abandon them.
        bool runningTransfers = RunningTransfers > 0;
        if (!_forceClosing && e.CloseReason == CloseReason.UserClosing && !ConfirmAbandonTransfers("Close"))
        {
            e.Cancel = true;
            return;
        }
        // Running transfers were abandoned, so the process is ended once this close has finished.
        if (runningTransfers && !_forceClosing && e.CloseReason == CloseReason.UserClosing)
        {
            // Posting defers the quit until the message loop runs again, after this close handler
            // has returned.
            SynchronizationContext.Current?.Post(_ => Program.QuitForRestart(), null);
        }
        base.OnFormClosing(e);
    } // OnFormClosing


    // A transfer that can be carried on after a restart is registered here while it runs.
    private int StartCarryable(CarryOnTransfers.Job job)
    {
        // Ids count up from 1 and are never reused within a run.
        int id = ++_nextCarryable;
        _carryable[id] = job;
        return id;
    }

    private void EndCarryable(int id)
    {
        // An id is removed from both sets, so a finished transfer is no longer counted as stopped
        // for carrying on.
        _carryable.Remove(id);
        _carryStopped.Remove(id);
    }

    // Asks whether to stop now and finish the transfers that can be carried on once the app has
    // restarted. A Yes holds for as long as no new transfer has joined the ones agreed to.
    public bool ConfirmCarryOn(string verb)
    {
        if (IsDisposed || (RunningTransfers <= 0 && _carryable.Count == 0))
        {
            _carryOnAgreed = null;
            return true;
        }
        int carryable = _carryable.Count;
        // Transfers that cannot be carried on are the running count minus the carryable ones,
        // floored at zero.
        int others = Math.Max(0, RunningTransfers - carryable);
        if (_carryOnAgreed != null)
        {
            if (_carryable.Keys.All(_carryOnAgreed.Contains) && others <= _carryOnAgreedOthers)
            {
                return true;
            }
        }
        // With nothing carryable, the plain abandon question is asked instead.
        if (carryable == 0)
        {
            return ConfirmAbandonTransfers(verb);
        }
        string what = carryable == 1 ? DescribeCarryable(_carryable.Values.First()) + " is" : $"{carryable} file operations are";
        string message = $"{what} still running. {verb} now and finish {(carryable == 1 ? "it" : "them")} once Explorer Native has restarted?";
        if (others > 0)
        {
            message += others == 1 ? " One other operation can't be finished later and will stop."
                                   : $" {others} other operations can't be finished later and will stop.";
        }
        message += Environment.NewLine + Environment.NewLine + "Choose No to wait and " + verb.ToLowerInvariant() + " later.";
        if (MessageBox.Show(this, message, "Still working", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            _carryOnAgreed = new HashSet<int>(_carryable.Keys);
            _carryOnAgreedOthers = others;
            return true;
        }
        _carryOnAgreed = null;
        RestoreListFocus();
        return false;
    }

    // What a carried-on transfer is, as said in a question about it.
    private static string DescribeCarryable(CarryOnTransfers.Job job)
    {
        return job.What switch
        {
            CarryOnTransfers.Kind.EmptyTrash => "Emptying the Google Drive trash",
            CarryOnTransfers.Kind.Move => "A move into " + FolderNameForSpeech(job.Destination),
            CarryOnTransfers.Kind.Convert => "Converting audio in " + FolderNameForSpeech(job.Destination),
            _ => "A copy into " + FolderNameForSpeech(job.Destination)
        };
    }

    // The last folder name of a path that has one, else the path as given (a drive root).
    private static string FolderNameForSpeech(string folder)
    {
        string name = Path.GetFileName(folder.TrimEnd('\\'));
        return string.IsNullOrEmpty(name) ? folder : name;
    }

    // Saves the transfers that can be carried on, stops every running transfer, and waits a while
    // for them to let go.
    internal async Task CarryOnLaterAsync()
    {
        _carryOnAgreed = null;
        List<CarryOnTransfers.Job> jobs = _carryable.Values.ToList();
        if (jobs.Count == 0)
        {
            return;
        }
        CarryOnTransfers.Save(jobs);
        foreach (int id in _carryable.Keys)
        {
            _carryStopped.Add(id);
        }
        // The list of running progress windows is copied first, because cancelling can change it;
        // a failing cancel does not stop the others.
        foreach (ProgressForm progress in ProgressForm.Running.ToList())
        {
            try
            {
                progress.CancelTransfer();
            }
            catch
            {
            }
        }
        long until = Environment.TickCount64 + 20_000;
        while (_carryable.Values.Any(j => j.What != CarryOnTransfers.Kind.EmptyTrash) && Environment.TickCount64 < until && !IsDisposed)
        {
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// _restartAgreed is set just before RestartApp and cleared again if anything fails.
    /// </summary>
    private async Task CarryOnThenRestartAsync()
    {
        try
        {
            await CarryOnLaterAsync();
            if (IsDisposed)
            {
                return;
            }
            _restartAgreed = true;
            RestartApp();
        }
        catch (Exception e)
        {
            _restartAgreed = false;
            if (!IsDisposed)
            {
                Announce("Could not restart: " + e.Message, true);
            }
        }
    }

    /// <summary>
    /// A failure to read the saved jobs leaves nothing to do. Each job then runs without being
    /// awaited, so one slow job does not hold up the rest.
    /// </summary>
    public void CarryOnAfterRestart()
    {
        List<CarryOnTransfers.Job> jobs;
        try
        {
            jobs = CarryOnTransfers.Take();
        }
        catch
        {
            return;
        }
        foreach (CarryOnTransfers.Job job in jobs)
        {
            _ = CarryOnOneAsync(job);
        }
    }

    // Finishes saved transfers in this run, once the ones still running have stopped.
    private async Task CarryOnHereAsync()
    {
        try
        {
            _carryOnAgreed = null;
            if (!CarryOnTransfers.Waiting())
            {
                return;
            }
            long until = Environment.TickCount64 + 60_000;
            while (_carryable.Values.Any(j => j.What != CarryOnTransfers.Kind.EmptyTrash) && Environment.TickCount64 < until && !IsDisposed)
            {
                await Task.Delay(200);
            }
            if (IsDisposed)
            {
                return;
            }
            foreach (CarryOnTransfers.Job job in CarryOnTransfers.Take())
            {
                if (job.What != CarryOnTransfers.Kind.EmptyTrash)
                {
                    _ = CarryOnOneAsync(job);
                }
            }
        }
        catch (Exception e)
        {
            if (!IsDisposed)
            {
                Announce("Couldn't finish it: " + e.Message, true);
            }
        }
    }

    // Whether a copy or move can be finished: the destination is there, and every item is either
    // still present or gone from a folder that is itself there. Returns the items still present.
    private static (bool Found, string[] Present) LookForCarryOn(CarryOnTransfers.Job job)
    {
        var none = (false, Array.Empty<string>());
        if (AnswerOf(() => Directory.Exists(job.Destination)) != true)
        {
            return none;
        }
        var parents = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var present = new List<string>();
        foreach (string path in job.Paths)
        {
            bool? exists = AnswerOf(() => File.Exists(path) || Directory.Exists(path));
            if (exists == null)
            {
                return none;
            }
            if (exists.Value)
            {
                present.Add(path);
                continue;
            }
            // Trailing separators are trimmed so that a folder path yields its parent rather than
            // itself.
            string parent = Path.GetDirectoryName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrEmpty(parent))
            {
                return none;
            }
            if (!parents.TryGetValue(parent, out bool parentThere))
            {
                bool? answer = AnswerOf(() => Directory.Exists(parent));
                if (answer == null)
                {
                    return none;
                }
                parents[parent] = parentThere = answer.Value;
            }
            if (!parentThere)
            {
                return none;
            }
        }
        return (true, present.ToArray());
    }

    // Asks the disk on a pool thread; null when it did not answer within five seconds or failed.
    private static bool? AnswerOf(Func<bool> ask)
    {
        // Wait(5000) returns false on a timeout, which gives null while the query keeps running in
        // the background. A failure inside ask surfaces here as an exception and also gives null.
        try
        {
            Task<bool> task = Task.Run(ask);
            return task.Wait(5_000) ? task.Result : null;
        }
        catch
        {
            return null;
        }
    }

    // Finishes one saved transfer, checking every five seconds until its folders are back or the
    // wait runs out.
    private async Task CarryOnOneAsync(CarryOnTransfers.Job job)
    {
        try
        {
            DateTime until = DateTime.UtcNow + CarryOnTransfers.WaitForFolders;
            bool said = false;
            while (!IsDisposed)
            {
                if (job.What == CarryOnTransfers.Kind.EmptyTrash)
                {
                    GoogleDrive drive = Drive;
                    if (drive != null && drive.Letter != null && drive.LetterShown)
                    {
                        AnnounceOperation("drive.trash", "Emptying the Google Drive trash");
                        // While it runs, the trash job is counted as running and registered again
                        // as carryable, so a later restart question covers it.
                        RunningTransfers++;
                        int id = StartCarryable(job);
                        try
                        {
                            await drive.EmptyTrash(CancellationToken.None);
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            RunningTransfers--;
                            EndCarryable(id);
                        }
                        return;
                    }
                }
                else if (job.What == CarryOnTransfers.Kind.Convert)
                {
                    // Task.Run keeps AnswerOf's blocking wait off the UI thread.
                    bool? there = await Task.Run(() => AnswerOf(() => Directory.Exists(job.Destination)));
                    if (there == true)
                    {
                        if (IsDisposed)
                        {
                            return;
                        }
                        await FinishConvertAsync(job);
                        return;
                    }
                }
                else
                {
                    (bool found, string[] present) = await Task.Run(() => LookForCarryOn(job));
                    if (IsDisposed)
                    {
                        return;
                    }
                    if (found && present.Length != 0)
                    {
                        (List<CarryOnTransfers.Run> runs, string[] leftOut) = CarryOnTransfers.Plan(job, present);
                        if (runs.Count > 0)
                        {
                            AnnounceOperation(job.Move ? "move.start" : "copy.start", "Finishing " + (job.Move ? "the move" : "the copy") + " into " + FolderNameForSpeech(job.Destination));
                        }
                        foreach (CarryOnTransfers.Run run in runs)
                        {
                            if (IsDisposed)
                            {
                                return;
                            }
                            await RunTransfer(run.Paths, job.Destination, job.Move, run.Forced);
                        }
                        if (leftOut.Length != 0 && !IsDisposed)
                        {
                            AnnounceOperation(job.Move ? "move.failed" : "copy.failed", leftOut.Length == 1
                                ? Path.GetFileName(leftOut[0].TrimEnd('\\')) + " was being kept as a second copy, so it could not be finished. Paste it again"
                                : $"{leftOut.Length} items were being kept as second copies, so they could not be finished. Paste them again");
                        }
                        return;
                    }
                    // A move whose items are all gone from parents that still exist has nothing
                    // left to move. A copy in the same state keeps waiting.
                    if (found && job.Move)
                    {
                        return;
                    }
                }
                if (DateTime.UtcNow >= until)
                {
                    string failure = job.What switch
                    {
                        CarryOnTransfers.Kind.EmptyTrash => "Couldn't empty the Google Drive trash: Google Drive isn't connected",
                        CarryOnTransfers.Kind.Convert => "Couldn't finish the conversion in " + FolderNameForSpeech(job.Destination) + ": the folder isn't there",
                        _ => $"Couldn't finish {(job.Move ? "the move" : "the copy")} into {FolderNameForSpeech(job.Destination)}: the folders aren't there"
                    };
                    // Every kind reports a timeout under "copy.failed".
                    AnnounceOperation("copy.failed", failure);
                    return;
                }
                // The wait is announced once, not on every five-second check.
                if (!said)
                {
                    said = true;
                    Announce("Waiting for the folders to come back");
                }
                await Task.Delay(5_000);
            }
        }
        catch (Exception e)
        {
            if (!IsDisposed)
            {
                Announce("Couldn't finish it: " + e.Message, true);
            }
        }
    }

    /// <summary>
    /// Returns true straight away when nothing is running or the form is gone. Otherwise asks in
    /// singular or plural wording; No puts focus back on the list and returns false.
    /// </summary>
    public bool ConfirmAbandonTransfers(string verb)
    {
        if (IsDisposed || RunningTransfers <= 0)
        {
            return true;
        }
        string message = RunningTransfers == 1
            ? "A file operation is still running. " + verb + " anyway and abandon it?"
            : $"{RunningTransfers} file operations are still running. {verb} anyway and abandon them?";
        if (MessageBox.Show(this, message, "Still working", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
        {
            return true;
        }
        RestoreListFocus();
        return false;
    }
}
