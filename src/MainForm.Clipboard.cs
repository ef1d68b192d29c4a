using System.Diagnostics;

namespace ExplorerNative;

public sealed partial class MainForm : Form
{
    /// <summary>Brings focus to the list and its cursor row.</summary>
    private void FocusListAndRow(Pane pane, bool readRowAloud = false)
    {
        UpdatePaneName(pane);
        // The pane name updates even when hidden or inactive. Focus is taken only for the active,
        // visible pane.
        if (!Visible || pane != Active || IsDisposed) return;

        ListView list = pane.List;
        bool alreadyFocused = list.Focused;
        if (!alreadyFocused) list.Focus();

        int index = FocusedIndex(list);
        if (index < 0) return;
        // A multi-selection is kept by just moving the focus. A single row is reselected so the
        // cursor and selection agree.
        if (!alreadyFocused)
        {
            if (SelectedCountOf(list) > 1) RefocusIndex(pane, index);
            else SelectIndex(pane, index);
        }

        if (list is FileListView virt) virt.NotifyRowFocused(index);

        if (readRowAloud) SpeakRow(pane, index);
    }

    /// <summary>Speaks a row: its name, whether it is selected, its size and when it was modified.</summary>
    private void SpeakRow(Pane pane, int index, bool selected = false)
    {
        if (!_settings.SpeakEnabled) return;
        if (index < 0 || index >= pane.Entries.Count) return;

        Entry entry = pane.Entries[index];
        var parts = new List<string>(4) { DisplayNameOf(entry) };
        if (selected) parts.Add("selected");

        // An override wins even for folders. Otherwise folders and unknown sizes (below 0) say
        // nothing.
        string size = entry.SizeOverride
            ?? (entry.IsDir || entry.Size < 0 ? "" : SizeFormatter.Format(entry.Size, _settings.SizeUnits));
        if (size.Length > 0) parts.Add(size);

        // A default timestamp means the time is unknown, so nothing is said.
        if (entry.Modified != default)
            parts.Add(TimeFormatter.Format(entry.Modified, _settings.VerboseModifiedInfo));

        PerfCounters.RowSpoken();
        Speech.Speak(string.Join(", ", parts), _settings.InterruptSpeech);
    }

    /// The path of the row under the cursor, or null when there is none.
    private string? FocusedPath()
    {
        int index = CurrentIndex(Active);
        if (index < 0 || index >= Active.Entries.Count) return null;
        return Active.Entries[index].Path;
    }

    /// The source paths of the selection, in list order.
    private string[] SelectedPaths()
    {
        var list = Active.List;
        var paths = new List<string>(list.SelectedIndices.Count);
        // Indices outside the entries are skipped, as the list can briefly disagree with Entries
        // during a refresh.
        foreach (int index in list.SelectedIndices)
            if (index >= 0 && index < Active.Entries.Count)
                paths.Add(Active.Entries[index].Path);
        return paths.ToArray();
    }

    private void ActivateFocused() => ActivateFocused(false);

