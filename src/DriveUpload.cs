namespace ExplorerNative;

/// <summary>
/// Files and folders from the PC sent up to a Drive folder through the API, with the paste's
/// choice for names already there. A move removes each original once it is up.
/// </summary>
internal sealed class DriveUpload
{
    /// <summary>How much goes up in one request of a resumable upload (a multiple of 256 KB).</summary>
    internal static int PieceBytes { get; set; } = 8 * 1024 * 1024;

    private readonly GoogleDrive _drive;
    private readonly string _destination;
    private readonly bool _move;
    private readonly PasteConflictPolicy _conflicts;
    private readonly Action<UploadTally> _report;
    private readonly List<string> _errors = new();

    public DriveUpload(GoogleDrive drive, string destination, bool move, PasteConflictPolicy conflicts,
        Action<UploadTally> report)
    {
        _drive = drive;
        _destination = destination;
        _move = move;
        _conflicts = conflicts;
        _report = report;
    }

    /// <summary>The switch the upload waits on while paused.</summary>
    public TransferPause? Pause { get; set; }

    /// <summary>Files that went up.</summary>
    public int FilesUploaded { get; private set; }

    /// <summary>One line for each item that could not go up.</summary>
    public IReadOnlyList<string> Errors => _errors;

    /// <summary>What became of names that were already there.</summary>
    public ConflictOutcomes Collisions { get; private set; } = ConflictOutcomes.None;

