/*
 * Copies or moves a set of paths into a destination folder, and also runs the convert-audio
 * command. RunTransfer registers a carryable job and passes its id to RunTransferCore, which reads
 * `_carryStopped` and `_carryable` after its awaits. RunTransferCore narrows the paths, refuses
 * mixed or unremovable Drive moves, and settles one conflict policy through ResolveConflictPolicy
 * and CollidingNames. It then hands the work to the Drive-specific routines or to the copy engine
 * with a progress window. A move out of Drive is done as a copy; FinishMoveOutOfDrive then checks
 * each copy before trashing its original. ConvertAudio gathers, plans and resolves conversion jobs
 * off the UI thread, with `_convertPlanning` blocking a second run.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ExplorerNative;

public sealed partial class MainForm
{
    /// <summary>
    /// Decides how a transfer treats files that already exist at the destination. Returns null
    /// if the user cancels. The folder is scanned on a background thread, so a folder of
    /// thousands of files cannot freeze the window.
    /// </summary>
    private async Task<PasteConflictPolicy?> ResolveConflictPolicy(string[] paths, string destination)
    {
        // Any policy other than Ask is returned as it is, with no scan of the destination.
        var configured = _settings.PasteConflict;
        if (configured != PasteConflictPolicy.Ask)
        {
            return configured;
        }
        // The scan runs on the thread pool. Execution resumes on the caller's context, so the
        // dialog below is shown from the UI thread.
        var colliding = await Task.Run(() => CollidingNames(paths, destination));
        // An empty list only skips the question when the comparison was exact. If the Drive
        // listing failed, Exact is false and the user is still asked, with an empty list of names.
        if (colliding.List.Count == 0 && colliding.Exact)
        {
            // Nothing clashes, so there is nothing to ask.
            return PasteConflictPolicy.AutoRename;
        }
        var choice = ConflictForm.Ask(this, colliding.List, FolderDisplayName(destination), false);
        RestoreListFocus();
        // Overwrite, Skip, Rename and FillGaps map to policies. Any other answer, such as a
        // cancel, yields null, which callers treat as a cancelled transfer.
        return choice switch
        {
            FileOperations.ConflictChoice.Overwrite => PasteConflictPolicy.Overwrite,
            FileOperations.ConflictChoice.Skip => PasteConflictPolicy.Skip,
            FileOperations.ConflictChoice.Rename => PasteConflictPolicy.AutoRename,
            FileOperations.ConflictChoice.FillGaps => PasteConflictPolicy.FillGaps,
            _ => null
        };
    }

    /// <summary>The names already at the destination that one of paths would clash with.</summary>
    /// <remarks>Exact says whether the destination could be compared at all.</remarks>
    private (List<string> List, bool Exact) CollidingNames(string[] paths, string destination)
    {
        var names = new List<string>();
        // Ownership by Drive decides whether names are compared against one listing of the
        // destination or checked one by one on the file system.
        var onDrive = Drive != null && Drive.Owns(destination);
        // The destination is listed once here rather than queried per name. A null listing means
        // it could not be read.
        var remote = onDrive ? Drive!.NamesIn(destination) : null;
        // Exact is false only in one case: the destination is on Drive and its listing came back
        // null.
        var exact = !onDrive || remote != null;
        foreach (var path in paths)
        {
            // Trailing separators are trimmed so that a folder given as "C:\a\b\" yields "b". A
            // root such as "C:\" yields an empty name and is skipped.
            var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }
            bool clashing;
            if (onDrive)
            {
                // With no listing, nothing counts as clashing. The caller learns of this through
                // Exact rather than through the list.
                clashing = remote != null && remote.Contains(name);
            }
            else
            {
                // Both a file and a folder of that name count as a clash, since either blocks the
                // incoming item.
                var exactPath = NameRules.ExactPath(Path.Combine(destination, name));
                try
                {
                    clashing = File.Exists(exactPath) || Directory.Exists(exactPath);
                }
                catch
                {
                    clashing = false; // such a path cannot be checked, which is no collision
                }
            }
            if (clashing)
            {
                names.Add(name);
            }
        }
        return (names, exact);
    }

    /// <summary>
    /// Drive works badly with two requests in flight at once, so a transfer touching it runs
    /// on one thread.
    /// </summary>
    private int TransferThreads(string[] paths)
    {
        // Only the source paths are tested here. A transfer where none of the paths is on Drive
        // gets the engine's recommended thread count.
        if (Drive == null || !paths.Any(p => Drive.Owns(p)))
        {
            return FileOperations.RecommendedThreads;
        }
        return 1;
    }

    /// <param name="forced">Decided by the caller for the whole batch, so a queued paste can look 'all remaining' straight through.</param>
    private async Task<bool> RunTransfer(string[] paths, string destination, bool move,
        PasteConflictPolicy? forced = null)
    {
        // The job id returned here is what RunTransferCore uses to see whether the job was stopped
        // and to update its record. The finally block ends the job on every exit, including early
        // returns and exceptions.
        var job = StartCarryable(new CarryOnTransfers.Job(
            move ? CarryOnTransfers.Kind.Move : CarryOnTransfers.Kind.Copy, paths, destination, "none", null));
        try
        {
            return await RunTransferCore(paths, destination, move, forced, job);
        }
        finally
        {
            EndCarryable(job);
        }
    }

    private async Task<bool> RunTransferCore(string[] paths, string destination, bool move,
        PasteConflictPolicy? forced, int carryId)
    {
        // A move into the folder an item is already in would change nothing, so such items
        // are left out.
        if (move)
        {
            // Suppose "D:\x\a.txt" is moved into "D:\x". The combined path "D:\x\a.txt" is the
            // same as the source, so the item is dropped. Paths with an empty name are kept and
            // left for later steps.
            var actuallyMoving = paths.Where(p =>
            {
                var name = Path.GetFileName(p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                return string.IsNullOrEmpty(name) || !FileOperations.SamePath(Path.Combine(destination, name), p);
            }).ToArray();
            if (actuallyMoving.Length == 0)
            {
                // The wording depends on how many paths were originally asked for, not on the
                // filtered count, which is zero here.
                AnnounceOperation("move.done",
                    paths.Length == 1 ? "Already in this folder" : "Already in this folder; nothing to move");
                return false;
            }
            // Every later step, including the conflict scan and the job record, sees only the
            // items that really move.
            paths = actuallyMoving;
        }

        if (move && Drive is { } modeDrive)
        {
            var inDrive = paths.Count(p => modeDrive.Owns(p));
            // A count above zero but below the total means a mixed selection. A move across both
            // kinds of location is refused before anything is copied.
            if (inDrive is > 0 && inDrive < paths.Length)
            {
                AnnounceOperation("move.failed",
                    "Some of these are on Google Drive and some are not; move them separately");
                return false;
            }
        }

        // A move out of Drive first makes sure the originals can be removed once copied.
        if (move && Drive is { } source && !source.Owns(destination)
            && paths.All(p => source.Owns(p)))
        {
            // Removal rights are checked before any copying. A move out of Drive that could not
            // delete its originals would otherwise leave duplicates.
            var stuck = await source.WhyNotRemovable(paths);
            if (stuck.Count > 0)
            {
                AnnounceOperation("move.failed", "Not moved: you do not have permission to remove these from Google Drive");
                ShowErrors(stuck);
                RestoreListFocus();
                return false;
            }
        }

        // Policy is decided before any window appears, so the question matches what actually
        // happens next.
        var asking = Stopwatch.StartNew();
        // A forced policy skips both the scan and the question. Otherwise the awaited call may
        // show the conflict dialog.
        var conflicts = forced ?? await ResolveConflictPolicy(paths, destination);
        if (Drive is { } m && m.Owns(destination))
        {
            // The trace is written only for Drive destinations, and its time includes any time the
            // user spent answering.
            GoogleDrive.Trace($"window paste: conflict check {asking.ElapsedMilliseconds}ms (includes any question asked)");
        }
        if (conflicts == null)
        {
            AnnounceOperation(move ? "move.cancelled" : "copy.cancelled", "Cancelled");
            return false;
        }
        var policy = conflicts.Value;

        // The job may have been stopped while the question was open. This check therefore comes
        // after the await and before any work starts.
        if (_carryStopped.Contains(carryId))
        {
            return false;
        }
        string[]? clashedSources = null;
        // Under FillGaps no clash list is gathered, so Clashed stays null in the job record.
        if (policy != PasteConflictPolicy.FillGaps)
        {
            var colliding = await Task.Run(() => CollidingNames(paths, destination));
            if (_carryStopped.Contains(carryId)) { return false; }
            // When the comparison was not exact, clashedSources stays null rather than empty. This
            // keeps "unknown" apart from "nothing clashes".
            if (colliding.Exact)
            {
                // Names are matched ignoring case. A source whose name differs from a clash only
                // in case still counts as clashed.
                var named = new HashSet<string>(colliding.List, StringComparer.OrdinalIgnoreCase);
                clashedSources = paths.Where(p => named.Contains(
                    Path.GetFileName(p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)))).ToArray();
            }
        }
        if (_carryable.TryGetValue(carryId, out var j))
        {
            // The stored job is brought up to date with the filtered paths, the chosen policy's
            // name and the clashed sources. If the job is no longer registered, nothing is
            // recorded.
            _carryable[carryId] = j with { Paths = paths, Policy = policy.ToString(), Clashed = clashedSources };
        }
        // A Drive destination never reaches the local engine. A move within Drive, a copy within
        // Drive, and anything arriving from outside each go to their own routine.
        if (Drive is { } drive && drive.Owns(destination))
        {
            var allInDrive = paths.All(p => drive.Owns(p));
            if (allInDrive && move)
            {
                return await MoveWithinDrive(paths, destination, policy);
            }
            if (allInDrive)
            {
                return await CopyWithinDrive(paths, destination, policy);
            }
            return await UploadToDrive(paths, destination, move, policy);
        }
        // One cancellation source is shared by the progress window and the engine, so the window's
        // cancel stops the engine and also the later verification.
        var cancellation = new CancellationTokenSource();
        var verb = move ? "Moving" : "Copying";
        using var progressWindow = new ProgressForm(TransferTitle(verb, destination), _settings, cancellation, false);
        // A single Drive path among the sources is enough to treat the whole transfer as coming
        // from Drive.
        var fromDrive = Drive != null && paths.Any(p => Drive.Owns(p));
        // Drive downloads are watched only when something comes from Drive. The watcher is
        // disposed in the outer finally.
        var fetches = fromDrive ? Drive!.WatchFetches(paths) : null;
        try
        {
            var shown = 0L;
            var restartsSeen = 0;
            var downloadRate = new RecentRate();
            // The Progress callback runs on the context captured when it was created, here the UI
            // thread. The variables shown and restartsSeen are therefore changed without locks.
            var progress = new Progress<TransferProgress>(progressUpdate =>
            {
                if (fetches != null)
                {
                    if (fetches.Restarts != restartsSeen)
                    {
                        // A Drive fetch was restarted at zero, so the bytes shown start over.
                        restartsSeen = fetches.Restarts;
                        shown = 0;
                    }
                    // Download bytes are folded into the engine's report. The combined BytesDone
                    // becomes the next shown value, which is reset to 0 after a restart.
                    progressUpdate = RoboCopyEngine.WithDownloads(
                        progressUpdate,
                        fetches.BytesServed, fetches.Current, shown, downloadRate);
                    shown = progressUpdate.BytesDone;
                }
                progressWindow.Update(progressUpdate);
            });
            AnnounceOperation(move ? "move.start" : "copy.start", verb);
            // Both the transfer marker and the RunningTransfers count are undone in the inner
            // finally. The undo happens even when the engine throws.
            BeginTransferTo(destination);
            RunningTransfers++;
            try
            {
                HashSet<string>? spared = null;
                HashSet<string>? merged = null;
                if (move && fromDrive)
                {
                    var fillGaps = policy == PasteConflictPolicy.FillGaps;
                    // Off the UI thread: the destination may be on the network.
                    var probed = await Task.Run(() =>
                    {
                        var bothLocal = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        var mergeable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var path in paths)
                        {
                            // Only the main separator is trimmed here, unlike the other name
                            // lookups in this file, which trim both separators.
                            var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
                            var exactArrival = NameRules.ExactPath(Path.Combine(destination, name));
                            var arrivedDir = Directory.Exists(exactArrival);
                            if (arrivedDir || File.Exists(exactArrival))
                            {
                                // This records which names already existed at the destination
                                // before the engine wrote anything, whether as files or as
                                // folders.
                                bothLocal.Add(name);
                            }
                            if (arrivedDir)
                            {
                                mergeable.Add(name);
                            }
                        }
                        // The set of existing folders is returned only under FillGaps; otherwise
                        // merged stays null.
                        return (bothLocal, mergeable: fillGaps ? mergeable : null);
                    });
                    spared = probed.bothLocal;
                    merged = probed.mergeable;
                }
                // Under AutoRename, an item whose name was already taken arrives under another
                // name, so it is treated as renamed away. Under other policies this set starts as
                // null.
                HashSet<string>? renamedAway = (policy == PasteConflictPolicy.AutoRename) ? spared : null;
                if (move && fromDrive)
                {
                    // Selected items sharing a name cannot be told apart at the destination,
                    // so their originals are kept.
                    var duplicateNames = paths
                        .GroupBy(p => Path.GetFileName(p.TrimEnd(Path.DirectorySeparatorChar)),
                            StringComparer.OrdinalIgnoreCase)
                        .Where(g => g.Count() > 1)
                        .Select(g => g.Key)
                        .ToList();
                    if (duplicateNames.Count > 0)
                    {
                        renamedAway ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        renamedAway.UnionWith(duplicateNames);
                    }
                }
                // The engine is told to move only for non-Drive sources. Drive sources are always
                // copied, and their originals are removed later by FinishMoveOutOfDrive. The pause
                // object is given to the window and to the engine in the same expression.
                var worker = RoboCopyEngine.RunAsync(paths, destination, move && !fromDrive,
                    TransferThreads(paths), policy,
                    progress, cancellation.Token, _settings.CopyBufferKilobytes,
                    pinDriveCopy: fromDrive,
                    mayHydrateInPlace: Drive is { } contentDrive ? contentDrive.Owns : null,
                    pause: progressWindow.Pause = new TransferPause());
                progressWindow.Show();
                TransferResult result;
                try
                {
                    // If the engine throws, the window is closed, the failure is announced and the
                    // destination refreshed. The method then returns false while the finally
                    // blocks still run.
                    result = await worker;
                }
                catch (Exception error)
                {
                    progressWindow.Finish();
                    AnnounceOperation(move ? "move.failed" : "copy.failed", "Could not " + (move ? "move" : "copy") + ": " + error.Message);
                    await RefreshDestination(destination);
                    return false;
                }
                var keptInDrive = 0;
                // Originals are checked and removed only after a run that was neither cancelled
                // nor partly failed. Otherwise every Drive original stays and keptInDrive remains
                // 0.
                if (move && fromDrive && !result.Cancelled && result.Failed == 0)
                {
                    progressWindow.Update(new TransferProgress(0, 0, 0, 0,
                        "Checking the copies before removing the originals", 0, TimeSpan.Zero, false, ItemIsStatus: true));
                    try
                    {
                        // The count returned is the number of originals still in Drive, which
                        // picks the "kept in Google Drive" message below.
                        keptInDrive = await FinishMoveOutOfDrive(paths, destination, result.Collisions, merged, renamedAway, cancellation.Token);
                    }
                    catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                    {
                        // Checking was stopped; nothing unverified was removed, so every
                        // original counts as kept.
                        keptInDrive = paths.Length;
                        Announce("Copied out of Google Drive; checking was stopped, so the originals are still there.", true);
                    }
                }
                progressWindow.Finish();
                await RefreshDestination(destination);
                // Exactly one outcome message is chosen, in this order of priority: cancelled,
                // partial failure, originals kept, existing files left behind on a local move,
                // files already there, all skipped, complete.
                if (result.Cancelled)
                {
                    AnnounceOperation(move ? "move.cancelled" : "copy.cancelled", move ? "Move cancelled" : "Copy cancelled");
                }
                else if (result.Failed > 0)
                {
                    AnnounceOperation("copy.partial", NameRules.PartialTransferSentence(result.Copied, result.Failed, move, fromDrive));
                    ShowErrors(result.Errors);
                }
                else if (keptInDrive > 0)
                {
                    AnnounceOperation("move.done",
                        $"Copied, but {NameRules.Items(keptInDrive, "item")} {(keptInDrive == 1 ? "was" : "were")} kept in Google Drive");
                }
                else if (result.AlreadyThere > 0 && move && !fromDrive)
                {
                    // Only a local move reaches here. Files already present at the destination
                    // stayed in the source folder instead of being moved.
                    AnnounceOperation("move.done", $"Moved. {NameRules.Items(result.AlreadyThere, "file")} already there {(result.AlreadyThere == 1 ? "was" : "were")} left in the source folder");
                }
                else if (result.AlreadyThere > 0)
                {
                    AnnounceOperation(move ? "move.done" : "copy.done",
                        $"Copied. {NameRules.Items(result.AlreadyThere, "file")} {(result.AlreadyThere == 1 ? "was" : "were")} already there");
                }
                else if (result.Copied == 0 && result.Collisions.SkippedCount > 0)
                {
                    AnnounceOperation(move ? "move.done" : "copy.done",
                        $"Nothing was {(move ? "moved" : "copied")}. {NameRules.Items(result.Collisions.SkippedCount, "file")} {(result.Collisions.SkippedCount == 1 ? "was" : "were")} already there and left alone");
                }
                else
                {
                    AnnounceOperation(move ? "move.done" : "copy.done", move ? "Move complete" : "Copy complete");
                }
                // The conflict summary follows whichever outcome message was chosen, on every path
                // that did not throw.
                AnnounceConflicts(result.Collisions);
                // Success means not cancelled and nothing failed. Originals kept in Drive still
                // count as success.
                return !result.Cancelled && result.Failed == 0;
            }
            finally
            {
                RunningTransfers--; EndTransferTo(destination);
            }
        }
        finally
        {
            fetches?.Dispose();
        }
    }

    /// <summary>
    /// After a copy out of Drive, removes the originals that really reached the destination.
    /// Nothing is removed on the say-so of the copy tool alone: each item is checked at the
    /// destination first.
    /// </summary>
    private async Task<int> FinishMoveOutOfDrive(string[] paths,
        string destination, ConflictOutcomes collisions, HashSet<string>? merged,
        HashSet<string>? renamedAway, CancellationToken cancellation)
    {
        // Without Drive nothing can be trashed, so every original is reported as kept.
        if (Drive == null)
        {
            return paths.Length;
        }
        // For example, if 12 items were skipped but the list holds only 10 names, two skipped
        // items cannot be identified, so no original is removed.
        if (collisions.SkippedCount > collisions.Skipped.Count)
        {
            // Only the first few skipped names travel with the copy tool's results, so
            // removing anything would risk removing a file that was never copied.
            Announce("Copied out of Google Drive. Some items were skipped, so nothing was removed from Drive.", true);
            return paths.Length;
        }

        var skipped = new HashSet<string>(collisions.Skipped, StringComparer.OrdinalIgnoreCase);
        var kept = 0;
        var mergedKept = 0;
        var unconfirmed = 0;
        var renamedKept = 0;
        var tooBig = 0;
        var skippedKept = 0;
        var looked = 0;
        var stopped = false;
        // Each path falls into the first matching case: merged, renamed, skipped, not on Drive,
        // then checked. Every checked path ends in exactly one counter.
        foreach (var path in paths)
        {
            var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
            // Cancellation is tested before looked is counted up. Paths never reached are
            // therefore counted as not checked.
            if (cancellation.IsCancellationRequested)
            {
                stopped = true;
                break;
            }
            looked++;
            if (merged != null && merged.Contains(name))
            {
                // Merged into a folder already there, so the original is kept.
                mergedKept++;
            }
            else if (renamedAway != null && renamedAway.Contains(name))
            {
                // The copy arrived under another name and cannot be checked.
                renamedKept++;
            }
            else if (skipped.Contains(name))
            {
                // The copy was skipped, so the original stays.
                skippedKept++;
            }
            else if (!Drive.Owns(path))
            {
                kept++;
            }
            else
            {
                var arrivedAt = Path.Combine(destination, name);
                bool? verified;
                try
                {
                    // Folders are checked by Drive.VerifyCopied, which may return null when there
                    // is too much to check. Files are compared only by existence and length.
                    if (await Task.Run(() => Directory.Exists(path), cancellation))
                    {
                        verified = await Drive.VerifyCopied(path, arrivedAt, cancellation);
                    }
                    else
                    {
                        verified = await Task.Run(() =>
                        {
                            var copy = new FileInfo(NameRules.ExactPath(arrivedAt));
                            return copy.Exists && copy.Length == new FileInfo(path).Length;
                        }, cancellation);
                    }
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    stopped = true;
                    // The path being checked when cancellation came is taken back out of looked,
                    // so it is counted among those not checked.
                    looked--;
                    break;
                }
                catch
                {
                    // Any other error while checking counts as an unconfirmed copy, and the
                    // original stays.
                    verified = false;
                }
                if (verified == null)
                {
                    // Too many files to check: left in Drive.
                    tooBig++;
                }
                else if (verified == false)
                {
                    unconfirmed++;
                }
                else
                {
                    try
                    {
                        // The original counts as kept both when trashing reports failure and when
                        // it throws.
                        if (!await Drive.TrashPath(path))
                        {
                            kept++;
                        }
                    }
                    catch
                    {
                        kept++;
                    }
                }
            }
        }
        if (kept > 0)
        {
            Announce(kept == 1
                ? "Copied, but the original could not be removed from Google Drive, so it is still there."
                : $"Copied, but {kept:N0} originals could not be removed from Google Drive, so they are still there.", true);
        }
        if (renamedKept > 0)
        {
            Announce(NameRules.Items(renamedKept, "item") + " " + (renamedKept == 1 ? "was" : "were")
                + " kept in Google Drive, because the copy was saved under another name and could not be checked.", true);
        }
        if (tooBig > 0)
        {
            Announce(NameRules.Items(tooBig, "folder") + " " + (tooBig == 1 ? "was" : "were")
                + " kept in Google Drive, because there is too much in " + (tooBig == 1 ? "it" : "them")
                + " to check the copy.", true);
        }
        if (unconfirmed > 0)
        {
            Announce(NameRules.Items(unconfirmed, "item") + " " + (unconfirmed == 1 ? "was" : "were")
                + " kept in Google Drive, because the copy could not be shown to hold everything. It may hold "
                + "Google documents, or something changed on the web.", true);
        }
        if (mergedKept > 0)
        {
            Announce(NameRules.Items(mergedKept, "folder") + " " + (mergedKept == 1 ? "was" : "were")
                + " merged into folders already there and kept in Google Drive, because not everything in them was copied.", true);
        }
        // Suppose there are 10 paths and cancellation comes before the fourth. Then looked is 3
        // and notChecked is 7.
        var notChecked = paths.Length - looked;
        if (stopped)
        {
            Announce($"Checking was stopped, so {NameRules.Items(notChecked, "item")} not yet checked {(notChecked == 1 ? "is" : "are")} still in Google Drive.", true);
        }
        // Every outcome except a successful trash is counted. With 5 paths, 3 trashed and 2
        // unconfirmed, the result is 2.
        return kept + mergedKept + unconfirmed + renamedKept + tooBig + skippedKept + notChecked;
    }

    /// <summary>A window title that names the destination as something readable, and nothing bogus.</summary>
    private string TransferTitle(string verb, string destination)
    {
        // An empty display name leaves just the verb, for example "Copying". Otherwise it reads as
        // "Copying to Music".
        var name = FolderDisplayName(destination);
        return string.IsNullOrEmpty(name) ? verb : verb + " to " + name;
    }

    /// <summary>
    /// Panes showing the destination are flagged for a refresh later. Only the active pane is
    /// refreshed at once.
    /// </summary>
    private async Task RefreshDestination(string destination)
    {
        // A transfer can finish after the window is gone.
        if (IsDisposed) { return; }
        foreach (var pane in _panes)
        {
            if (string.Equals(pane.CurrentPath, destination, StringComparison.OrdinalIgnoreCase))
            {
                pane.NeedsRefresh = true;
            }
        }
        if (string.Equals(Active.CurrentPath, destination, StringComparison.OrdinalIgnoreCase))
        {
            // The flag is cleared before refreshing because the active pane is reloaded right
            // here.
            Active.NeedsRefresh = false;
            await RefreshAsync();
        }
    }

    /// <summary>Whether the path is the Google Drive trash or inside it.</summary>
    private bool InDriveTrash(string path)
    {
        // Drive is read once into a local, so both tests use the same instance.
        var drive = Drive;
        return drive != null && drive.Owns(path)
            && (drive.IsTrashFolder(path) || drive.IsInTrash(path));
    }

    /// <summary>
    /// Converts the selected audio, or the audio under a selected folder, to the configured format.
    /// </summary>
    private async void ConvertAudio()
    {
        // Being async void, this method catches its own failures in the outer catch. The archive
        // refusal comes first, before any other check.
        if (RefuseInArchive())
        {
            return;
        }
        // The flag stays set for the whole search for audio. A second command meanwhile only gets
        // a notice.
        if (_convertPlanning)
        {
            Announce("Still looking for audio to convert.", false);
            return;
        }
        try
        {
            if (IsDrivesView)
            {
                Announce("Cannot convert the drive list", true);
                return;
            }
            var extensions = _settings.AudioExtensions;
            // Folders are kept whole. Files stay only if their extension is one of the configured
            // audio extensions.
            var selected = SelectedPaths()
                .Where(p => IsDirectoryInView(p) || AudioFiles.IsAudio(p, extensions))
                .ToArray();
            if (selected.Length == 0)
            {
                AnnounceOperation("convert.nothing", "None of what is selected is audio");
                return;
            }
            var drive = Drive;
            if (drive != null)
            {
                if (InDriveTrash(Active.CurrentPath) || selected.Any(InDriveTrash))
                {
                    Announce("Audio in the Google Drive trash cannot be converted. Restore it first.", true);
                    RestoreListFocus();
                    return;
                }
                // While the drive letter is not shown, any selected Drive path stops the whole
                // command.
                if (!drive.LetterShown && selected.Any(drive.Owns))
                {
                    Announce("Google Drive is offline, so nothing on it can be converted right now.", true);
                    RestoreListFocus();
                    return;
                }
            }
            // The disc check runs off the UI thread. IsDisposed is tested after this and after
            // each later await because the window may have closed meanwhile.
            if (await Task.Run(() => selected.Any(p => AudioConverter.IsOnDisc(p))))
            {
                if (IsDisposed) { return; }
                Announce("Audio on a CD or DVD cannot be converted where it is. Copy it to a local folder first.", true);
                RestoreListFocus();
                return;
            }
            if (IsDisposed) { return; }
            var hasFolder = selected.Any(IsDirectoryInView);
            var available = await Task.Run(AudioConvertForm.Availability);
            if (IsDisposed) { return; }
            // Suppose one path "C:\Music\a.mp3" is selected. The subject reads Converting "a.mp3";
            // otherwise the item count is used.
            var subject = selected.Length == 1
                ? $"Converting \"{Path.GetFileName(selected[0].TrimEnd('\\'))}\""
                : $"Converting {NameRules.Items(selected.Length, "item")}";
            var request = AudioConvertForm.Ask(this, "Convert audio", subject,
                AudioFormats.ById(_settings.AudioConvertFormat), available, hasFolder,
                _settings.AudioConvertSubfolders, "C&onvert", offerDelete: true);
            if (request == null)
            {
                RestoreListFocus();
                return;
            }
            // The format and subfolder choice are saved before planning, so they persist even if
            // nothing ends up converted.
            _settings.AudioConvertFormat = request.Choice.Id;
            if (hasFolder)
            {
                _settings.AudioConvertSubfolders = request.Subfolders;
            }
            _settings.Save();

            var choice = request.Choice;
            var here = Active.CurrentPath;
            // The flag is tested again because the dialog above gave a second command time to
            // start.
            if (_convertPlanning) { return; }
            _convertPlanning = true;
            Announce("Looking for audio to convert. This may take a moment.", false);
            var already = 0;
            ConvertPlan plan;
            try
            {
                // Gathered off the UI thread: a drive subtree is one request per folder.
                plan = await Task.Run(() => AudioConverter.Plan(
                    AudioConverter.NotAlready(AudioConverter.Gather(selected, request.Subfolders, extensions,
                        System.Threading.CancellationToken.None, drive), choice, out already), choice, drive));
            }
            finally
            {
                // The flag is cleared in finally, so a failed search does not block later
                // conversions.
                _convertPlanning = false;
            }
            if (IsDisposed) { return; }
            if (plan.Jobs.Count == 0)
            {
                // If already is 0, the message says no audio was found. If it is 1, it names a
                // single file; otherwise it reports that all files were already in the format.
                AnnounceOperation("convert.nothing", already == 0
                    ? "There are no audio files in " + FolderDisplayName(selected[0])
                    : already == 1
                        ? $"Nothing to convert: that file is already {choice.FormatName}"
                        : $"Nothing to convert: all {already} files are already {choice.FormatName}");
                RestoreListFocus();
                return;
            }
            // One question for the whole run when anything collides. Overwrite replaces what
            // clashes; Rename keeps both; nothing clashing means nothing to ask.
            var answer = FileOperations.ConflictChoice.Rename;
            if (plan.Clashing.Count > 0)
            {
                answer = ConflictForm.Ask(this, plan.Clashing.Select(j => Path.GetFileName(j.Target)).ToList(),
                    FolderDisplayName(here), true);
                RestoreListFocus();
                // A cancelled question returns quietly, with no announcement.
                if (answer == FileOperations.ConflictChoice.Cancel)
                {
                    return;
                }
            }
            // Resolve reports the number of skipped files through an out value, which the lambda
            // returns with the jobs as a tuple.
            var (jobs, skippedFiles) = await Task.Run(() =>
                (AudioConverter.Resolve(plan, answer, out var n, drive), n));
            if (IsDisposed) { return; }
            if (jobs.Count == 0)
            {
                AnnounceOperation("convert.done", "Nothing converted; " + NameRules.Items(skippedFiles, "file") + " skipped");
                RestoreListFocus();
                return;
            }
            // The already count is passed on, presumably so the final report can mention files
            // that needed no conversion.
            await RunConvertAsync(jobs, choice, here, skippedFiles,
                request.DeleteOriginals, drive, false, already);
        }
        catch (Exception error)
        {
            // Errors from any step end up here. Nothing is announced once the window is gone.
            if (IsDisposed) { return; }
            AnnounceOperation("convert.failed", "Could not convert: " + error.Message);
            RestoreListFocus();
        }
    }
}