    private void ActivateFocused(bool openExternally)
    {
        int index = CurrentIndex(Active);
        if (index < 0 || index >= Active.Entries.Count) return;
        Entry entry = Active.Entries[index];

        // Apple Music rows are opened by their own handler.
        if (AppleMusic.Is(entry.Path)) { OpenAppleMusicRow(entry); return; }

        // Search results live in other folders. Enter goes to the folder the
        // result is in; external open still launches the file itself.
        if (!openExternally && Active.SearchTerm != null)
        {
            string? parent = Path.GetDirectoryName(entry.Path);
            if (!string.IsNullOrEmpty(parent))
            {
                NavigateAsync(parent, entry.Path, null, false, false);
                return;
            }
        }
        // Directories: Enter and external open both move into them.
        if (entry.IsDir) { Navigate(entry.Path); return; }

        string path = entry.Path, name = entry.Name;

        // An archive being browsed: the member is opened from it.
        if (Active.Archive is { } archive)
        {
            OpenArchiveMember(archive, path, name, openExternally);
            return;
        }

        // Enter on an archive turns it into a folder to browse in place,
        // unless the file is on Google Drive.
        if (!openExternally && ArchiveBrowser.CanBrowse(path)
            && (Drive == null || !Drive.Owns(path)))
        {
            OpenArchive(path);
            return;
        }

        // Enter on a playable file with in-app playback on: play it here.
        if (!openExternally && _settings.PlayAudioInApp
            && (AudioFiles.IsAudio(path, _settings.AudioExtensions) || StreamPlaylists.IsPlaylistName(path))
            && Program.PlayAudioFile(path))
            return;

        // Enter on a picture with auto-describe on: describe it, or say that
        // description has not been set up.
        if (!openExternally && _settings.AiDescribeOnEnter && AiDescriber.IsPicture(path))
        {
            if (_settings.AiActive() != null)
            {
                OpenDescriber(path, name);
                return;
            }
            AnnounceOperation("ai.failed", AiNotSetUp);
            return;
        }

        AnnounceOperation("file.opening", "Opening " + name);
        Task.Run(() =>
        {
            try
            {
                FileLauncher.Open(path);
            }
            catch (Exception e)
            {
                // The launcher runs off the UI thread, so a failure is reported by BeginInvoke. A
                // form closed meanwhile is ignored.
                if (IsDisposed) return;
                try { BeginInvoke(() => Announce("Could not open " + name + ": " + e.Message, true)); }
                catch (ObjectDisposedException) { }
            }
        });
    }

    private async void CopyDriveLink(bool makePublic)
    {
        string? focused = FocusedPath();
        if (focused == null)
        {
            AnnounceOperation("clip.nothing", "Nothing selected");
            return;
        }
        if (Drive == null || !Drive.Owns(focused))
        {
            Announce("That is not on Google Drive", true);
            return;
        }
        AnnounceOperation("drive.link.asking", "Asking Google Drive for a link");
        string? link;
        try
        {
            link = await Drive.LinkFor(focused, makePublic);
        }
        catch (Exception e)
        {
            Announce("Could not get a link: " + e.Message, true);
            return;
        }
        // A null link is returned without announcing anything here.
        if (link == null) return;

        if (!ClipboardInterop.SetText(link))
        {
            Announce("Could not take the clipboard, another application is holding it",
                     true);
            return;
        }
        AnnounceOperation(makePublic ? "drive.link.public" : "drive.link.copied",
                    makePublic ? "Copied a public link" : "Copied the Drive link");
    }

    /// <summary>Apple Music can only be browsed and played, so the file
    /// commands refuse it. Announces and returns true when refused.</summary>
    private bool RefuseForAppleMusic(params string[] paths)
    {
        bool inIt = AppleMusic.Is(Active.CurrentPath)
            || paths.Any(AppleMusic.Is);
        if (!inIt) return false;
        AnnounceOperation("applemusic.refused", "Apple Music can only be browsed and played here");
        return true;
    }

    private void CopyPath()
    {
        string? path = FocusedPath();
        if (path == null) { AnnounceOperation("clip.nothing", "Nothing selected"); return; }
        if (RefuseForAppleMusic(path)) return;
        if (!ClipboardInterop.SetText(path))
        {
            Announce("Could not take the clipboard, another application is holding it", true);
            return;
        }
        AnnounceOperation("clip.path", "Copied the path");
    }