    /// <summary>Walks the chosen paths into the files to send and the folders to make.</summary>
    /// <remarks>Folders are given relative to the destination ("Photos", "Photos\2024"), parents
    /// before what is in them, and each file names the folder it goes in ("" for the destination
    /// itself).</remarks>
    public static UploadWork Survey(string[] paths)
    {
        var files = new List<UploadFile>();
        var folders = new List<string>();
        var sources = new List<string>();
        var names = new List<string>();
        var unreadable = new List<string>();
        long total = 0;

        void Walk(string folder, string relative)
        {
            folders.Add(relative);
            IEnumerable<string> inside;
            try { inside = Directory.EnumerateFileSystemEntries(NameRules.ExactPath(folder)!).ToList(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                unreadable.Add(folder + ": " + e.Message);
                return;
            }
            foreach (var entry in inside.Order(StringComparer.OrdinalIgnoreCase))
            {
                string name = Path.GetFileName(entry);
                string shown = Path.Combine(folder, name);
                try
                {
                    var attributes = File.GetAttributes(entry);
                    // A link to somewhere else is not walked into, so a loop cannot run forever.
                    if ((attributes & FileAttributes.Directory) != 0)
                    {
                        if ((attributes & FileAttributes.ReparsePoint) == 0) Walk(shown, Path.Combine(relative, name));
                        continue;
                    }
                    long size = new FileInfo(entry).Length;
                    files.Add(new UploadFile(shown, relative, size));
                    total += size;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    unreadable.Add(shown + ": " + e.Message);
                }
            }
        }

        foreach (var path in paths)
        {
            string trimmed = path.TrimEnd('\\', '/');
            string name = Path.GetFileName(trimmed);
            if (name.Length == 0) continue;
            string exact = NameRules.ExactPath(trimmed)!;
            if (Directory.Exists(exact))
            {
                sources.Add(trimmed);
                names.Add(name);
                Walk(trimmed, name);
            }
            else if (File.Exists(exact))
            {
                long size = new FileInfo(exact).Length;
                files.Add(new UploadFile(trimmed, "", size));
                names.Add(name);
                total += size;
            }
            else unreadable.Add(trimmed + ": it is not there");
        }
        return new UploadWork(files, folders, sources, total) { SourceNames = names, Unreadable = unreadable };
    }

    /// <summary>Sends the work up, reporting as it goes.</summary>
    public async Task Run(UploadWork work, CancellationToken token)
    {
        _drive.BeginSending();
        try { await RunCore(work, token).ConfigureAwait(false); }
        finally
        {
            _drive.EndSending();
            _drive.Forget(_destination);
        }
    }

    private async Task RunCore(UploadWork work, CancellationToken token)
    {
        foreach (var problem in work.Unreadable) _errors.Add(problem);
        string destinationId = await _drive.ResolveId(_destination, token).ConfigureAwait(false)
            ?? throw new DirectoryNotFoundException("Google Drive could not find " + _destination);
        var log = new ConflictLog();

        // What each chosen item is called here, or null when it is left out; a folder chosen
        // may go into a folder already there (a merge), whose id is then known.
        _drive.Forget(_destination);
        var taken = _drive.NamesIn(_destination) ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var landing = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        var folderIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var replacing = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var merged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in work.SourceNames ?? [])
        {
            bool folder = work.Folders.Contains(name, StringComparer.OrdinalIgnoreCase);
            string target = Path.Combine(_destination, name);
            if (!taken.Contains(DriveMount.Sanitise(name)))
            {
                landing[name] = name;
                taken.Add(DriveMount.Sanitise(name));
                continue;
            }
            var there = await _drive.FindAsync(target, token).ConfigureAwait(false);
            bool folderThere = there?.IsFolder ?? false;
            switch (_conflicts)
            {
                case PasteConflictPolicy.Skip:
                    landing[name] = null;
                    log.Skipped(target);
                    break;
                case PasteConflictPolicy.FillGaps when folder && folderThere:
                case PasteConflictPolicy.Overwrite when folder && folderThere:
                    landing[name] = name;
                    folderIds[name] = there!.Id;
                    merged.Add(name);
                    break;
                case PasteConflictPolicy.FillGaps:
                    landing[name] = null;
                    log.Skipped(target);
                    break;
                case PasteConflictPolicy.Overwrite when folder != folderThere:
                    landing[name] = null;
                    _errors.Add(name + ": a " + (folderThere ? "folder" : "file") + " of that name is already there");
                    break;
                case PasteConflictPolicy.Overwrite:
                    landing[name] = name;
                    if (there is { Id.Length: > 0 }) replacing[name] = there.Id;
                    log.Overwritten(target);
                    break;
                default:
                    string renamed = NameRules.UniqueAmong(DriveMount.RoomForNumber(name), n => taken.Contains(DriveMount.Sanitise(n)), folder);
                    landing[name] = renamed;
                    taken.Add(DriveMount.Sanitise(renamed));
                    log.Renamed(Path.Combine(_destination, renamed));
                    break;
            }
        }

        // The folder a relative path lands in, with the chosen item's new name put in.
        string? Landed(string relative)
        {
            if (relative.Length == 0) return "";
            int slash = relative.IndexOf('\\');
            string top = slash < 0 ? relative : relative[..slash];
            if (!landing.TryGetValue(top, out var name) || name is null) return null;
            return slash < 0 ? name : name + relative[slash..];
        }

        var filesByFolder = work.Files.ToLookup(f => f.RelativeFolder, StringComparer.OrdinalIgnoreCase);
        var failedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long bytesDone = 0;
        int filesDone = 0;
        long bytesTotal = work.TotalBytes;
        void Report(string current, long extra = 0) =>
            _report(new UploadTally(bytesDone + extra, bytesTotal, filesDone, work.Files.Count, current));

        // Folders first, each before what is in it; a folder merged into one already there is not made again.
        foreach (var relative in work.Folders)
        {
            token.ThrowIfCancellationRequested();
            if (Landed(relative) is not { } landed) continue;
            if (folderIds.ContainsKey(landed)) continue;
            string parentRelative = Path.GetDirectoryName(landed) ?? "";
            string parentId = parentRelative.Length == 0 ? destinationId
                : folderIds.TryGetValue(parentRelative, out var p) ? p : "";
            if (parentId.Length == 0) { failedFolders.Add(relative); continue; }
            string leaf = Path.GetFileName(landed);
            try
            {
                // Inside a merged folder, a folder of the same name already there is gone into.
                DriveFound? existing = null;
                if (merged.Contains(landed.Split('\\')[0]) && parentRelative.Length > 0)
                    existing = (await _drive.Client.Children(parentId, false, token).ConfigureAwait(false))
                        .FirstOrDefault(c => c.IsFolder && string.Equals(c.Name, leaf, StringComparison.OrdinalIgnoreCase));
                existing ??= await _drive.Client.Create(parentId, leaf, DriveClient.FolderType, null, token).ConfigureAwait(false);
                folderIds[landed] = existing.Id;
            }
            catch (Exception e) when (e is DriveClient.DriveStatusException or DriveClient.UnknownIfLandedException)
            {
                failedFolders.Add(relative);
                _errors.Add(relative + ": " + e.Message);
            }
        }

        var sentFrom = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in filesByFolder)
        {
            string? landedFolder = Landed(group.Key);
            foreach (var file in group)
            {
                token.ThrowIfCancellationRequested();
                if (Pause is { } pause) await pause.WaitAsync(token).ConfigureAwait(false);
                string fileName = Path.GetFileName(file.LocalPath);
                string name = group.Key.Length == 0 ? landing.GetValueOrDefault(fileName) ?? "" : fileName;
                if (group.Key.Length == 0 && landing.GetValueOrDefault(fileName) is null)
                {
                    // Left out by the choice for a name already there.
                    bytesTotal -= file.Size;
                    continue;
                }
                if (landedFolder is null || failedFolders.Contains(group.Key))
                {
                    bytesTotal -= file.Size;
                    if (landedFolder is not null) _errors.Add(Path.Combine(group.Key, fileName) + ": its folder could not be made");
                    continue;
                }
                string parentId = landedFolder.Length == 0 ? destinationId : folderIds[landedFolder];
                Report(file.LocalPath);
                try
                {
                    string? replaceId = group.Key.Length == 0 ? replacing.GetValueOrDefault(fileName) : null;
                    if (replaceId is null && group.Key.Length > 0 && merged.Contains(landedFolder.Split('\\')[0]))
                    {
                        // In a merged folder a file already there is replaced, or left alone for
                        // "fill the gaps".
                        var there = (await _drive.Client.Children(parentId, false, token).ConfigureAwait(false))
                            .FirstOrDefault(c => !c.IsFolder && string.Equals(c.Name, fileName, StringComparison.OrdinalIgnoreCase));
                        string shown = Path.Combine(_destination, landedFolder, fileName);
                        if (there is not null && _conflicts == PasteConflictPolicy.FillGaps)
                        {
                            log.Skipped(shown);
                            bytesTotal -= file.Size;
                            continue;
                        }
                        if (there is not null)
                        {
                            replaceId = there.Id;
                            log.Overwritten(shown);
                        }
                    }
                    await SendFile(file, parentId, name, replaceId, sent => Report(file.LocalPath, sent), token).ConfigureAwait(false);
                    bytesDone += file.Size;
                    filesDone++;
                    FilesUploaded++;
                    if (_move)
                    {
                        File.Delete(NameRules.ExactPath(file.LocalPath)!);
                        if (group.Key.Length > 0) sentFrom.Add(group.Key);
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (DriveQuotaException) { throw; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException
                    or DriveClient.DriveStatusException or DriveClient.UnknownIfLandedException)
                {
                    _errors.Add(Path.Combine(group.Key, fileName) + ": " + e.Message);
                    bytesTotal -= file.Size;
                }
                Report("");
            }
        }

        // A moved folder goes once everything in it went up: the emptied folders are removed,
        // deepest first, and one still holding something stays.
        if (_move)
            foreach (var source in work.SourceFolders)
            {
                string name = Path.GetFileName(source);
                if (landing.GetValueOrDefault(name) is null) continue;
                foreach (var inner in Directory.EnumerateDirectories(NameRules.ExactPath(source)!, "*", SearchOption.AllDirectories)
                             .Append(NameRules.ExactPath(source)!).OrderByDescending(d => d.Length).ToList())
                {
                    try { if (!Directory.EnumerateFileSystemEntries(inner).Any()) Directory.Delete(inner); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                }
            }
        Collisions = log.Snapshot();
    }

    /// <summary>
    /// Sends one file through a resumable upload, a piece at a time. A piece cut off on the way
    /// is not sent again whole: Drive is asked how much it kept, and the file goes on from there.
    /// </summary>
    internal async Task SendFile(UploadFile file, string parentId, string name, string? replaceId,
        Action<long> progress, CancellationToken token)
    {
        string local = NameRules.ExactPath(file.LocalPath)!;
        await using var stream = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.Asynchronous);
        long length = stream.Length;
        DateTime modified = File.GetLastWriteTimeUtc(local);
        var session = await _drive.Client.StartUpload(replaceId, parentId, name, modified, length, token).ConfigureAwait(false);
        await SendPieces(_drive.Client, session, stream, length,
            () => Pause is { } pause ? pause.WaitAsync(token) : Task.CompletedTask, null, progress, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a stream through an upload session a piece at a time and gives back the file Drive
    /// made. A piece cut off on the way is not sent again whole: Drive is asked how much it kept,
    /// and the stream goes on from there. Each piece read is shown to <paramref name="read"/> with
    /// where it starts, before it goes; <paramref name="progress"/> hears how much Drive holds.
    /// </summary>
    internal static async Task<DriveFound> SendPieces(DriveClient client, Uri session, Stream stream, long length,
        Func<Task>? waitTurn, Action<long, byte[], int>? read, Action<long> progress, CancellationToken token)
    {
        // A file that fits in one piece goes in one request, with a buffer no bigger than itself.
        var buffer = new byte[(int)Math.Clamp(length, 1, Math.Max(256 * 1024, PieceBytes))];
        long sent = 0;
        int stalls = 0;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            if (waitTurn is not null) await waitTurn().ConfigureAwait(false);
            stream.Position = sent;
            int count = 0;
            while (count < buffer.Length)
            {
                int got = await stream.ReadAsync(buffer.AsMemory(count), token).ConfigureAwait(false);
                if (got <= 0) break;
                count += got;
            }
            read?.Invoke(sent, buffer, count);
            bool last = sent + count >= length;
            var (received, done) = await client.PutPiece(session, sent, buffer.AsMemory(0, count), last ? length : null, token).ConfigureAwait(false);
            if (received > sent) progress(received);
            if (done is not null) return done;
            if (received <= sent)
            {
                // Nothing more arrived: after a few of these the connection is given up on.
                if (++stalls > 5) throw new IOException("Google Drive stopped taking the file");
                await Task.Delay(TimeSpan.FromSeconds(stalls), token).ConfigureAwait(false);
            }
            else stalls = 0;
            sent = received;
            if (last && received >= length)
            {
                // Everything is there but the answer was lost: Drive is asked for the file.
                var (_, finished) = await client.Probe(session, length, token).ConfigureAwait(false);
                if (finished is not null) return finished;
            }
        }
    }
}
