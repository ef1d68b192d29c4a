/*
 * Keeps local folders and Google Drive folders in step, one pass per pair at a time. A background
 * Loop wakes every Tick, or sooner when _wake is released, and starts SyncNowAsync for each
 * unpaused pair whose Due time has come. A pass lists both sides, reads checksums, plans against
 * the bases saved at the last agreement, does any moves first, then carries out uploads,
 * downloads, trashing and conflict copies one by one, saving state after each. Pairs live under
 * _gate and are saved through the callback; each pair's PairState is a JSON file guarded by
 * _stateGate.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ExplorerNative;

/// <summary>
/// Keeps each synced folder pair in step with Google Drive, in the pair's mode, and keeps what
/// each pair last saw outside the settings.
/// </summary>
internal sealed class DriveMonitor : IDisposable
{
    /// <summary>The running monitor; null while Google Drive is off.</summary>
    public static DriveMonitor? Current { get; set; }

    /// <summary>How a keep-on-Drive-only or put-back ended, in words for the user.</summary>
    public sealed record DriveOnlyOutcome(bool Done, string Message);

    /// <summary>How many lines of what happened each pair keeps.</summary>
    private const int HistoryKept = 300;

    /// <summary>How much of a file one download request asks for.</summary>
    private const int DownloadPiece = 4 * 1024 * 1024;

    /// <summary>How often the pairs are looked over to see which is due.</summary>
    internal static TimeSpan Tick { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// One JSON file per pair is kept in this folder, named by the pair's id.
    /// </summary>
    private static string StateFolder => Path.Combine(Settings.AppDataDir, "Sync");

    private static string StatePath(string pairId) => Path.Combine(StateFolder, pairId + ".json");

    /// <summary>Drops what is kept for pairs that are no longer in the list.</summary>
    public static void ForgetRemovedPairs(List<DriveSyncPair> kept)
    {
        // Pair ids compare without regard to case, as in _runs.
        var ids = kept.Select(p => p.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Every state file whose name is not a kept pair's id is deleted. Read and delete
            // errors are ignored, so a file that cannot go is tried again next time.
            if (!Directory.Exists(StateFolder)) return;
            foreach (var file in Directory.GetFiles(StateFolder, "*.json"))
                if (!ids.Contains(Path.GetFileNameWithoutExtension(file)))
                    File.Delete(file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // The running monitor, if any, also drops its in-memory runs for those pairs.
        Current?.DropRuns(ids);
    }

    /// <summary>The pair's name as the user knows it.</summary>
    public static string DisplayName(DriveSyncPair pair)
    {
        // Precedence is the user's name, then the local folder's last part, then the Drive path,
        // then fixed words. For example, "C:\Work\Notes\" with no name gives "Notes".
        if (!string.IsNullOrWhiteSpace(pair.Name)) return pair.Name.Trim();
        string local = Path.GetFileName((pair.LocalFolder ?? "").TrimEnd('\\', '/'));
        if (local.Length > 0) return local;
        return string.IsNullOrWhiteSpace(pair.DriveFolderPath) ? "A synced folder" : pair.DriveFolderPath;
    }

    private readonly GoogleDrive _drive;
    /// <summary>
    /// Called with copies of all the pairs whenever they change, outside _gate.
    /// </summary>
    private readonly Action<List<DriveSyncPair>> _save;
    /// <summary>
    /// Guards _pairs, _runs and the fields of every Run.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Private copies; callers only ever get copies back, so outside changes go through SetPairs or
    /// Update.
    /// </summary>
    private List<DriveSyncPair> _pairs;
    private readonly Dictionary<string, Run> _runs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cancelled by Dispose; it ends Loop and any pass in progress.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Released to cut Loop's wait short after pairs change or a sync is asked for.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);
    /// <summary>
    /// Guards reading and writing the state files, apart from _gate, so file work never holds the
    /// pair lock.
    /// </summary>
    private readonly object _stateGate = new();

    /// <summary>What one pair is doing: whether a pass runs, when the next is due, how many tries failed.</summary>
    private sealed class Run
    {
        /// <summary>
        /// Lets one pass of a pair run at a time; a second start returns at once.
        /// </summary>
        public readonly SemaphoreSlim Busy = new(1, 1);
        /// <summary>
        /// Milliseconds of Environment.TickCount64 when the next pass is due. 0 means none is
        /// scheduled, which is how a running pass keeps Loop away; 1 means as soon as Loop next
        /// looks.
        /// </summary>
        public long Due;
        /// <summary>
        /// Counts transient failures in a row for the backoff delay; a successful pass or
        /// SyncAllNow resets it.
        /// </summary>
        public int Attempt;
        public string Status = "Waiting for its first sync";
        public SyncLive Live = new();
        /// <summary>
        /// The change-journal position at the last local scan, compared by ScanLocal to find what
        /// changed since.
        /// </summary>
        public UsnJournal.Position? Journal;
        /// <summary>
        /// The local listing from the last scan, reused for an incremental rescan; null forces a
        /// full walk.
        /// </summary>
        public Dictionary<string, SyncFile>? Listing;
    }

    /// <summary>What a pair remembers between passes: how both sides last agreed, local checksums, and its history.</summary>
    private sealed class PairState
    {
        /// <summary>
        /// How both sides last agreed, by path, with Drive's id and checksum; the planner compares
        /// each side against it.
        /// </summary>
        public Dictionary<string, SyncBase> Bases = new(SyncNameComparer.Instance);
        /// <summary>
        /// Local checksums with the size and time they were read at, so unchanged files are not
        /// read again.
        /// </summary>
        public Dictionary<string, SyncHashEntry> Hashes = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Path of each unfinished download, mapped to the Drive id it was coming from, so a resume
        /// is only made from the same file.
        /// </summary>
        public Dictionary<string, string> Partials = new(StringComparer.OrdinalIgnoreCase);
        public List<string> History = [];
    }

    public DriveMonitor(GoogleDrive drive, List<DriveSyncPair> pairs, Action<List<DriveSyncPair>> save)
    {
        _drive = drive;
        _save = save;
        // Pairs are copied in and the loop is started on the thread pool without waiting; each
        // pair's first pass comes when Loop first sees it, as RunOf gives new runs a Due of 1.
        _pairs = pairs.Select(p => p.Copy()).ToList();
        _ = Task.Run(Loop);
    }

    /// <summary>The pairs being kept in step.</summary>
    public IReadOnlyList<DriveSyncPair> Pairs
    {
        // Copies, so callers cannot change the pairs behind the lock.
        get { lock (_gate) return _pairs.Select(p => p.Copy()).ToList(); }
    }

    /// <summary>Whether every pair is paused.</summary>
    public bool AllPaused
    {
        // No pairs at all does not count as all paused.
        get { lock (_gate) return _pairs.Count > 0 && _pairs.All(p => p.Paused); }
    }

    /// <summary>Replaces the pairs, saving them and starting or stopping their syncing.</summary>
    public void SetPairs(List<DriveSyncPair> pairs)
    {
        List<DriveSyncPair> copies;
        lock (_gate)
        {
            // A pair whose folders changed starts again from nothing known.
            foreach (var pair in pairs)
                if (_pairs.FirstOrDefault(p => p.Id == pair.Id) is { } was
                    && (!string.Equals(was.LocalFolder, pair.LocalFolder, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(was.DriveFolderPath, pair.DriveFolderPath, StringComparison.OrdinalIgnoreCase)))
                {
                    // A changed Drive path with the old id still attached drops the id, so
                    // RemoteRoot finds or makes the new path.
                    if (!string.Equals(was.DriveFolderPath, pair.DriveFolderPath, StringComparison.OrdinalIgnoreCase)
                        && pair.DriveFolderId == was.DriveFolderId)
                        pair.DriveFolderId = "";
                    // The state file goes, so no old bases make the new folders look deleted on
                    // one side.
                    lock (_stateGate) { try { File.Delete(StatePath(pair.Id)); } catch (IOException) { } }
                    _runs.Remove(pair.Id);
                }
            _pairs = pairs.Select(p => p.Copy()).ToList();
            copies = _pairs.Select(p => p.Copy()).ToList();
            // Unpaused pairs with nothing scheduled are made due at once.
            foreach (var pair in _pairs.Where(p => !p.Paused && RunOf(p.Id).Due == 0)) RunOf(pair.Id).Due = 1;
        }
        // Saving and waking happen outside the lock, so the callback never runs under _gate.
        _save(copies);
        _wake.Release();
    }

    /// <summary>Syncs every pair now; what was done, in words.</summary>
    public string SyncAllNow()
    {
        int due = 0, paused = 0;
        lock (_gate)
            foreach (var pair in _pairs)
            {
                if (pair.Paused) { paused++; continue; }
                // A due of 1 is always past, and the attempt count is reset so any backoff starts
                // over.
                RunOf(pair.Id).Due = 1;
                RunOf(pair.Id).Attempt = 0;
                due++;
            }
        _wake.Release();
        if (due == 0)
            return paused > 0 ? "Syncing is paused for every folder. Resume it to sync" : "No folders are synced with Google Drive";
        return due == 1 ? "Syncing one folder with Google Drive now" : $"Syncing {due} folders with Google Drive now";
    }

    /// <summary>Pauses or resumes every pair; what was done, in words.</summary>
    public string PauseAll(bool pause)
    {
        List<DriveSyncPair> copies;
        int count;
        lock (_gate)
        {
            count = _pairs.Count;
            foreach (var pair in _pairs)
            {
                pair.Paused = pause;
                // Resumed pairs are made due at once; paused ones keep their due time, but Loop
                // skips them.
                if (!pause) RunOf(pair.Id).Due = 1;
            }
            copies = _pairs.Select(p => p.Copy()).ToList();
        }
        _save(copies);
        _wake.Release();
        if (count == 0) return "No folders are synced with Google Drive";
        string what = count == 1 ? "one folder" : $"{count} folders";
        return pause ? $"Paused syncing of {what}" : $"Resumed syncing of {what}";
    }

    /// <summary>What the pair has done, oldest first.</summary>
    internal IReadOnlyList<string> History(string pairId)
    {
        // History is read from disk, where Note keeps it.
        lock (_stateGate) return Load(pairId).History.ToList();
    }

    /// <summary>The pair's state in words, such as "Synced at 10:02".</summary>
    internal string StatusOf(string pairId)
    {
        lock (_gate)
        {
            // A paused pair reads "Paused" whatever its run last said.
            if (_pairs.FirstOrDefault(p => p.Id == pairId) is { Paused: true }) return "Paused";
            return RunOf(pairId).Status;
        }
    }

    /// <summary>What is moving for the pair now.</summary>
    internal SyncLive.Snapshot LiveOf(string pairId)
    {
        lock (_gate) return RunOf(pairId).Live.Read(Environment.TickCount64);
    }

    private Run RunOf(string pairId)
    {
        lock (_gate)
        {
            // A pair seen for the first time gets a run that is due at once.
            if (!_runs.TryGetValue(pairId, out var run)) _runs[pairId] = run = new Run { Due = 1 };
            return run;
        }
    }

    private void DropRuns(HashSet<string> kept)
    {
        lock (_gate)
            foreach (var id in _runs.Keys.Where(k => !kept.Contains(k)).ToList()) _runs.Remove(id);
    }

    private DriveSyncPair? PairOf(string pairId)
    {
        // A copy, so a pass works on a fixed picture of the pair even if it is changed meanwhile.
        lock (_gate) return _pairs.FirstOrDefault(p => p.Id == pairId)?.Copy();
    }

    /// <summary>Saves a change to one pair, such as the Drive folder's id once it is known.</summary>
    private void Update(string pairId, Action<DriveSyncPair> change)
    {
        List<DriveSyncPair> copies;
        lock (_gate)
        {
            if (_pairs.FirstOrDefault(p => p.Id == pairId) is not { } pair) return;
            // The change is made to the stored pair, then all pairs are saved.
            change(pair);
            copies = _pairs.Select(p => p.Copy()).ToList();
        }
        _save(copies);
    }

    public void Dispose()
    {
        // Cancelling stops Loop's wait, and the release wakes it so it sees the cancellation.
        _lifetime.Cancel();
        _wake.Release();
    }

    // ---------------------------------------------------------------- when pairs sync

    private async Task Loop()
    {
        var token = _lifetime.Token;
        while (!token.IsCancellationRequested)
        {
            // Waits up to Tick, or less if released; cancellation by Dispose ends the loop.
            try { await _wake.WaitAsync(Tick, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            // Nothing syncs while signed out; due pairs stay due until sign-in.
            if (!_drive.SignedIn) continue;
            long now = Environment.TickCount64;
            List<DriveSyncPair> due;
            // Due pairs are picked under the lock, and their passes are started outside it.
            lock (_gate) due = _pairs.Where(p => !p.Paused && RunOf(p.Id).Due != 0 && RunOf(p.Id).Due <= now).ToList();
            // Each pass runs on its own task; Busy in SyncNowAsync keeps a pair from running
            // twice.
            foreach (var pair in due) _ = Task.Run(() => SyncNowAsync(pair.Id));
        }
    }

    /// <summary>
    /// One pass for the pair now, unless one is running. A failure is backed off as
    /// <see cref="SyncBackoff"/> says: a passing one is tried again after a growing wait, a daily
    /// cap after an hour, anything else at the next regular check.
    /// </summary>
    internal async Task SyncNowAsync(string pairId)
    {
        var run = RunOf(pairId);
        // A zero wait means a pass already running makes this call return at once, not queue.
        if (!await run.Busy.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            if (PairOf(pairId) is not { } pair) return;
            // Due is set to 0 so Loop does not start the pair again while this pass runs.
            lock (_gate) { run.Status = "Syncing"; run.Due = 0; }
            try
            {
                string done = await PassAsync(pair, run, _lifetime.Token).ConfigureAwait(false);
                lock (_gate)
                {
                    run.Attempt = 0;
                    run.Status = done;
                    // The next pass is CheckMinutes later, at least one minute: a CheckMinutes of
                    // 0 gives 60,000 ms.
                    run.Due = Environment.TickCount64 + Math.Max(1, pair.CheckMinutes) * 60_000L;
                }
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
            catch (Exception e)
            {
                TimeSpan wait;
                string said;
                if (SyncBackoff.IsDailyLimit(e))
                {
                    wait = SyncBackoff.DailyLimitWait;
                    said = "Google Drive's limit for today was reached; trying again in an hour";
                }
                else if (SyncBackoff.IsTransient(e))
                {
                    int attempt;
                    // The count before it is raised is used, so the first transient failure waits
                    // for attempt 0.
                    lock (_gate) attempt = run.Attempt++;
                    // The random value varies the wait so passes do not retry in step.
                    wait = SyncBackoff.Delay(attempt, null, Random.Shared.NextDouble());
                    said = $"Google Drive asked to wait ({e.Message.TrimEnd('.')}); trying again in {Math.Ceiling(wait.TotalSeconds):0} seconds";
                }
                else
                {
                    // Other errors wait for the pair's regular interval, at least one minute.
                    wait = TimeSpan.FromMinutes(Math.Max(1, pair.CheckMinutes));
                    said = "Could not sync: " + e.Message.TrimEnd('.');
                }
                GoogleDrive.Trace("sync " + DisplayName(pair) + ": " + e.Message);
                Note(pairId, said);
                lock (_gate)
                {
                    run.Status = said;
                    run.Due = Environment.TickCount64 + (long)wait.TotalMilliseconds;
                }
            }
        }
        finally
        {
            run.Busy.Release();
        }
    }

    // ---------------------------------------------------------------- one pass

    /// <summary>
    /// Brings one pair into step: both sides are listed, the plan made against what they last
    /// agreed on, moves done as moves, and the rest carried out smallest first. What happened,
    /// in words.
    /// </summary>
    private async Task<string> PassAsync(DriveSyncPair pair, Run run, CancellationToken token)
    {
        var rules = SyncRules.For(pair);
        var client = _drive.Client;
        // The local folder's path as it is spelled on disk, or empty when none is set.
        string root = NameRules.ExactPath(pair.LocalFolder ?? "")!;
        PairState state;
        lock (_stateGate) state = Load(pair.Id);
        if (root.Length == 0) throw new InvalidOperationException("it has no folder on this PC");
        // A missing local folder is made only when nothing was ever agreed; otherwise the pass
        // stops before anything is changed.
        if (!Directory.Exists(root))
        {
            // A folder that went away after syncing is not taken as everything deleted.
            if (state.Bases.Count > 0)
                throw new InvalidOperationException(pair.LocalFolder + " is not on this PC, so nothing was changed");
            Directory.CreateDirectory(root);
        }
        string rootId = await RemoteRoot(pair, token).ConfigureAwait(false);

        var local = ScanLocal(root, rules, run);
        var (remote, folders) = await ScanRemote(rootId, rules, token).ConfigureAwait(false);
        var localMd5 = await Checksums(root, rules, local, remote, state, token).ConfigureAwait(false);
        // The plan is made from both listings, the last agreed bases and the local checksums.
        var plan = SyncPlanner.Plan(rules, local, remote, state.Bases, localMd5);
        var moves = SyncMoves.Find(rules, plan, local, remote, state.Bases);
        int moved = 0;
        if (moves.Count > 0)
        {
            moved = await Move(pair, root, moves, folders, remote, state, token).ConfigureAwait(false);
            Save(pair.Id, state);
            // What moved changed both sides: they are listed and planned again.
            run.Listing = null;
            local = ScanLocal(root, rules, run);
            (remote, folders) = await ScanRemote(rootId, rules, token).ConfigureAwait(false);
            localMd5 = await Checksums(root, rules, local, remote, state, token).ConfigureAwait(false);
            plan = SyncPlanner.Plan(rules, local, remote, state.Bases, localMd5);
        }

        var ordered = SyncPlanner.Ordered(plan, local, remote);
        // What comes down must fit, all together, with room kept back.
        var downs = ordered.Where(a => a.Kind is SyncActionKind.Download or SyncActionKind.KeepBothRemoteWins).ToList();
        var waiting = new HashSet<string>(SyncNameComparer.Instance);
        if (downs.Count > 0)
        {
            var disk = new DriveInfo(Path.GetPathRoot(root)!);
            // The first downloads, in plan order, that fit with room kept back go ahead; the rest
            // are skipped this pass.
            int fit = SyncSpace.HowManyFit(downs.Select(a => remote[a.Path].Size), disk.AvailableFreeSpace, disk.TotalSize);
            foreach (var left in downs.Skip(fit)) waiting.Add(left.Path);
            if (waiting.Count > 0)
                Note(pair.Id, $"{NameRules.Items(waiting.Count, "file")} wait for room on this PC: "
                    + SizeFormatter.Format(SyncSpace.Shortfall(downs.Sum(a => remote[a.Path].Size), disk.AvailableFreeSpace, disk.TotalSize), SizeUnitStyle.FullWords) + " more is needed");
        }
        // Only plain uploads and downloads count toward a big sync, by the size on the side they
        // come from.
        long bigBytes = ordered.Where(a => a.Kind is SyncActionKind.Upload or SyncActionKind.Download)
            .Sum(a => a.Kind == SyncActionKind.Upload ? local[a.Path].Size : remote[a.Path].Size);
        int transfers = ordered.Count(a => a.Kind is SyncActionKind.Upload or SyncActionKind.Download);
        if (SyncSpace.IsBig(bigBytes, transfers))
            Note(pair.Id, $"A big sync: {NameRules.Items(transfers, "file")}, {SizeFormatter.Format(bigBytes, SizeUnitStyle.FullWords)}");

        int up = 0, down = 0, deleted = 0, conflicts = 0, failed = 0;
        foreach (var action in ordered)
        {
            token.ThrowIfCancellationRequested();
            // Downloads that did not fit are left for a later pass.
            if (waiting.Contains(action.Path)) continue;
            string path = Path.Combine(root, action.Path.Replace('/', '\\'));
            try
            {
                switch (action.Kind)
                {
                    case SyncActionKind.Upload:
                        await Upload(pair, run, state, root, action.Path, folders, remote, token).ConfigureAwait(false);
                        up++;
                        Note(pair.Id, "Uploaded " + action.Path);
                        // In a pair that frees up space, the local copy is removed once its upload
                        // has finished.
                        if (pair.FreesUpSpace)
                        {
                            File.Delete(NameRules.ExactPath(path)!);
                            Note(pair.Id, "Removed " + action.Path + " from this PC, as it is on Google Drive now");
                        }
                        break;
                    case SyncActionKind.Download:
                        await Download(pair, run, state, path, action.Path, remote[action.Path], token).ConfigureAwait(false);
                        down++;
                        Note(pair.Id, "Downloaded " + action.Path);
                        break;
                    case SyncActionKind.DeleteLocal:
                        // Drive's trash still holds what was deleted there, so the copy here goes for good.
                        File.Delete(NameRules.ExactPath(path)!);
                        state.Bases.Remove(action.Path);
                        deleted++;
                        Note(pair.Id, "Deleted " + action.Path + " here, as it was deleted on Google Drive");
                        break;
                    case SyncActionKind.DeleteRemote:
                        await client.Trash(remote[action.Path].Id!, token).ConfigureAwait(false);
                        state.Bases.Remove(action.Path);
                        deleted++;
                        Note(pair.Id, "Moved " + action.Path + " to the Google Drive trash, as it was deleted here");
                        break;
                    case SyncActionKind.KeepBothLocalWins:
                    case SyncActionKind.KeepBothRemoteWins:
                        await KeepBoth(pair, run, state, root, action, local, remote, folders, token).ConfigureAwait(false);
                        conflicts++;
                        break;
                    case SyncActionKind.Record:
                        // Both sides already agree, so only the base is written, from the file on
                        // disk and Drive's listing.
                        state.Bases[action.Path] = Agreed(path, remote[action.Path], localMd5.GetValueOrDefault(action.Path));
                        break;
                    case SyncActionKind.Forget:
                        state.Bases.Remove(action.Path);
                        break;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                || (e is DriveClient.DriveStatusException s && !s.Transient && s.Status is 400 or 403 or 404 && !SyncBackoff.IsDailyLimit(e)))
            {
                // One file that cannot be done does not stop the others.
                failed++;
                Note(pair.Id, action.Path + ": " + e.Message.TrimEnd('.'));
            }
            finally
            {
                // State is saved after every action, so a stopped pass keeps what it finished.
                Save(pair.Id, state);
            }
        }
        // The listing is dropped after a pass, so the next pass walks the local side in full.
        run.Listing = null;
        Save(pair.Id, state);

        var said = new List<string>();
        if (up > 0) said.Add(NameRules.Items(up, "file") + " up");
        if (down > 0) said.Add(NameRules.Items(down, "file") + " down");
        if (moved > 0) said.Add(NameRules.Items(moved, "file") + " moved");
        if (deleted > 0) said.Add(NameRules.Items(deleted, "file") + " deleted");
        if (conflicts > 0) said.Add(NameRules.Items(conflicts, "file") + " changed on both sides, both kept");
        if (failed > 0) said.Add(NameRules.Items(failed, "file") + " could not be synced");
        // The summary time is local, in the user's culture.
        string when = DateTime.Now.ToString("HH:mm", CultureInfo.CurrentCulture);
        string summary = said.Count == 0 ? $"In step at {when}" : $"Synced at {when}: " + string.Join(", ", said);
        // A pass that changed nothing adds no history line.
        if (said.Count > 0) Note(pair.Id, summary);
        return summary;
    }

    /// <summary>The id of the pair's Drive folder, found (and made, when it is not there) from its path the first time.</summary>
    private async Task<string> RemoteRoot(DriveSyncPair pair, CancellationToken token)
    {
        var client = _drive.Client;
        // A known id is checked before use; if it is gone or no longer a folder, the pass stops
        // and nothing is made in its place.
        if (!string.IsNullOrEmpty(pair.DriveFolderId))
        {
            if (await client.FileNow(pair.DriveFolderId, token).ConfigureAwait(false) is { IsFolder: true })
                return pair.DriveFolderId;
            throw new InvalidOperationException((string.IsNullOrEmpty(pair.DriveFolderPath) ? "its folder" : pair.DriveFolderPath)
                + " is no longer on Google Drive, so nothing was changed");
        }
        string path = (pair.DriveFolderPath ?? "").Replace('\\', '/').Trim('/');
        // A leading "My Drive" is dropped: "My Drive/Work/Notes" gives "Work/Notes".
        if (path.StartsWith("My Drive", StringComparison.OrdinalIgnoreCase)) path = path["My Drive".Length..].Trim('/');
        if (path.Length == 0) throw new InvalidOperationException("it has no folder on Google Drive");
        string id = await client.RootId(token).ConfigureAwait(false);
        // Each part is looked up case-blind under the one before, starting at Drive's root, and
        // made as a folder where it is missing.
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var there = (await client.Children(id, false, token).ConfigureAwait(false))
                .FirstOrDefault(c => c.IsFolder && string.Equals(c.Name, part, StringComparison.OrdinalIgnoreCase));
            id = there?.Id ?? (await client.Create(id, part, DriveClient.FolderType, null, token).ConfigureAwait(false)).Id;
        }
        // The id is saved with the pair and set on this copy, so later passes skip the path walk.
        Update(pair.Id, p => p.DriveFolderId = id);
        pair.DriveFolderId = id;
        return id;
    }

    /// <summary>
    /// The files under the local folder, by path below it. Where the change journal can say which
    /// folders changed since the last pass, only those are read again.
    /// </summary>
    private static Dictionary<string, SyncFile> ScanLocal(string root, SyncRules rules, Run run)
    {
        // Null where the volume has no change journal to read.
        var now = UsnJournal.Where(root);
        PcMarks? marks = null;
        // An incremental scan needs a previous position, a previous listing, and the same journal
        // id; a recreated journal forces a full walk.
        if (now is not null && run.Journal is { } was && run.Listing is not null && was.JournalId == now.JournalId)
            marks = UsnJournal.Since(root, was.JournalId, was.Next, now.Next);
        Dictionary<string, SyncFile> listing;
        if (marks is null || run.Listing is null)
        {
            listing = new Dictionary<string, SyncFile>(SyncNameComparer.Instance);
            Walk(root, "", rules, listing, deep: true);
        }
        else
        {
            listing = new Dictionary<string, SyncFile>(run.Listing, SyncNameComparer.Instance);
            // For each changed folder, its direct files are dropped, or for a deep mark everything
            // below it too. The folder is then walked again, one level or in depth.
            foreach (var folder in marks.Folders.Concat(marks.Deep))
            {
                string rel = folder.Replace('\\', '/').Trim('/');
                bool deep = marks.Deep.Contains(folder);
                foreach (var key in listing.Keys.Where(k => SyncMoves.Parent(k).Equals(rel, StringComparison.OrdinalIgnoreCase)
                             || (deep && SyncMoves.IsUnder(k, rel))).ToList())
                    listing.Remove(key);
                Walk(Path.Combine(root, rel.Replace('/', '\\')), rel, rules, listing, deep);
            }
        }
        run.Journal = now;
        // The listing is kept only where the journal can say what changes later.
        run.Listing = now is null ? null : listing;
        return listing;
    }

    private static void Walk(string folder, string rel, SyncRules rules, Dictionary<string, SyncFile> into, bool deep)
    {
        IEnumerable<FileSystemInfo> entries;
        // The entries are read in full here, so a folder that cannot be read is skipped whole.
        try { entries = new DirectoryInfo(folder).EnumerateFileSystemInfos().ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }
        foreach (var entry in entries)
        {
            string path = rel.Length == 0 ? entry.Name : rel + "/" + entry.Name;
            if ((entry.Attributes & FileAttributes.Directory) != 0)
            {
                // Subfolders are entered only in a deep walk, when subfolders are synced. Links
                // and reparse points are never followed, and folders kept on Drive only are left
                // out.
                if (deep && rules.IncludeSubfolders && (entry.Attributes & FileAttributes.ReparsePoint) == 0 && !rules.OnDriveOnly(path))
                    Walk(entry.FullName, path, rules, into, true);
                continue;
            }
            into[path] = new SyncFile(((FileInfo)entry).Length, entry.LastWriteTimeUtc);
        }
    }

    /// <summary>The files under the Drive folder by path below it, and the folders' ids ("" is the pair's own).</summary>
    private async Task<(Dictionary<string, SyncFile> Files, Dictionary<string, string> Folders)> ScanRemote(
        string rootId, SyncRules rules, CancellationToken token)
    {
        var files = new Dictionary<string, SyncFile>(SyncNameComparer.Instance);
        // The empty path stands for the pair's own Drive folder.
        var folders = new Dictionary<string, string>(SyncNameComparer.Instance) { [""] = rootId };
        var pending = new Queue<(string Id, string Rel)>();
        // Folders are listed breadth first, one Drive call per folder.
        pending.Enqueue((rootId, ""));
        while (pending.Count > 0)
        {
            var (id, rel) = pending.Dequeue();
            foreach (var (item, md5) in await _drive.Client.ChildrenWithChecksums(id, token).ConfigureAwait(false))
            {
                string name = GoogleDrive.PlacedName(item);
                string path = rel.Length == 0 ? name : rel + "/" + name;
                if (item.IsFolder)
                {
                    // Two folders of one name: the first is synced.
                    if (!folders.TryAdd(path, item.Id)) continue;
                    // Folders are recorded even when not entered, so uploads and moves can find
                    // their ids.
                    if (rules.IncludeSubfolders && !rules.OnDriveOnly(path)) pending.Enqueue((item.Id, path));
                    continue;
                }
                // Google documents count as 0 bytes, and of two files with one path only the first
                // listed is kept.
                files.TryAdd(path, new SyncFile(item.IsGoogleDocument ? 0 : item.Size, item.Modified, item.Id, md5));
            }
        }
        return (files, folders);
    }

    /// <summary>The checksums the plan needs of local files, read again only where the file changed since.</summary>
    private static async Task<Dictionary<string, string>> Checksums(string root, SyncRules rules, Dictionary<string, SyncFile> local,
        Dictionary<string, SyncFile> remote, PairState state, CancellationToken token)
    {
        var wanted = SyncPlanner.NeedingHash(rules, local, remote, state.Bases);
        // Checksums still valid for a file's size and time are taken from the cache; only the rest
        // are read.
        var (have, toRead) = SyncHashes.Split(wanted, local, state.Hashes);
        foreach (var path in toRead)
        {
            try
            {
                string md5 = await Md5Of(Path.Combine(root, path.Replace('/', '\\')), token).ConfigureAwait(false);
                have[path] = md5;
                state.Hashes[path] = new SyncHashEntry(local[path].Size, local[path].ModifiedUtc, md5);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return have;
    }

    private static async Task<string> Md5Of(string path, CancellationToken token)
    {
        // Sharing for read and write lets files that others have open be hashed.
        await using var stream = new FileStream(NameRules.ExactPath(path)!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16, true);
        // Lowercase hex, the form the stored checksums use.
        return Convert.ToHexString(await MD5.HashDataAsync(stream, token).ConfigureAwait(false)).ToLowerInvariant();
    }

    private static SyncBase Agreed(string localPath, SyncFile there, string? md5)
    {
        var info = new FileInfo(NameRules.ExactPath(localPath)!);
        // The local side is read from disk now. Drive's own checksum is kept when it has one, and
        // the local one otherwise.
        return new SyncBase(info.Length, info.LastWriteTimeUtc, there.Size, there.ModifiedUtc, there.Id ?? "", there.Md5 ?? md5);
    }

    /// <summary>The Drive folder for a path below the pair's, made as needed.</summary>
    private async Task<string> RemoteFolder(string rel, Dictionary<string, string> folders, CancellationToken token)
    {
        // Known folders, the pair's own under "", come from the scan; each folder made is added,
        // so later calls find it.
        if (folders.TryGetValue(rel, out var id)) return id;
        // Missing parents are made first, so a path like "a/b/c" with only "" known makes a, then
        // a/b, then a/b/c.
        string parent = await RemoteFolder(SyncMoves.Parent(rel), folders, token).ConfigureAwait(false);
        var made = await _drive.Client.Create(parent, SyncMoves.Leaf(rel), DriveClient.FolderType, null, token).ConfigureAwait(false);
        return folders[rel] = made.Id;
    }

    /// <summary>
    /// Carries out moves found on one side on the other, so nothing is sent again: a folder that
    /// moved whole is moved as a folder, any other file on its own. How many files moved.
    /// </summary>
    private async Task<int> Move(DriveSyncPair pair, string root, List<SyncMove> moves, Dictionary<string, string> folders,
        Dictionary<string, SyncFile> remote, PairState state, CancellationToken token)
    {
        var client = _drive.Client;
        var done = new HashSet<SyncMove>();
        // Moves that share a whole-folder move are grouped and done as one folder move.
        foreach (var group in moves.Where(m => SyncMoves.FolderOf(m) is not null).GroupBy(m => SyncMoves.FolderOf(m)!.Value))
        {
            var (from, to) = group.Key;
            string localFrom = Path.Combine(root, from.Replace('/', '\\')), localTo = Path.Combine(root, to.Replace('/', '\\'));
            try
            {
                // Moved on Drive: done locally only while the old local folder is there, the new
                // one is not, and Drive no longer has the old path.
                if (group.First().OnDrive && Directory.Exists(localFrom) && !Directory.Exists(localTo) && !folders.ContainsKey(from))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(localTo)!);
                    Directory.Move(localFrom, localTo);
                }
                else if (!group.First().OnDrive && !Directory.Exists(localFrom) && folders.TryGetValue(from, out var folderId) && !folders.ContainsKey(to))
                {
                    string into = await RemoteFolder(SyncMoves.Parent(to), folders, token).ConfigureAwait(false);
                    // The old parent's id, or the pair's folder when the parent was not scanned.
                    string was = folders.GetValueOrDefault(SyncMoves.Parent(from), folders[""]);
                    // Parents change only when the folder goes to another parent; otherwise it is
                    // only renamed.
                    await client.Update(folderId, name: SyncMoves.Leaf(to), addParent: into == was ? null : into,
                        removeParent: into == was ? null : was, token: token).ConfigureAwait(false);
                    folders[to] = folderId;
                }
                else continue;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or DriveClient.DriveStatusException { Transient: false })
            {
                Note(pair.Id, $"{from} could not be moved to {to}: {e.Message.TrimEnd('.')}");
                continue;
            }
            foreach (var move in group)
            {
                state.Bases.Remove(move.From);
                // The base moves to the new path unchanged, so the pass that follows sees nothing
                // new to send.
                state.Bases[move.To] = move.Was;
                done.Add(move);
            }
            Note(pair.Id, $"Moved the folder {from} to {to}" + (group.First().OnDrive ? " here, as it moved on Google Drive" : " on Google Drive, as it moved here"));
        }
        // Moves not done as part of a folder, or whose folder move was skipped or failed, are
        // tried one file at a time.
        foreach (var move in moves.Where(m => !done.Contains(m)))
        {
            try
            {
                if (move.OnDrive)
                {
                    string target = Path.Combine(root, move.To.Replace('/', '\\'));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Move(NameRules.ExactPath(Path.Combine(root, move.From.Replace('/', '\\')))!, NameRules.ExactPath(target)!);
                    Note(pair.Id, $"Moved {move.From} to {move.To} here, as it moved on Google Drive");
                }
                else
                {
                    string into = await RemoteFolder(SyncMoves.Parent(move.To), folders, token).ConfigureAwait(false);
                    string was = folders.GetValueOrDefault(SyncMoves.Parent(move.From), folders[""]);
                    await client.Update(move.Was.RemoteId, name: SyncMoves.Leaf(move.To), addParent: into == was ? null : into,
                        removeParent: into == was ? null : was, token: token).ConfigureAwait(false);
                    Note(pair.Id, $"Moved {move.From} to {move.To} on Google Drive, as it moved here");
                }
                state.Bases.Remove(move.From);
                state.Bases[move.To] = move.Was;
                done.Add(move);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or DriveClient.DriveStatusException { Transient: false })
            {
                Note(pair.Id, $"{move.From} could not be moved to {move.To}: {e.Message.TrimEnd('.')}");
            }
        }
        // Folders left empty here by what moved out of them go too.
        foreach (var move in done.Where(m => m.OnDrive))
            for (string parent = SyncMoves.Parent(move.From); parent.Length > 0; parent = SyncMoves.Parent(parent))
            {
                string dir = Path.Combine(root, parent.Replace('/', '\\'));
                try { if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); else break; }
                catch (IOException) { break; }
            }
        return done.Count;
    }

    /// <summary>Sends a local file up, over the Drive file at its path when there is one, and records both sides.</summary>
    private async Task Upload(DriveSyncPair pair, Run run, PairState state, string root, string rel,
        Dictionary<string, string> folders, Dictionary<string, SyncFile> remote, CancellationToken token, string? asName = null)
    {
        string local = NameRules.ExactPath(Path.Combine(root, rel.Replace('/', '\\')))!;
        // With asName the file goes up under another path as a new Drive file, as for conflict
        // copies; otherwise it replaces the Drive file at its own path when one exists.
        string target = asName ?? rel;
        string parent = await RemoteFolder(SyncMoves.Parent(target), folders, token).ConfigureAwait(false);
        string? replace = asName is null && remote.TryGetValue(rel, out var there) ? there.Id : null;
        var client = _drive.Client;
        var info = new FileInfo(local);
        long length = info.Length;
        DateTime modified = info.LastWriteTimeUtc;
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        var session = await client.StartUpload(replace, parent, SyncMoves.Leaf(target), modified, length, token).ConfigureAwait(false);
        // Other programs may still read the file but not write it while it is sent.
        await using var stream = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, true);
        long held = 0, hashed = 0;
        var live = run.Live;
        live.Begin(rel, true, length, Environment.TickCount64);
        DriveFound done;
        try
        {
            done = await DriveUpload.SendPieces(client, session, stream, length, null, (at, piece, count) =>
            {
                // The checksum covers each byte once, whatever is sent again.
                if (at + count > hashed)
                {
                    int from = (int)(hashed - at);
                    md5.AppendData(piece, from, count - from);
                    hashed = at + count;
                }
            }, received =>
            {
                // Progress is added as the growth in what Drive says it holds.
                live.Add(rel, true, received - held, Environment.TickCount64);
                held = received;
            }, token).ConfigureAwait(false);
        }
        finally
        {
            live.End(rel, Environment.TickCount64);
        }
        string sum = Convert.ToHexString(md5.GetHashAndReset()).ToLowerInvariant();
        // Both sides are recorded from the size and time sent and what Drive returned, with the
        // checksum of the bytes sent.
        state.Bases[target] = new SyncBase(length, modified, done.Size, done.Modified, done.Id, sum);
        // The checksum is cached too, so the next pass does not read the file again.
        state.Hashes[target] = new SyncHashEntry(length, modified, sum);
    }

    /// <summary>
    /// Brings a Drive file down beside where it goes, as a ".partial" file that a later pass
    /// carries on from, then puts it in place with Drive's time, and records both sides.
    /// </summary>
    private async Task Download(DriveSyncPair pair, Run run, PairState state, string path, string rel, SyncFile there,
        CancellationToken token, bool record = true)
    {
        string target = NameRules.ExactPath(path)!;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        string partial = target + ".partial";
        // Any bytes already in the partial file count toward a resume, but only when it was from
        // the same Drive id.
        long had = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        long offset = SyncSpace.ResumeOffset(had, there.Size, state.Partials.GetValueOrDefault(rel) == there.Id);
        // The id is stored before any byte comes, so an interrupted download can be resumed
        // against it.
        state.Partials[rel] = there.Id ?? "";
        var live = run.Live;
        live.Begin(rel, false, there.Size, Environment.TickCount64);
        try
        {
            // A fresh start makes or empties the partial file; a resume opens it as it is.
            await using (var file = new FileStream(partial, offset == 0 ? FileMode.Create : FileMode.Open, FileAccess.Write, FileShare.None, 1 << 16, true))
            {
                // Bytes past the resume point are cut off, so the file holds exactly what counts.
                file.SetLength(offset);
                file.Position = offset;
                // The buffer is at most 4 MiB and at least one byte; a 0-byte file gets a one-byte
                // buffer, the loop never runs, and an empty file is put in place.
                var buffer = new byte[(int)Math.Clamp(there.Size - offset, 1, DownloadPiece)];
                while (offset < there.Size)
                {
                    int got = await _drive.Client.Download(there.Id!, offset, buffer.AsMemory(0, (int)Math.Min(buffer.Length, there.Size - offset)), token).ConfigureAwait(false);
                    if (got <= 0) throw new IOException("Google Drive stopped sending it");
                    await file.WriteAsync(buffer.AsMemory(0, got), token).ConfigureAwait(false);
                    // Progress by the quarter is noted only for files over 64 MiB.
                    if (SyncSpace.QuarterPassed(offset, offset + got, there.Size) is var quarter and > 0 && there.Size > 64L << 20)
                        Note(pair.Id, $"{rel}: {quarter}% down");
                    offset += got;
                    live.Add(rel, false, got, Environment.TickCount64);
                }
            }
            // The finished file replaces whatever is at the target.
            File.Move(partial, target, overwrite: true);
            File.SetLastWriteTimeUtc(target, there.ModifiedUtc);
        }
        finally
        {
            live.End(rel, Environment.TickCount64);
        }
        state.Partials.Remove(rel);
        // Conflict copies brought down under a new name are not recorded here; their upload
        // records them.
        if (record) state.Bases[rel] = Agreed(target, there, there.Md5);
    }

    /// <summary>
    /// A file changed on both sides with both copies kept: the copy that wins keeps the name on
    /// both sides, the other goes on both sides under a "(conflict date)" name.
    /// </summary>
    private async Task KeepBoth(DriveSyncPair pair, Run run, PairState state, string root, SyncAction action,
        Dictionary<string, SyncFile> local, Dictionary<string, SyncFile> remote, Dictionary<string, string> folders, CancellationToken token)
    {
        string rel = action.Path;
        string path = Path.Combine(root, rel.Replace('/', '\\'));
        // The conflict name avoids every path on either side.
        string conflict = SyncPlanner.ConflictName(rel, DateTime.Now, n => local.ContainsKey(n) || remote.ContainsKey(n));
        string conflictPath = Path.Combine(root, conflict.Replace('/', '\\'));
        // Both branches send the conflict copy up under its own name as a new Drive file, so the
        // copy that wins keeps the original Drive file.
        if (action.Kind == SyncActionKind.KeepBothLocalWins)
        {
            // Drive's copy comes down under the conflict name and goes up under it too; this PC's copy replaces Drive's.
            await Download(pair, run, state, conflictPath, conflict, remote[rel], token, record: false).ConfigureAwait(false);
            await Upload(pair, run, state, root, conflict, folders, remote, token, conflict).ConfigureAwait(false);
            await Upload(pair, run, state, root, rel, folders, remote, token).ConfigureAwait(false);
            Note(pair.Id, $"{rel} changed on both sides: this PC's copy was kept, and Google Drive's is {conflict}");
        }
        else
        {
            // This PC's copy is moved to the conflict name and sent up; Drive's comes down in its place.
            File.Move(NameRules.ExactPath(path)!, NameRules.ExactPath(conflictPath)!);
            await Upload(pair, run, state, root, conflict, folders, remote, token, conflict).ConfigureAwait(false);
            await Download(pair, run, state, path, rel, remote[rel], token).ConfigureAwait(false);
            Note(pair.Id, $"{rel} changed on both sides: Google Drive's copy was kept, and this PC's is {conflict}");
        }
    }

    // ---------------------------------------------------------------- keep on Drive only

    /// <summary>Checks a folder of the pair against Drive, then keeps it on Drive only.</summary>
    public async Task<DriveOnlyOutcome> KeepOnDriveOnlyAsync(string pairId, string relative)
    {
        if (PairOf(pairId) is not { } pair) return new(false, "That folder is no longer synced");
        string rel = DriveOnlyFolders.Normal(relative);
        string name = SyncMoves.Leaf(rel);
        string folder = Path.Combine(pair.LocalFolder, rel.Replace('/', '\\'));
        if (!Directory.Exists(NameRules.ExactPath(folder))) return new(false, name + " is not on this PC");
        // A pass first sends up whatever is not there yet.
        await SyncNowAsync(pairId).ConfigureAwait(false);
        var token = _lifetime.Token;
        string rootId = await RemoteRoot(pair, token).ConfigureAwait(false);
        // Drive-only folders are not skipped here, so the folder in question is listed on both
        // sides.
        var rules = SyncRules.For(pair) with { DriveOnly = null };
        var (remote, _) = await ScanRemote(rootId, rules, token).ConfigureAwait(false);
        var local = new Dictionary<string, SyncFile>(SyncNameComparer.Instance);
        Walk(NameRules.ExactPath(folder)!, rel, rules, local, true);
        int missing = 0;
        foreach (var (path, here) in local)
        {
            // Paths and types the pair skips are not required on Drive.
            if (SyncPlanner.IsSkippedPath(path) || rules.SkipsType(path)) continue;
            // A file counts as on Drive when Drive has one at the same path and size, and, when
            // Drive gives a checksum, the local file's checksum matches it.
            bool same = remote.TryGetValue(path, out var there) && there.Size == here.Size
                && (there.Md5 is null || string.Equals(there.Md5, await Md5Of(Path.Combine(pair.LocalFolder, path.Replace('/', '\\')), token).ConfigureAwait(false), StringComparison.OrdinalIgnoreCase));
            if (!same) missing++;
        }
        // The folder stays on the PC while any file differs; nothing is changed.
        if (missing > 0)
            return new(false, $"{name} was kept on this PC: {NameRules.Items(missing, "file")} in it {(missing == 1 ? "is" : "are")} not the same on Google Drive yet");
        Update(pairId, p =>
        {
            // The folder is added to the Drive-only list unless the list already names it.
            if (!DriveOnlyFolders.Names(p.DriveOnlyFolders, rel)) p.DriveOnlyFolders.Add(rel);
        });
        // The list already says Drive only, so a folder not wholly removed is still reported as
        // done.
        try { Directory.Delete(NameRules.ExactPath(folder)!, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new(true, $"{name} is kept on Google Drive only, but some of it could not be removed from this PC: {e.Message.TrimEnd('.')}");
        }
        Note(pairId, "Kept " + rel + " on Google Drive only");
        return new(true, $"{name} is on Google Drive only now, and was removed from this PC");
    }

    /// <summary>Brings a Drive-only folder of the pair back onto the PC.</summary>
    public async Task<DriveOnlyOutcome> PutBackOnPcAsync(string pairId, string relative)
    {
        if (PairOf(pairId) is not { } pair) return new(false, "That folder is no longer synced");
        string rel = DriveOnlyFolders.Normal(relative);
        string name = SyncMoves.Leaf(rel);
        // Only a folder covered by the Drive-only list can be put back.
        if (!DriveOnlyFolders.Covers(pair.DriveOnlyFolders, rel)) return new(false, name + " is on this PC already");
        // The folder's own entry is removed, and so are entries for folders inside it.
        Update(pairId, p => p.DriveOnlyFolders.RemoveAll(f => SyncNameComparer.Instance.Equals(DriveOnlyFolders.Normal(f), rel)
            || DriveOnlyFolders.Covers([rel], f)));
        // Still covered means a folder above it is listed; that one must be put back instead.
        if (DriveOnlyFolders.Covers(PairOf(pairId)!.DriveOnlyFolders, rel))
            return new(false, $"{name} is inside a folder kept on Google Drive only; put that folder back instead");
        // The pass that follows brings the folder down; if it could not, the pair's status is
        // reported.
        await SyncNowAsync(pairId).ConfigureAwait(false);
        bool back = Directory.Exists(NameRules.ExactPath(Path.Combine(pair.LocalFolder, rel.Replace('/', '\\'))));
        Note(pairId, "Put " + rel + " back on this PC");
        return new(back, back ? $"{name} is back on this PC" : $"{name} will come back on this PC at the next sync: {StatusOf(pairId)}");
    }

    // ---------------------------------------------------------------- what a pair keeps

    private void Note(string pairId, string line)
    {
        lock (_stateGate)
        {
            var state = Load(pairId);
            // Each line starts with the local time in a fixed format, whatever the culture.
            state.History.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + line);
            // Only the newest 300 lines are kept.
            if (state.History.Count > HistoryKept) state.History.RemoveRange(0, state.History.Count - HistoryKept);
            Write(pairId, state);
        }
    }

    private void Save(string pairId, PairState state)
    {
        lock (_stateGate)
        {
            // History is added to on its own, so the newest lines on disk are kept.
            state.History = Load(pairId).History;
            Write(pairId, state);
        }
    }

    private static PairState Load(string pairId)
    {
        var state = new PairState();
        try
        {
            string path = StatePath(pairId);
            // A missing or unreadable file gives an empty state, which makes every file look new
            // to the planner.
            if (!File.Exists(path) || JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8)) is not JsonObject json) return state;
            if (json["bases"] is JsonObject bases)
                foreach (var (rel, node) in bases)
                    if (node is JsonObject b)
                        state.Bases[rel] = new SyncBase((long)b["ls"]!, Time(b["lm"]), (long)b["rs"]!, Time(b["rm"]),
                            (string?)b["id"] ?? "", (string?)b["md5"]);
            if (json["hashes"] is JsonObject hashes)
                foreach (var (rel, node) in hashes)
                    if (node is JsonObject h)
                        state.Hashes[rel] = new SyncHashEntry((long)h["size"]!, Time(h["mtime"]), (string?)h["md5"] ?? "");
            if (json["partials"] is JsonObject partials)
                foreach (var (rel, node) in partials) state.Partials[rel] = (string?)node ?? "";
            if (json["history"] is JsonArray history)
                state.History = history.Select(l => (string?)l ?? "").ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
            or InvalidOperationException or FormatException) { }
        return state;
    }

    private static void Write(string pairId, PairState state)
    {
        var bases = new JsonObject();
        foreach (var (rel, b) in state.Bases)
            bases[rel] = new JsonObject
            {
                ["ls"] = b.LocalSize, ["lm"] = b.LocalModifiedUtc.Ticks, ["rs"] = b.RemoteSize,
                ["rm"] = b.RemoteModifiedUtc.Ticks, ["id"] = b.RemoteId, ["md5"] = b.RemoteMd5,
            };
        var hashes = new JsonObject();
        foreach (var (rel, h) in state.Hashes)
            hashes[rel] = new JsonObject { ["size"] = h.Size, ["mtime"] = h.ModifiedUtc.Ticks, ["md5"] = h.Md5 };
        var partials = new JsonObject();
        foreach (var (rel, id) in state.Partials) partials[rel] = id;
        var json = new JsonObject
        {
            ["bases"] = bases, ["hashes"] = hashes, ["partials"] = partials,
            ["history"] = new JsonArray(state.History.Select(l => (JsonNode?)JsonValue.Create(l)).ToArray()),
        };
        try
        {
            Directory.CreateDirectory(StateFolder);
            // Written to a temporary file and then moved over, so the state file is never left
            // half written.
            string path = StatePath(pairId), temp = path + ".tmp";
            File.WriteAllText(temp, json.ToJsonString(), new UTF8Encoding(false));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed save is traced only; the pass goes on with state in memory.
            GoogleDrive.Trace("sync state not saved: " + e.Message);
        }
    }

    /// <summary>
    /// Ticks are always read back as UTC, as Write stored them.
    /// </summary>
    private static DateTime Time(JsonNode? ticks) => new((long)ticks!, DateTimeKind.Utc);
}