    private void CopyToClipboard(bool cut)
    {
        // Nothing can be cut out of an archive.
        if (cut && RefuseInArchive()) return;

        string[] paths = SelectedPaths();
        if (paths.Length == 0)
        {
            AnnounceOperation("clip.nothing", "Nothing selected");
            return;
        }
        if (RefuseForAppleMusic(paths)) return;

        // Copying out of an archive goes through the archive itself.
        if (Active.Archive is { } archive)
        {
            CopyOutOfArchive(archive, paths);
            return;
        }

        if (!ClipboardInterop.SetFiles(paths, cut))
        {
            Announce("Could not take the clipboard, another application is holding it", true);
            return;
        }

        // A paste is likely next, so let Google Drive warm what was copied.
        if (!cut) Drive?.Warm(paths);

        AnnounceOperation(cut ? "clip.cut" : "clip.copied",
                    NameRules.SayCount(cut ? "Cut" : "Copied", paths.Length, "item"));
    }

    private bool IsDirectoryInView(string path)
    {
        if (!Active.IndexByPath.TryGetValue(path, out int index)) return false;
        return index >= 0 && index < Active.Entries.Count && Active.Entries[index].IsDir;
    }

    private async void PasteClipboard()
    {
        if (IsDrivesView)
        {
            Announce("Cannot paste into the drive list", true);
            return;
        }
        if (RefuseInArchive()) return;
        // The Drive trash is not a folder a file belongs in; the refusal
        // covers the trash itself and anything already trashed.
        if (Drive is { } trashDrive
            && (trashDrive.IsTrashFolder(Active.CurrentPath)
                || trashDrive.IsInTrash(Active.CurrentPath)))
        {
            Announce("Nothing can be pasted into the Google Drive trash", true);
            return;
        }

        if (!ClipboardInterop.TryGetFiles(out string[] paths, out bool isCut))
        {
            AnnounceOperation("clip.empty", "There are no files on the clipboard");
            return;
        }

        bool anyMoved;
        try
        {
            anyMoved = await RunTransfer(paths, Active.CurrentPath, isCut);
        }
        catch (Exception e)
        {
            AnnounceOperation(isCut ? "move.failed" : "copy.failed", "Could not start: " + e.Message);
            return;
        }
        // The clipboard is cleared only after a cut that moved something, and only if it still
        // holds these paths. Copies stay pasteable.
        if (isCut && anyMoved)
            ClipboardInterop.ClearIfStillOurs(paths);
    }

