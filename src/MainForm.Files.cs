using System.Runtime.InteropServices;
namespace ExplorerNative;

public sealed partial class MainForm
{
    private async Task RunConvertAsync(IReadOnlyList<ConvertJob> jobs, AudioFormatChoice choice,
        string here, int skipped, bool deleteOriginals, GoogleDrive drive, bool finishing, int already = 0)
    {
        var title = jobs.Count == 1
            ? $"Converting {Path.GetFileName(jobs[0].Source)} to {choice.FormatName}"
            : $"Converting {NameRules.Items(jobs.Count, "file")} to {choice.FormatName}";
        var cts = new CancellationTokenSource();
        using var window = new ProgressForm(title, _settings, cts, true);
        var progress = new Progress<TransferProgress>(window.Update);
        BeginTransferTo(here);
        RunningTransfers++;
        _converting++;
        // Any audio prepare in progress is cancelled before the converter begins reading files.
        Program.CancelAudioPrepare();
        // The job is recorded before any work starts, so a conversion cut short can later be
        // resumed by FinishConvertAsync; EndCarryable in the finally clears it however this method
        // leaves.
        var carryId = StartCarryable(CarryOnTransfers.ForConvert(jobs, here, choice.Id, deleteOriginals));
        try
        {
            AnnounceOperation("convert.start", finishing
                ? $"Finishing the conversion in {FolderNameForSpeech(here)}, {NameRules.Items(jobs.Count, "file")} to go"
                : $"Converting {NameRules.Items(jobs.Count, "file")} to {choice.Label}");
            // The task is started before the window is shown, so the conversion is already running
            // while the window opens; awaiting it is what raises any failure.
            var run = AudioConverter.RunAsync(jobs, choice, progress, cts.Token, 0, drive, deleteOriginals);
            window.Show();
            ConvertResult result;
            try
            { result = await run; }
            catch (Exception ex)
            {
                window.Finish();
                AnnounceOperation("convert.failed", "Could not convert: " + ex.Message);
                await RefreshDestination(here);
                RestoreListFocus();
                return;
            }
            window.Finish();
            // Files skipped before this run and files already in the target format are counted in,
            // so the summary covers the whole request and not only the jobs passed in.
            result.Skipped += skipped;
            result.AlreadyFormat = already;
            // Refresh every place that changed: the destination and any folder a written file lies in.
            var folders = result.Written.Select(SafeParent).Append(here)
                .Where(f => !string.IsNullOrEmpty(f)).Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in folders) await RefreshDestination(folder);
            // A carried conversion whose runner was already told it had stopped says nothing more.
            if (result.Cancelled && _carryStopped.Contains(carryId)) return;
            var sentence = result.Summary(choice);
            if (result.Cancelled) { AnnounceOperation("convert.cancelled", sentence); return; }
            if (result.Failures.Count > 0 || result.OriginalsKept.Count > 0)
            {
                AnnounceOperation("convert.failed", sentence);
                // With three or fewer problems of each kind, the spoken sentence is trusted to
                // carry them; only longer lists open the error window.
                if (result.Failures.Count > 3 || result.OriginalsKept.Count > 3)
                    ShowErrors(result.Failures.Select(f => f.Name + ": " + f.Reason)
                        .Concat(result.OriginalsKept.Select(k => k.Name + ": converted, but the original was kept: " + k.Reason)).ToList());
            }
            else AnnounceOperation("convert.done", sentence);
        }
        finally { _converting--; RunningTransfers--; EndCarryable(carryId); EndTransferTo(here); }
    }

    // A conversion carried on after the one that ran it stopped. It works out which files are still left,
    // removes the originals of those already converted when asked to, and converts the rest.
    private async Task FinishConvertAsync(CarryOnTransfers.Job job)
    {
        var (all, formatId, deleteOriginals) = CarryOnTransfers.AsConvert(job);
        var choice = AudioFormats.All.FirstOrDefault(c => c.Id == formatId);
        var where = FolderNameForSpeech(job.Destination);
        if (choice is null || all.Count == 0)
        {
            AnnounceOperation("convert.failed",
                "Couldn't finish the conversion in " + where + ": its format was not understood");
            return;
        }
        var drive = Drive;
        // Remaining splits the saved jobs by what is already on disk or Drive, so a resumed run
        // never converts a finished file twice.
        var (left, converted) = await Task.Run(() => AudioConverter.Remaining(all, drive));
        // The form may close during the background check; nothing more is announced or refreshed
        // on a disposed form.
        if (IsDisposed) return;
        if (deleteOriginals && converted.Count > 0)
            await Task.Run(() =>
            {
                // Originals of files converted before the stop are removed here, because the run
                // below only sees the files still left.
                foreach (var done in converted) AudioConverter.RemoveOriginal(done, done.Target, drive);
            });
        if (IsDisposed) return;
        if (left.Count == 0)
        {
            AnnounceOperation("convert.done", "The conversion in " + where + " had already finished");
            await RefreshDestination(job.Destination);
            return;
        }
        // finishing is true, so the opening announcement says "to go" rather than starting afresh.
        await RunConvertAsync(left, choice, job.Destination, 0, deleteOriginals, drive, true);
    }

    // The audio editor opens one file per window, and an open one is brought forward rather than reopened.
    // Saving refreshes that folder, the way every other change of a shown file does.
    private async void EditAudio()
    {
        if (RefuseInArchive()) return;
        try
        {
            var path = FocusedPath();
            // Folders, empty focus and non-audio files are all refused with the same sentence.
            if (path is null || IsDirectoryInView(path) || !AudioFiles.IsAudio(path, _settings.AudioExtensions))
            { Announce("Edit audio works on one audio file", true); return; }
            if (Drive is not null && Drive.Owns(path))
            {
                // The temp copy a picture opener shows may be editable, but saving it would not put it back.
                Announce("Audio on Google Drive cannot be edited in place. Copy it to a local folder first.", true);
                return;
            }
            // Audio on a CD or DVD has no file that could be saved back, so it is refused.
            var onDisc = await Task.Run(() => AudioConverter.IsOnDisc(path));
            if (IsDisposed) return;
            if (onDisc)
            { Announce("Audio on a CD or DVD cannot be edited where it is. Copy it to a local folder first.", true); return; }
            // A disposed editor can still be in the map if its close event has not yet removed it,
            // so it is replaced rather than activated.
            if (_openEditors.TryGetValue(path, out var open) && !open.IsDisposed)
            {
                open.Activate();
                Announce("This file is already open in the audio editor.");
                return;
            }
            var editor = new AudioEditorForm(path, _settings);
            _openEditors[path] = editor;
            // The entry is removed on close, so the same path can be opened again later.
            editor.FormClosed += (_, _) => _openEditors.Remove(path);
            editor.Saved += saved =>
            {
                var folder = SafeParent(saved);
                // The refresh is fire-and-forget; the saved path may lie outside the folder on
                // screen.
                if (!IsDisposed && folder is not null) _ = RefreshDestination(folder);
            };
            editor.Show();
        }
        catch (Exception ex) { if (!IsDisposed) Announce("Could not open the audio editor: " + ex.Message, true); }
    }

    // Compress writes into the current folder; in search results whose chosen items all share one folder,
    // it writes into that folder instead.
    private async void CompressSelection()
    {
        if (IsDrivesView) { Announce("Cannot compress the drive list", true); return; }
        if (RefuseInArchive()) return;
        var paths = SelectedPaths();
        if (paths.Length == 0) { AnnounceOperation("clip.nothing", "Nothing selected"); return; }
        // The destination defaults to the chosen items' folder when they share one, and otherwise to the
        // folder the user is already in.
        var destination = Active.CurrentPath;
        if (Active.SearchTerm is not null)
        {
            var folders = paths.Select(SafeParent).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // An empty parent, such as a drive root returning none, keeps the current folder as
            // the destination.
            if (folders.Count == 1 && !string.IsNullOrEmpty(folders[0])) destination = folders[0];
        }
        if (Drive is not null && Drive.Owns(destination))
        {
            Announce("An archive cannot be written into Google Drive. Make it in a local folder and copy it up.", true);
            RestoreListFocus();
            return;
        }
        ArchiveRequest? request;
        try
        {
            // A remembered format that can only be read, not written, falls back to Zip.
            var startFormat = ArchiveFormats.ById(_settings.ArchiveFormatId) is { CanCreate: true } remembered
                ? remembered
                : ArchiveFormats.Zip;
            // The File.Exists check runs only for a single item, and any error counts as "not a
            // file", so the form is still shown.
            var wholeArchive = paths.Length == 1 &&
                await Task.Run(() => { try { return File.Exists(NameRules.ExactPath(paths[0])); } catch { return false; } });
            if (IsDisposed) return;
            request = ArchiveForm.Ask(this, destination, paths, startFormat, _settings.ArchiveCompression, wholeArchive);
        }
        catch (Exception ex) { Announce("Could not compress: " + ex.Message, true); RestoreListFocus(); return; }
        if (request is null) { RestoreListFocus(); return; }
        var cts = new CancellationTokenSource();
        using var window = new ProgressForm(TransferTitle("Compressing", destination), _settings, cts, false);
        var progress = new Progress<TransferProgress>(window.Update);
        BeginTransferTo(destination);
        RunningTransfers++;
        try
        {
            // The choices are saved before the run, so they are remembered even if compression
            // fails.
            _settings.ArchiveFormatId = request.Format.Id;
            _settings.ArchiveCompression = request.Level;
            _settings.Save();
            AnnounceOperation("archive.start", NameRules.SayCount("Compressing", paths.Length, "item"));
            var run = ArchiveEngine.CompressAsync(paths, request.Path, request.Format, request.Level,
                ArchiveEngine.RecommendedThreads, progress, cts.Token);
            window.Show();
            ArchiveResult result;
            try
            { result = await run; }
            catch (Exception ex)
            {
                window.Finish();
                AnnounceOperation("archive.failed", "Could not compress: " + ex.Message);
                await RefreshDestination(destination);
                RestoreListFocus();
                return;
            }
            window.Finish();
            await RefreshDestination(destination);
            var name = Path.GetFileName(request.Path);
            if (result.Cancelled) AnnounceOperation("archive.cancelled", "Compressing cancelled");
            else if (result.Failed > 0)
            {
                AnnounceOperation("archive.partial", $"Created {name}, but {NameRules.Items(result.Failed, "item")} could not be read");
                ShowErrors(result.Errors);
            }
            else
            {
                // Below one percent, or with no figure at all, no saving is mentioned; 37.6 is
                // spoken as "38 percent smaller".
                var saved = result.Saved is { } r && r >= 1 ? $", {r:0} percent smaller" : "";
                AnnounceOperation("archive.done", result.LeftOut > 0
                    ? $"Created {name}{saved}. {NameRules.Items(result.LeftOut, "link")} {(result.LeftOut == 1 ? "was" : "were")} left out"
                    : "Created " + name + saved);
                if (result.LeftOut > 0) ShowErrors(result.Errors);
            }
        }
        catch (Exception ex) { AnnounceOperation("archive.failed", "Could not compress: " + ex.Message); RestoreListFocus(); }
        finally { RunningTransfers--; EndTransferTo(destination); }
    }

    // Reads the focused archive through and reports whether it is intact; a damaged one lists what was bad,
    // or where reading stopped.
    private async void TestFocusedArchive()
    {
        try
        {
            if (RefuseInArchive()) return;
            var archive = FocusedPath();
            if (archive is null) { AnnounceOperation("clip.nothing", "Nothing selected"); return; }
            var name = Path.GetFileName(archive);
            var (ran, result) = await RunArchiveWork("Testing " + name,
                (progress, token) => ArchiveTester.Test(archive, progress, token),
                "archive.test.cancelled", "Testing cancelled",
                "archive.test.failed", "Could not test " + name);
            // RunArchiveWork reports cancellation and failure itself, so a run that did not finish
            // only has focus put back here.
            if (IsDisposed || !ran || result is null) { RestoreListFocus(); return; }
            if (result.Fine) { AnnounceOperation("archive.test.done", result.Sentence); RestoreListFocus(); return; }
            AnnounceOperation("archive.test.damaged", result.Sentence);
            if (result.Bad.Count > 0)
            {
                var text = result.Sentence + Environment.NewLine + Environment.NewLine +
                    (result.ReadToEnd ? "The bad files:" : "Where it stopped:") + Environment.NewLine + string.Join(Environment.NewLine, result.Bad.Take(40));
                if (result.Bad.Count > 40) text += $"{Environment.NewLine}and {result.Bad.Count - 40:N0} more";
                MessageBox.Show(this, text, name + " is damaged", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            RestoreListFocus();
        }
        catch (Exception ex) { if (!IsDisposed) AnnounceOperation("archive.test.failed", "Could not test the archive: " + ex.Message.TrimEnd('.')); }
    }

    // Extract here extracts into the current folder (every chosen archive at once when several are chosen); Extract
    // to a named folder creates one named after each archive and fills it with what it held. Unrecognised items are
    // skipped, and say so, rather than failing the whole batch.
    private async void ExtractFocused(bool intoNewFolder)
    {
        if (IsDrivesView) { Announce("Cannot extract from the drive list", true); return; }
        if (RefuseInArchive()) return;
        var first = FocusedPath();
        if (first is null) { AnnounceOperation("clip.nothing", "Nothing selected"); return; }
        // Several chosen, the one with focus among them: every chosen archive is extracted.
        var chosen = SelectedPathsOf(Active);
        // A selection that doesn't contain the focused item is ignored, and only the focused item
        // is extracted.
        if (chosen.Count > 1 && chosen.Contains(first, StringComparer.OrdinalIgnoreCase))
        {
            // The whole batch is refused if the folder or any one archive is on Drive, before any
            // extraction begins.
            if (Drive is { } remote && (remote.Owns(Active.CurrentPath) || chosen.Any(remote.Owns)))
            {
                Announce("Archives on Google Drive cannot be extracted in place. Copy the archive to a local folder first.", true);
                RestoreListFocus();
                return;
            }
            var startedIn = Active.CurrentPath;
            var startedInSearch = Active.SearchTerm is not null;
            try
            {
                // Identify may read each file, so it runs off the UI thread; unknown items are
                // only counted, not treated as errors.
                var archives = await Task.Run(() => chosen.Where(p => ArchiveFormats.Identify(p) is { CanExtract: true }).ToList());
                if (archives.Count == 0)
                {
                    AnnounceOperation("archive.unknown", "None of the selected items is an archive Explorer Native can open");
                    RestoreListFocus();
                    return;
                }
                if (archives.Count < chosen.Count)
                    Announce($"Extracting {NameRules.Counted(archives.Count, "archive")}; {NameRules.Items(chosen.Count - archives.Count, "item")} selected " +
                        $"{(chosen.Count - archives.Count == 1 ? "isn't an archive" : "aren't archives")}");
                // Two archives of one name (photos.zip and photos.7z) would otherwise claim the same folder: the second
                // is taken while the first's extraction still holds it, and its name goes.
                var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Every archive starts at once and they all share one claimed set; the lock in
                // ExtractOneAsync keeps two workers from picking the same free name. A
                // search-result archive extracts beside itself, and a null parent falls back to
                // the folder the batch began in.
                await Task.WhenAll(archives.Select(a => ExtractOneAsync(a, intoNewFolder, claimed,
                    startedInSearch ? SafeParent(a) ?? startedIn : startedIn)));
            }
            catch (Exception ex) { AnnounceOperation("extract.failed", "Could not extract: " + ex.Message); RestoreListFocus(); }
            return;
        }
        try { await ExtractOneAsync(first, intoNewFolder); }
        catch (Exception ex) { AnnounceOperation("extract.failed", "Could not extract: " + ex.Message); RestoreListFocus(); }
    }

    // One archive, into the current folder (or, for `Extract to a named folder`, a folder named after it there).
    // Batches call it once per archive, all at once; each brings its own cancellation and window.
    private async Task ExtractOneAsync(string archive, bool intoNewFolder, HashSet<string>? claimed = null, string? folderHint = null)
    {
        // In search results the archive's own folder is the place to extract to.
        var here = folderHint ?? (Active.SearchTerm is null ? Active.CurrentPath : SafeParent(archive) ?? Active.CurrentPath);
        if (Drive is not null && (Drive.Owns(here) || Drive.Owns(archive)))
        {
            Announce("Archives on Google Drive cannot be extracted in place. Copy the archive to a local folder first.", true);
            RestoreListFocus();
            return;
        }
        var format = await Task.Run(() => ArchiveFormats.Identify(archive));
        if (format is null || !format.CanExtract)
        {
            AnnounceOperation("archive.unknown", Path.GetFileName(archive) + " is not an archive Explorer Native can open");
            RestoreListFocus();
            return;
        }
        // The new folder's name is found off the UI thread.
        string destination;
        if (intoNewFolder)
            destination = await Task.Run(() =>
            {
                var want = Path.Combine(here, ArchiveFormats.BaseName(archive));
                if (claimed is not null)
                    lock (claimed)
                    {
                        // Takes a name free both on disk and among the names other archives in
                        // this batch have claimed, then adds it under the same lock, so the check
                        // and the claim cannot be split.
                        var taken = FileOperations.UniqueName(want, claimed, folder: true);
                        claimed.Add(taken);
                        return taken;
                    }
                return FileOperations.UniqueName(want, folder: true);
            });
        else
            destination = here;
        var cts = new CancellationTokenSource();
        using var window = new ProgressForm(TransferTitle("Extracting", destination), _settings, cts, false);
        var progress = new Progress<TransferProgress>(window.Update);
        // Asked from an extraction's worker thread: gated so two archives extracting at once cannot
        // show two prompts at once.
        Func<IReadOnlyList<string>, FileOperations.ConflictChoice> ask = names =>
        {
            // The wait honours this extraction's token, so cancelling one archive while another's
            // prompt is open ends its wait rather than leaving its worker blocked. Release runs
            // only after a wait that returned.
            _extractAskGate.Wait(cts.Token);
            try
            {
                // The conflict form is a window and must be made on the UI thread, so the worker
                // blocks here until the user answers.
                return Invoke(() =>
                {
                    // The destination is named along with the archive.
                    var choice = ConflictForm.Ask(this, names, FolderDisplayName(destination) + " (" + Path.GetFileName(archive) + ")");
                    RestoreListFocus();
                    return choice;
                });
            }
            finally { _extractAskGate.Release(); }
        };
        BeginTransferTo(destination);
        RunningTransfers++;
        try
        {
            AnnounceOperation("extract.start", "Extracting " + Path.GetFileName(archive));
            // A freshly named folder has no clashes to ask about, so the user's conflict setting
            // only applies when extracting into an existing folder.
            var policy = intoNewFolder ? PasteConflictPolicy.AutoRename : _settings.PasteConflict;
            // Extractions that share a folder go one after another, not both at once.
            var run = ExtractTurns.InTurn(destination, () => ArchiveEngine.ExtractAsync(archive, destination, policy, ask,
                ArchiveEngine.RecommendedThreads, progress, cts.Token), cts.Token);
            window.Show();
            ArchiveResult result;
            try
            { result = await run; }
            catch (Exception ex)
            {
                window.Finish();
                // A declined password prompt is not a fault, so it is not announced as one.
                if (ex is not ArchivePasswords.Declined)
                    AnnounceOperation("extract.failed", "Could not extract: " + ex.Message);
                // For a new folder, the parent is refreshed so the new folder itself appears in
                // the list.
                await RefreshDestination(intoNewFolder ? here : destination);
                RestoreListFocus();
                return;
            }
            window.Finish();
            await RefreshDestination(intoNewFolder ? here : destination);
            if (result.Cancelled) AnnounceOperation("extract.cancelled", "Extracting cancelled");
            else if (result.Items == 0 && result.Failed > 0)
            {
                // Not "Extracted to X. 1 failed": that is what a copy that worked a little reports, and here nothing arrived.
                var first = result.Errors.FirstOrDefault(e => !e.Contains(": ", StringComparison.Ordinal)) ?? result.Errors.FirstOrDefault() ?? "";
                AnnounceOperation("extract.failed", "Could not extract " + Path.GetFileName(archive) + ": " + first.TrimEnd('.'));
                ShowErrors(result.Errors);
            }
            else if (result.Failed > 0)
            {
                AnnounceOperation("extract.partial", $"Extracted {NameRules.Items(result.Items, "item")}, but {result.Failed:N0} failed");
                ShowErrors(result.Errors);
            }
            else AnnounceOperation("extract.done", result.Items == 1
                ? "Extracted to " + FolderDisplayName(destination)
                : $"Extracted {result.Items:N0} items to {FolderDisplayName(destination)}");
            // Conflict outcomes are still spoken after a failure, since replaced or skipped files
            // did change, but not after a cancel.
            if (!result.Cancelled) AnnounceConflicts(result.Collisions);
        }
        catch (Exception ex) { AnnounceOperation("extract.failed", "Could not extract: " + ex.Message); RestoreListFocus(); }
        finally { RunningTransfers--; EndTransferTo(destination); }
    }

    // A replace or a skip changes nothing else that is announced, and a rename moves files to names the focus did
    // not land on, so each is said, once, when the operation is done and the list is the right way round.
    private void AnnounceConflicts(ConflictOutcomes conflicts)
    {
        // A name is used only when exactly one item and exactly one name are known; otherwise the
        // count is spoken.
        string Describe(string verb, IReadOnlyList<string> names, int count) => count == 1 && names.Count == 1
            ? verb + " " + names[0]
            : $"{verb} {count} existing item{(count == 1 ? "" : "s")}";
        if (conflicts.Total == 0) return;
        if (conflicts.OverwrittenCount > 0) AnnounceOperation("conflict.overwrite", Describe("Replaced", conflicts.Overwritten, conflicts.OverwrittenCount));
        if (conflicts.SkippedCount > 0) AnnounceOperation("conflict.skip", Describe("Skipped", conflicts.Skipped, conflicts.SkippedCount));
        if (conflicts.RenamedCount > 0)
            AnnounceOperation("conflict.rename", conflicts.RenamedCount == 1 && conflicts.Renamed.Count == 1
                ? "Saved as " + conflicts.Renamed[0]
                : $"{conflicts.RenamedCount} items saved under new names");
    }

    private async void CreateNewFolder()
    {
        if (IsDrivesView) { Announce("Cannot create a folder in the drive list", true); return; }
        if (RefuseInArchive()) return;
        var name = PromptForm.Ask(this, "New folder", "Folder name:", "New folder", false);
        if (name is null) { RestoreListFocus(); return; }
        // Bad names are rejected before any disk or Drive call, so nothing is created with them.
        if (DescribeBadName(name) is { } nameProblem) { Announce(nameProblem, true); RestoreListFocus(); return; }
        try
        {
            string path;
            if (Drive is not null && Drive.Owns(Active.CurrentPath))
            {
                var folder = Active.CurrentPath;
                // A clashing Drive name is avoided by listing the folder first, since Drive would
                // otherwise accept a duplicate.
                var made = await Drive.CreateFolderIn(folder, await UniqueDriveName(Active.CurrentPath, name, true));
                if (made is null) { Announce("Could not create the folder in Google Drive", true); RestoreListFocus(); return; }
                path = made;
            }
            else
            {
                // The folder stats every name in it to check for a clash; off the UI thread, whatever the disk is doing.
                var folder = Active.CurrentPath;
                path = await Task.Run(() =>
                {
                    var p = FileOperations.UniqueName(Path.Combine(folder, name), folder: true);
                    // The name is taken and the folder created in one background step, which
                    // narrows the gap in which another process could claim the name.
                    Directory.CreateDirectory(NameRules.ExactPath(p));
                    return p;
                });
            }
            await RefreshAsync(path);
            AnnounceOperation("folder.created", "Created folder " + Path.GetFileName(path));
        }
        catch (Exception ex) { Announce("Could not create folder: " + ex.Message, true); RestoreListFocus(); }
    }

    // A name that does not clash with any already in the given Drive folder; the name as it is when the folder
    // cannot be listed.
    private async Task<string> UniqueDriveName(string folder, string name, bool folderName)
    {
        var taken = await Task.Run(() => Drive?.NamesIn(folder));
        // If the listing failed, the name is returned unchanged and Drive may end up with a
        // duplicate.
        return taken is null ? name : NameRules.UniqueAmong(name, taken.Contains, folderName);
    }

    private async void CreateNewFile()
    {
        if (IsDrivesView) { Announce("Cannot create a file in the drive list", true); return; }
        if (RefuseInArchive()) return;
        var name = PromptForm.Ask(this, "New file", "File name:", "New file.txt", true);
        if (name is null) { RestoreListFocus(); return; }
        if (DescribeBadName(name) is { } nameProblem) { Announce(nameProblem, true); RestoreListFocus(); return; }
        try
        {
            string path;
            if (Drive is not null && Drive.Owns(Active.CurrentPath))
            {
                var driveFolder = Active.CurrentPath;
                var placedName = await Drive.CreateFileIn(driveFolder, await UniqueDriveName(driveFolder, name, false));
                if (placedName is null)
                {
                    Announce("Could not create the file in Google Drive", true);
                    RestoreListFocus();
                    return;
                }
                path = Path.Combine(driveFolder, placedName);
            }
            else
            {
                var folder = Active.CurrentPath;
                path = await Task.Run(() =>
                {
                    var p = FileOperations.UniqueName(Path.Combine(folder, name), folder: false);
                    // CreateNewFile fails rather than overwriting if the name was taken after
                    // UniqueName checked it; the empty using creates a zero-byte file and closes
                    // it at once.
                    using (new FileStream(NameRules.ExactPath(p), FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
                    return p;
                });
            }
            await RefreshAsync(path);
            AnnounceOperation("file.created", "Created file " + Path.GetFileName(path));
        }
        catch (Exception ex) { Announce("Could not create file: " + ex.Message, true); RestoreListFocus(); }
    }

    private async void CreateShortcut()
    {
        if (IsDrivesView) { Announce("Cannot create a shortcut in the drive list", true); return; }
        if (RefuseInArchive()) return;
        var target = FocusedPath();
        if (target is null) { AnnounceOperation("clip.nothing", "Nothing selected"); return; }
        // The shortcut goes beside its target, which in search results can be outside the current
        // folder.
        var folder = SafeParent(target) ?? Active.CurrentPath;
        if (Drive is not null && Drive.Owns(folder))
        { Announce("Cannot create a shortcut in Google Drive", true); return; }
        try
        {
            // The link gets a name not yet taken in the target's folder; the name is found and the link written
            // off the UI thread, so a slow folder cannot freeze the screen.
            var linkPath = await Task.Run(() => FileOperations.UniqueName(Path.Combine(folder, ShellLink.NameFor(target))));
            await ShellLink.CreateAsync(target, linkPath);
            // The link is already written at this point; only the refresh and the announcement are
            // skipped if the form has gone.
            if (IsDisposed) return;
            await RefreshAsync(linkPath);
            AnnounceOperation("shortcut.created", "Created shortcut " + Path.GetFileName(linkPath));
        }
        catch (Exception ex) { Announce("Could not create shortcut: " + ex.Message, true); }
    }
}