    /// <summary>Puts clipboard files on to Google Drive, through the API.</summary>
    private async Task<bool> UploadToDrive(string[] paths, string destination, bool move,
        PasteConflictPolicy conflicts)
    {
        UploadWork work = await Task.Run(() => DriveUpload.Survey(paths));
        if (work.IsEmpty)
        {
            AnnounceOperation(move ? "move.failed" : "copy.failed", "Nothing there to upload");
            return false;
        }

        var cts = new CancellationTokenSource();
        string heading = move ? "Moving to Google Drive" : "Copying to Google Drive";
        // The dialog offers no replace choice for an upload.
        using var window = new ProgressForm(TransferTitle(move ? "Moving" : "Copying",
            destination), _settings, cts, showReplace: false);

        AnnounceOperation(move ? "move.start" : "copy.start", heading);
        DateTime started = DateTime.UtcNow;
        var upload = new DriveUpload(Drive!, destination, move, conflicts, tally =>
        {
            if (window.IsDisposed) return;
            TimeSpan elapsed = DateTime.UtcNow - started;
            var progress = new TransferProgress(tally.BytesDone, tally.BytesTotal,
                tally.FilesDone, tally.FilesTotal, tally.CurrentItem,
                elapsed.TotalSeconds > 0.5 ? tally.BytesDone / elapsed.TotalSeconds : 0,
                elapsed, false, 2097152L, false, true, null, null);
            try
            {
                if (window.IsHandleCreated) window.BeginInvoke(() => window.Update(progress));
                else window.Update(progress);
            }
            catch { }
        });
        bool cancelled = false;
        string? failure = null;
        // The handle exists before the upload reports, so reports can be marshalled to it.
        _ = window.Handle;
        upload.Pause = window.Pause = new TransferPause();

        Task task = Task.Run(() => upload.Run(work, cts.Token));
        BeginTransferTo(destination);
        RunningTransfers++;
        try
        {
            window.Show();
            try { await task; }
            catch (OperationCanceledException) when (cts.IsCancellationRequested) { cancelled = true; }
            catch (Exception e) { failure = e.Message; }
        }
        finally
        {
            RunningTransfers--;
            EndTransferTo(destination);
            window.Finish();
        }

        GoogleDrive.Trace("window paste: upload finished "
            + (DateTime.UtcNow - started).TotalMilliseconds.ToString("F0") + "ms after start");

        // The API wrote behind the folder's listing, so it is refreshed before looking.
        var refreshing = Stopwatch.StartNew();
        // The folder is refreshed before the summary is built, so the announced state matches what
        // the listing will show.
        await RefreshDestination(destination);
        GoogleDrive.Trace("window paste: refresh afterwards " + refreshing.ElapsedMilliseconds + "ms");

        int done = upload.FilesUploaded;
        IReadOnlyList<string> errors = upload.Errors;
        int asked = work.Files.Count;
        string count = $"{done:N0} of {asked:N0} {(asked == 1 ? "file" : "files")}";

        if (cancelled)
        {
            AnnounceOperation(move ? "move.cancelled" : "copy.cancelled",
                asked <= 1 ? "Upload cancelled" : "Upload cancelled after " + count);
            return false;
        }
        if (failure != null)
        {
            AnnounceOperation("drive.upload.failed",
                asked <= 1 ? "Could not upload: " + failure
                           : "Upload stopped after " + count + ": " + failure);
            // When the run fails without per-file errors, the exception message alone is shown.
            IReadOnlyList<string> why = errors.Count > 0 ? errors : new List<string> { failure };
            ShowErrors(why);
            AnnounceConflicts(upload.Collisions);
            return false;
        }
        if (errors.Count > 0)
        {
            AnnounceOperation("drive.upload.failed", asked <= 1
                ? "Could not upload: " + errors[0]
                : errors.Count == 1
                    ? "Uploaded " + count + ". One could not be uploaded: " + errors[0]
                    : "Uploaded " + count + ". The first problem: " + errors[0]);
            ShowErrors(errors);
            AnnounceConflicts(upload.Collisions);
            return false;
        }

        // With no folders and zero files, the run only met existing files it left alone.
        string sent = done > 0 || work.Folders.Count > 0
            ? work.Folders.Count > 0
                ? "Uploaded " + NameRules.Items(done, "file") + " in "
                  + (work.Folders.Count == 1 ? "one folder" : $"{work.Folders.Count:N0} folders")
                  + " to Google Drive"
                : done == 1
                    ? "Uploaded to Google Drive"
                    : $"Uploaded {done:N0} files to Google Drive"
            : "Nothing was uploaded. The files were already there and left alone";
        AnnounceOperation("drive.upload.done", sent);
        AnnounceConflicts(upload.Collisions);
        return true;
    }

    /// <summary>Moves clipboard paths that are already on Drive to <paramref name="destination"/>, through the API.</summary>
    private Task<bool> MoveWithinDrive(string[] paths, string destination,
        PasteConflictPolicy conflicts) => DriveToDrive(paths, destination, conflicts, move: true);

    private Task<bool> CopyWithinDrive(string[] paths, string destination,
        PasteConflictPolicy conflicts) => DriveToDrive(paths, destination, conflicts, move: false);

    private async Task<bool> DriveToDrive(string[] paths, string destination,
        PasteConflictPolicy conflicts, bool move)
    {
        var cts = new CancellationTokenSource();
        string heading = TransferTitle(move ? "Moving" : "Copying", destination);
        AnnounceOperation(move ? "move.start" : "copy.start",
            paths.Length == 1
                ? (move ? "Moving" : "Copying") + " " + Path.GetFileName(paths[0].TrimEnd(Path.DirectorySeparatorChar))
                : $"{(move ? "Moving" : "Copying")} {paths.Length} items");
        var clock = Stopwatch.StartNew();
        using var window = new ProgressForm(heading, _settings, cts, showReplace: false);
        IProgress<TransferProgress> shown = new Progress<TransferProgress>(window.Update);
        var rate = new RecentRate();

        int handled = 0;                       // paths worked on, whatever their fate
        int filesDone = 0, filesTotal = paths.Length;
        long bytesDone = 0, bytesTotal = 0;    // bytes, real only when counted below
        string current = "";
        var errors = new List<string>();

        // Where the item in flight has reached, as reported by the copy itself.
        long inFlightDone = 0; string inFlightName = "";
        var report = new DriveCopyReport
        {
            OnStarting = (name) => { inFlightName = name; Interlocked.Exchange(ref inFlightDone, 0); },
            OnCopied = (_, size) => { Interlocked.Add(ref inFlightDone, size); Interlocked.Add(ref bytesDone, size); Interlocked.Increment(ref filesDone); },
            OnFailed = (_, _) => { },
        };

        var log = new ConflictLog();
        int done = 0;
        bool cancelled = false;

        void Publish()
        {
            // The real file total is shown only once sizing has given bytes and files remain.
            // Otherwise the total tracks the paths handled, so the bar never claims more than is
            // known.
            bool known = filesDone < handled && bytesTotal > 0;
            shown.Report(new TransferProgress(
                bytesDone, bytesTotal,
                filesDone, known ? filesTotal : handled,
                current, rate.Observe(bytesDone, clock.Elapsed), clock.Elapsed, false,
                2097152L, false, true, null, null));
        }

        void Report(string item)
        {
            current = item;
            handled++;
            Publish();
        }

        // Keeps the window moving while a single long item is in flight.
        using var heartbeat = new System.Threading.Timer(_ => Publish(), null, 1000, 1000);

        BeginTransferTo(destination);

        // Only a move changes its source folders. Each is held as a transfer target so they are
        // refreshed once, afterwards, without duplicates across items.
        var origins = move
            ? paths.Select(SafeParent)
                .Where(p => !string.IsNullOrEmpty(p))
                .Select(p => p!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList()
            : []; // a copy leaves its origins exactly as they were
        foreach (var origin in origins) BeginTransferTo(origin);

        RunningTransfers++;
        try
        {
            window.Show();
            try
            {
                // A copy counts what it will copy first, so the bar has a total.
                if (!move && Drive is { } sizing)
                {
                    current = "Counting what to copy";
                    Publish();
                    var (sizedFiles, sizedBytes) = await Task.Run(
                        async () => await AccurateDriveSize(sizing, paths));
                    // This is at least 1, so an empty count does not give a zero total.
                    filesTotal = Math.Max(sizedFiles, 1);
                    bytesTotal = sizedBytes;
                    current = "";
                    Publish();
                }

                done = await OnDrive(paths, destination, conflicts, move, log,
                    errors, cts.Token, Report, report: report);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested) { cancelled = true; }
            catch (Exception e) { errors.Add(e.Message); }
        }
        finally
        {
            window.Finish();
            RunningTransfers--;
            EndTransferTo(destination);
            foreach (var origin in origins) EndTransferTo(origin);
        }

        // Source folders are refreshed before the destination, and only after the window is
        // finished.
        foreach (var origin in origins)
            await RefreshDestination(origin);
        await RefreshDestination(destination);

        string? failure = errors.Count > 0 ? errors[0] : null;
        var outcomes = log.Snapshot();

        if (cancelled)
        {
            AnnounceOperation(move ? "move.cancelled" : "copy.cancelled",
                    move ? "Move cancelled" : "Copy cancelled");
            AnnounceConflicts(outcomes);
            return false;
        }
        if (failure != null)
        {
            AnnounceOperation(move ? "move.failed" : "copy.failed",
                    done > 0
                        ? $"{(move ? "Moved" : "Copied")} {NameRules.Items(done, "item")}, but not everything: {failure}"
                        : "Could not " + (move ? "move" : "copy") + ": " + failure);
            ShowErrors(errors);
            AnnounceConflicts(outcomes);
            return false;
        }

        AnnounceOperation(move ? "move.done" : "copy.done", NameRules.SayCount(move ? "Moved" : "Copied", done, "item"));
        AnnounceConflicts(outcomes);
        return true;
    }

    /// <summary>Moves or copies paths that are already on Drive into <paramref name="destination"/>, one by one.</summary>
    private async Task<int> OnDrive(string[] paths, string destination,
        PasteConflictPolicy conflicts, bool move, ConflictLog log, List<string> errors,
        CancellationToken token, Action<string>? progress = null,
        IReadOnlyCollection<string>? selection = null,
        HashSet<string>? relisted = null,
        DriveCopyReport? report = null)
    {
        if (selection == null) selection = paths;
        // This set is shared with recursive merges, so each source folder is repopulated once per
        // paste. It is not repopulated once per nesting level.
        relisted ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (Drive is not { } drive)
        {
            errors.Add("Google Drive is not connected");
            return 0;
        }
        // If the listing cannot be read, every item is reported and nothing is attempted.
        // Numbering against an unknown folder could overwrite or duplicate.
        HashSet<string>? taken = await Task.Run(() => ChildrenOf(destination), token);
        if (taken == null)
        {
            foreach (string p in paths)
                errors.Add(Path.GetFileName(p.TrimEnd(Path.DirectorySeparatorChar))
                           + ": Google Drive would not say what is already in the folder");
            return 0;
        }
        // Names this run has already decided on but that Drive has not yet
        // relisted into the folder.
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Selected items that are already in the destination count as claimed.
        foreach (string p in selection) if (ParentIs(p, destination))
            claimed.Add(Path.GetFileName(Path.TrimEndingDirectorySeparator(p)));

        Func<string, bool> inUse = candidate =>
            taken.Contains(DriveMount.Sanitise(candidate)) || claimed.Contains(DriveMount.Sanitise(candidate));

        int done = 0;
        foreach (string source in paths)
        {
            token.ThrowIfCancellationRequested();
            string wanted = Path.GetFileName(source.TrimEnd(Path.DirectorySeparatorChar));
            string target = Path.Combine(destination, wanted);

            // One line per item, announced as it begins.
            progress?.Invoke(wanted);

            try
            {
                bool sameFolder = ParentIs(source, destination);
                bool folder = await Task.Run(() => Directory.Exists(source));
                // The source's folder is relisted once per run, not per item.
                string? sourceFolder = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(source));
                if (!string.IsNullOrEmpty(sourceFolder)
                    && relisted.Add(sourceFolder))
                    await Task.Run(
                        () => drive.Populate(sourceFolder, null, true), token);
                token.ThrowIfCancellationRequested();
                // What Drive calls it.
                string? driveForm = await drive.DriveNameOf(source, token);
                string driveName = driveForm
                    ?? throw new IOException("Google Drive would not say what it is called");
                // The landing is judged by the name as it shows in the folder.
                string landing = DriveMount.Sanitise(driveName);
                target = Path.Combine(destination, landing);
                // In the same folder the unsanitised name is checked as well. An item always finds
                // itself in its own folder, even if Drive's name sanitises differently.
                bool clash = taken.Contains(landing) || (sameFolder && taken.Contains(wanted));

                // A name this run has already brought in, which the listing
                // does not show yet.
                bool ownClash = !sameFolder && claimed.Contains(landing);

                if (!ownClash)
                {
                    if (clash && sameFolder)
                    {
                        // A move onto its own folder counts as neither done nor failed.
                        if (move) continue; // Dragged onto itself: it is already there.
                        if (conflicts != PasteConflictPolicy.AutoRename)
                        {
                            errors.Add(wanted + ": it is already in this folder, and only keeping both can copy it here");
                            continue;
                        }
                        // Keeping both: copied below under a numbered name.
                    }
                    else if (clash)
                    {
                        bool existingFolder = await Task.Run(() => Directory.Exists(target));
                        bool matching = folder && existingFolder;
                        bool mergeFolders = matching &&
                            (conflicts == PasteConflictPolicy.Overwrite
                             || conflicts == PasteConflictPolicy.FillGaps);

                        // FillGaps only merges folder into folder. A clashing file, or a file
                        // against a folder, is skipped and logged, not numbered.
                        if (conflicts == PasteConflictPolicy.Skip
                            || (conflicts == PasteConflictPolicy.FillGaps && !mergeFolders))
                        {
                            log.Skipped(target);
                            continue;
                        }
                        // Overwrite refuses a file-for-folder swap either way, so a folder is
                        // never trashed to make room for a file.
                        if (conflicts == PasteConflictPolicy.Overwrite && folder != existingFolder)
                        {
                            errors.Add(wanted + ": a " + (existingFolder ? "folder" : "file") + " of that name is already there");
                            continue;
                        }

                        if (mergeFolders)
                        {
                            // Two folders of the same name: what is inside is
                            // carried into the one already there.
                            string[]? children = await Task.Run(() => ChildrenOnDrive(drive, source));
                            if (children == null) { errors.Add(wanted + ": Google Drive would not list it"); continue; }
                            // The merged folder name is claimed so that a later sibling with the
                            // same name merges or numbers against it.
                            claimed.Add(landing);
                            // These counts are taken before recursing, so a failure or skip deep
                            // inside shows up as a difference. The source folder is then kept.
                            int failedBefore = errors.Count;
                            int skippedBefore = log.SkippedCount;
                            var inner = await OnDrive(children, target, conflicts, move, log, errors, token,
                                null, selection, relisted, report);
                            done += inner;

                            // A moved folder goes only once everything inside it went.
                            if (move && errors.Count == failedBefore && log.SkippedCount == skippedBefore)
                            {
                                // Items Drive lists that are not files are not carried across, so
                                // emptiness is checked again before trashing the source.
                                if (!await drive.IsEmptyOnDrive(source, token))
                                {
                                    errors.Add(wanted + ": what is not a file here — Google documents, shortcuts — was left in it, so it stays");
                                    continue;
                                }
                                if (!await drive.TrashPath(source, token))
                                {
                                    errors.Add(wanted + ": everything in it moved, and the empty folder could not be removed");
                                    continue;
                                }
                            }
                            else if (!move)
                            {
                                // Google documents and shortcuts are not carried by a merge.
                                if (await drive.HasDocumentsIn(source, token))
                                    errors.Add(wanted + ": Google documents and shortcuts in it were not copied into the folder already there");
                            }
                            continue;
                        }
                    }
                }

                // A clash is numbered against the folder and the names this
                // run has already brought in.
                bool numbered = clash || ownClash;
                // The numbered name is tested against the folder's listing and against the claimed
                // names, both sanitised. So two items with the same name in one paste get
                // different numbers, even before Drive relists the folder.
                string name = numbered ? NameRules.UniqueAmong(
                    DriveMount.RoomForNumber(driveName), inUse, folder)
                    : driveName;
                // Replacing applies only to an outside item that collides with the listing under
                // Overwrite. A collision with this run's own arrivals, or with an item in its own
                // folder, is kept as a numbered copy.
                bool replacing = clash && !ownClash && !sameFolder && conflicts == PasteConflictPolicy.Overwrite;

                if (move)
                {
                    // A folder cannot be moved into itself.
                    string intoIt = destination.TrimEnd('\\') + @"\";
                    string fromIt = source.TrimEnd('\\') + @"\";
                    if (intoIt.StartsWith(fromIt, StringComparison.OrdinalIgnoreCase))
                    {
                        errors.Add(wanted + ": a folder cannot be moved into itself");
                        continue;
                    }
                    if (!await drive.MoveOnDrive(source, destination, name, token))
                    {
                        errors.Add(wanted + ": Drive would not move it");
                        continue;
                    }
                    done++;
                }
                else
                {
                    // A copy can report several created items for one source folder, so done
                    // counts items created, not sources.
                    int made = await drive.CopyOnDrive(source, destination, name, token, report);
                    if (made <= 0)
                    {
                        errors.Add(wanted + ": Drive would not copy it");
                        continue;
                    }
                    done += made;
                }

                string arrived = DriveMount.Sanitise(name);
                taken.Add(arrived);
                claimed.Add(arrived);

                // Overwrite never deletes first. The new item lands under a numbered name, and
                // only then is the old one trashed and the name handed over. If the copy or move
                // fails, the old one is still there.
                if (replacing)
                {
                    // The arrival takes the old one's name.
                    await ReplaceOnDrive(destination, landing, arrived, token);
                    // After the swap the arrival is known by the old name. Its temporary name is
                    // dropped from both sets so that a later item can use it, and the landing name
                    // is claimed in its place.
                    taken.Remove(arrived);
                    claimed.Remove(arrived);
                    claimed.Add(landing);
                    log.Overwritten(target);
                }
                else if (numbered) log.Renamed(Path.Combine(destination, arrived));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Cancellation is rethrown rather than logged, so the rest of the loop and any
                // outer merge stop too.
                throw; // Right out to a finally that stops the rest.
            }
            catch (Exception e)
            {
                errors.Add(wanted + ": " + e.Message);
            }
        }
        return done;
    }

    /// <summary>Is <paramref name="path"/>'s parent <paramref name="folder"/>?</summary>
    /// <remarks>Compared by full path, not by string ancestry, so a paste onto
    /// another object that merely shares a prefix is not mistaken for here.</remarks>
    private static bool ParentIs(string path, string folder)
    {
        try
        {
            string? parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path));
            // Both sides go through GetFullPath, so "X\.\Y" and "X\Y" compare equal. Any path that
            // cannot be parsed counts as a different folder.
            return parent != null && string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)),
                StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>What a folder on Drive holds, for one which is about to have more put in it.</summary>
    /// <remarks>Forgotten first, so the answer is current. Null when Google
    /// Drive cannot list it.</remarks>
    private static string[]? ChildrenOnDrive(GoogleDrive drive, string folder)
    {
        // The cached listing is dropped first. Without this a merge could miss children that were
        // just added.
        drive.Forget(folder);
        drive.Populate(folder, null, false);
        if (!drive.TryListing(folder, out var children)) return null;
        return children.Select(c => Path.Combine(folder, c.Name)).ToArray();
    }

    /// <summary>Replaces the file named <paramref name="wanted"/> in <paramref name="folder"/> with <paramref name="temporary"/>.</summary>
    /// <remarks>The old one is trashed, then the new one takes its name.</remarks>
    private async Task ReplaceOnDrive(string folder, string wanted, string temporary,
        CancellationToken token = default)
    {
        if (Drive is not { } drive) throw new IOException("Google Drive is not connected");
        // The old item's exact Drive name is read before trashing, because the sanitised folder
        // name may differ from it.
        string? whatItsCalled = await drive.DriveNameOf(Path.Combine(folder, wanted), token);
        if (whatItsCalled is not { } driveName)
            throw new IOException("the one already there could not be replaced; the new one is " + temporary);
        if (!await drive.TrashPath(Path.Combine(folder, wanted), token))
            throw new IOException("the one already there could not be replaced; the new one is " + temporary);
        // Not cancelled once the old one is gone: the new one must take its name.
        if (await drive.RenameOnDrive(
                Path.Combine(folder, temporary), driveName,
                CancellationToken.None, false) == null)
            throw new IOException("the old one was replaced, and the new one is still called " + temporary);
    }
}
