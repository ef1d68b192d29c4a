/*
 * Packs files and folders into archives and unpacks archives into folders. Zip is handled by
 * System.IO.Compression, tar (optionally gzip-compressed) by System.Formats.Tar, and every other
 * format by the Windows tar.exe run as a child process. Extraction reads the entries first to size
 * the job, writes each safe, wanted entry through a placement callback in ExtractEntries, and
 * stages the output in a hidden folder; top-level items are then moved into the destination under
 * the chosen conflict policy. Compression gathers the file list first, then writes a ".partial"
 * file that takes the real name only once it is complete. SafeTarget screens each entry name
 * before anything is written.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace ExplorerNative;

/// <summary>
/// Writes and extracts archives, each format through the engine its record names: Zip in
/// process, Tar in process with its compression, and the rest through the system's tar.
/// </summary>
internal static class ArchiveEngine
{
    /// <summary>How many entries are compressed or extracted at once: compressing keeps a
    /// processor busy, so one each.</summary>
    public static int RecommendedThreads => Math.Max(1, Environment.ProcessorCount);

    /// <summary>
    /// Where an inner path lands under root, or null when it lands outside root or nowhere.
    /// <paramref name="target"/> is where it would land, and null when it names nothing at all.
    /// </summary>
    public static string? SafeTarget(string root, string inner, out string? target)
    {
        // target stays null unless the name resolves to a real path, so a caller can tell an empty
        // or unusable name (null target) from one that escapes root (target set).
        target = null;
        var name = ExtractionRules.Normalise(inner);
        if (name.Length == 0) return null;
        // Root is made absolute and stripped of a trailing separator so both comparisons below see
        // one spelling: "D:\out\" and "D:\out" both become "D:\out".
        var rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        string full;
        // Forward slashes become backslashes before combining, and GetFullPath then collapses any
        // ".." segments, so the result is where the entry would really land. A name Windows cannot
        // parse as a path drops the entry instead of throwing.
        try { full = Path.GetFullPath(Path.Combine(rootFull, name.Replace('/', '\\'))); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        // "a/.." is the folder itself: no item at all.
        if (string.Equals(Path.TrimEndingDirectorySeparator(full), rootFull, StringComparison.OrdinalIgnoreCase)) return null;
        // Target is set before the containment test, so the caller can report an escaping entry
        // together with where it would have gone.
        target = full;
        // The appended separator keeps out siblings that share a prefix: for root "D:\out", the
        // path "D:\outside\x" fails this test even though it starts with "D:\out".
        if (!full.StartsWith(rootFull + "\\", StringComparison.OrdinalIgnoreCase)) return null;
        // A name Windows cannot store, or would read as another (a device, a trailing dot or
        // space), is as unsafe as one that leaves the folder.
        foreach (var part in name.Split('/'))
        {
            // Where ".." parts lead was already judged from the full path, so only real name parts
            // are checked one by one.
            if (part == "..") continue;
            if (NameRules.DescribeBadName(part) is not null) return null;
            // Each part is placed under a drive root and handed to ExactPath; if the spelling that
            // comes back differs in any way, the entry is refused.
            var probe = @"C:\" + part;
            if (!string.Equals(NameRules.ExactPath(probe), probe, StringComparison.Ordinal)) return null;
        }
        // Only a path that lies inside root and is made entirely of accepted name parts gets this
        // far.
        return full;
    }

    public static Task<ArchiveResult> CompressAsync(string[] paths, string archivePath, ArchiveFormat format,
        ArchiveLevel level, int threads, IProgress<TransferProgress> progress, CancellationToken token) =>
        ArchiveWorkers.RunLong(() => Compress(paths, archivePath, format, level, progress, token));

    /// <summary>Extracts the whole archive into destination. Under <see cref="PasteConflictPolicy.Ask"/>
    /// the clashing names are handed to <paramref name="ask"/>, from a worker thread.</summary>
    public static Task<ArchiveResult> ExtractAsync(string archivePath, string destination, PasteConflictPolicy policy,
        Func<IReadOnlyList<string>, FileOperations.ConflictChoice> ask, int threads,
        IProgress<TransferProgress> progress, CancellationToken token) =>
        ArchiveWorkers.RunLong(() => Extract(archivePath, destination, policy, ask, progress, token));

    // ---- reading ------------------------------------------------------------------------------

    /// <summary>The archive's entries as its reader gives them, and the name of the reader. A
    /// read that breaks part way gives what came before, with damaged set.</summary>
    internal static (List<ArchiveEntryInfo> Entries, string Tree, bool Damaged) List(string archivePath, ArchiveFormat format, CancellationToken token)
    {
        // The list is filled as the reader goes, so if the reader throws midway, the damage
        // handler below can still return the entries already seen.
        var entries = new List<ArchiveEntryInfo>();
        var damaged = false;
        string tree;
        try
        {
            // tree names the reader that produced the listing and goes back to the caller; on
            // damage it is replaced by the format's name.
            switch (format.Engine)
            {
                case ArchiveEngineKind.Zip:
                    tree = "zip";
                    using (var zip = ZipFile.OpenRead(archivePath))
                        foreach (var e in zip.Entries)
                        {
                            token.ThrowIfCancellationRequested();
                            // A zip entry whose name ends in a slash or backslash is taken as a
                            // folder; Length is its uncompressed size.
                            entries.Add(new ArchiveEntryInfo(e.FullName, e.FullName.EndsWith('/') || e.FullName.EndsWith('\\'),
                                e.Length, e.LastWriteTime.LocalDateTime));
                        }
                    break;
                // A single-file gzip has no entry list, so one entry is built from the archive's
                // base name, the size from the gzip trailer, and the archive file's own
                // modification time.
                case ArchiveEngineKind.Tar when format.SingleFile:
                    tree = "gzip";
                    entries.Add(new ArchiveEntryInfo(ArchiveFormats.BaseName(archivePath), false, GzipLength(archivePath),
                        File.GetLastWriteTime(archivePath)));
                    break;
                case ArchiveEngineKind.Tar:
                    // Only the id "tar" is read without decompression; ReadTar reads every other
                    // tar id through gzip, hence "tar, gzip".
                    tree = format.Id == "tar" ? "tar" : "tar, gzip";
                    ReadTar(archivePath, format, token, (entry, _) =>
                    {
                        // The handler always returns true, so the walk covers every entry; a
                        // listing needs no data, so the stream argument is ignored.
                        entries.Add(new ArchiveEntryInfo(entry.Name, entry.EntryType == TarEntryType.Directory,
                            entry.Length, entry.ModificationTime.LocalDateTime));
                        return true;
                    });
                    break;
                default:
                    tree = format.Name;
                    // Formats outside the two in-process engines are listed by running tar.exe.
                    entries.AddRange(BsdTar.List(archivePath, token));
                    break;
            }
        }
        catch (Exception e) when (entries.Count > 0 && e is InvalidDataException or EndOfStreamException or IOException or FormatException)
        {
            // This handler runs only for read errors after at least one entry was listed. A
            // failure with nothing read fails the filter and propagates to the caller.
            damaged = true;
            tree = format.Name;
        }
        return (entries, tree, damaged);
    }

    // Walks a tar, or a gzip-compressed one, handing each entry over while its data can be read;
    // the walk stops when the handler says so.
    private static void ReadTar(string archivePath, ArchiveFormat format, CancellationToken token,
        Func<TarEntry, Stream?, bool> each)
    {
        // Only the exact id "tar" is read raw; any other id gets a GZipStream over the file, so
        // this walk handles plain and gzip-compressed tar only.
        using var file = File.OpenRead(archivePath);
        using Stream data = format.Id == "tar" ? file : new GZipStream(file, System.IO.Compression.CompressionMode.Decompress);
        using var reader = new TarReader(data);
        TarEntry? entry;
        // GetNextEntry returns null at the end of the archive. An entry's DataStream is usable
        // only until the next call, so the handler must finish with the data before it returns.
        while ((entry = reader.GetNextEntry()) is not null)
        {
            token.ThrowIfCancellationRequested();
            // Global extended attribute headers describe the entries that follow and are not items
            // themselves, so they never reach the handler.
            if (entry.EntryType is TarEntryType.GlobalExtendedAttributes) continue;
            // Returning false from the handler ends the walk at once, and the rest of the archive
            // is not read.
            if (!each(entry, entry.DataStream)) return;
        }
    }

    // A gzip file says how long its contents are, modulo 4 GB, in its last four bytes.
    private static long GzipLength(string path)
    {
        using var file = File.OpenRead(path);
        // 18 bytes is the smallest complete gzip file: a 10-byte header plus an 8-byte trailer.
        // Anything shorter reports 0 instead of seeking before the start.
        if (file.Length < 18) return 0;
        file.Seek(-4, SeekOrigin.End);
        var tail = new byte[4];
        // The last four bytes give the uncompressed length modulo 2^32, so a 5 GiB body reads back
        // as 1 GiB.
        file.ReadExactly(tail);
        return BitConverter.ToUInt32(tail);
    }

    /// <summary>
    /// Extracts the entries that <paramref name="place"/> gives a target for, each to its
    /// target; returns how many files came out. Entries whose name is unsafe never reach
    /// <paramref name="place"/>.
    /// </summary>
    internal static int ExtractEntries(string archivePath, ArchiveFormat format, Func<string, bool, string?> place,
        IProgress<TransferProgress>? progress, long bytesTotal, List<string> errors, CancellationToken token)
    {
        // clock, done and files are captured by the two local functions below and by the tar
        // callback, so all progress reports share one running count.
        var clock = Stopwatch.StartNew();
        long done = 0;
        int files = 0;
        // sink serves only as a root for SafeTarget to test names against; this method writes
        // nothing under it, and the real location comes from place.
        var sink = Path.Combine(Path.GetTempPath(), "archive-fence");

        // Null when the entry is unsafe or not wanted; folders are made as they come.
        string? Target(string name, bool folder)
        {
            // SafeTarget runs before place, so place never sees an unsafe name. Only an escaping
            // name (landing set) is reported; an empty name, or one that resolves to the root
            // itself, is dropped silently.
            if (SafeTarget(sink, name, out var landing) is null)
            {
                if (landing is not null) errors.Add(name + ": it would land outside the folder, so it was left out");
                return null;
            }
            // place receives the normalised inner name and decides the target; null means the
            // caller does not want this entry.
            var inner = ExtractionRules.Normalise(name);
            var target = place(inner, folder);
            if (target is null) return null;
            // Folders are created here and return null, so no write follows for them. For a file,
            // its parent folder is created so the output stream can be opened.
            if (folder) { Directory.CreateDirectory(target); return null; }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            return target;
        }

        void Write(Stream from, string target, long length, DateTime modified, string name)
        {
            // Progress goes out before each file, carrying the bytes done so far. Speed is bytes
            // over elapsed seconds and stays 0 until half a second has passed: 2 MB done after 1 s
            // gives 2 MB/s.
            progress?.Report(new TransferProgress(done, bytesTotal, files, 0, name, clock.Elapsed.TotalSeconds > 0.5 ? done / clock.Elapsed.TotalSeconds : 0, clock.Elapsed));
            try
            {
                // FileMode.Create replaces any file already at the target. The stream is closed
                // before the timestamp is set, so the time is applied to a finished file.
                using (var to = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                    Copy(from, to, token, n => done += n);
                // A default time leaves the file with the time it was written.
                if (modified != default) File.SetLastWriteTime(target, modified);
                // files counts only files that were written completely.
                files++;
            }
            catch (Exception e) when (e is not OperationCanceledException && e is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                // A failed write deletes the partial file, records the reason and moves on to the
                // next entry. Cancellation is excluded from the filter and propagates.
                TryDelete(target);
                errors.Add(name + ": " + e.Message);
            }
        }

        switch (format.Engine)
        {
            case ArchiveEngineKind.Zip:
                using (var zip = ZipFile.OpenRead(archivePath))
                {
                    // ZipArchive cannot read encrypted entries, so an archive with any such entry
                    // is handed whole to the tar.exe path below, which can ask for a password.
                    // goto leaves the using block, so zip is disposed first.
                    if (zip.Entries.Any(e => e.IsEncrypted)) goto default;
                    foreach (var e in zip.Entries)
                    {
                        token.ThrowIfCancellationRequested();
                        var folder = e.FullName.EndsWith('/') || e.FullName.EndsWith('\\');
                        // An entry that is unsafe, unwanted or a folder gives no target and is
                        // skipped here.
                        if (Target(e.FullName, folder) is not { } target) continue;
                        using var from = e.Open();
                        // The entry's uncompressed length and local write time travel with it; its
                        // full name is what errors and progress show.
                        Write(from, target, e.Length, e.LastWriteTime.LocalDateTime, e.FullName);
                    }
                }
                break;
            case ArchiveEngineKind.Tar when format.SingleFile:
                // The single file is named after the archive's base name and takes the archive
                // file's modification time.
                if (Target(ArchiveFormats.BaseName(archivePath), false) is { } single)
                {
                    using var file = File.OpenRead(archivePath);
                    using var from = new GZipStream(file, System.IO.Compression.CompressionMode.Decompress);
                    Write(from, single, 0, File.GetLastWriteTime(archivePath), ArchiveFormats.BaseName(archivePath));
                }
                break;
            case ArchiveEngineKind.Tar:
                ReadTar(archivePath, format, token, (entry, data) =>
                {
                    var folder = entry.EntryType == TarEntryType.Directory;
                    // Only folders and regular or contiguous files are extracted. Links, devices
                    // and FIFOs are reported and skipped, and the walk continues.
                    if (!folder && entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile or TarEntryType.ContiguousFile))
                    {
                        // Links and devices are not files to extract.
                        errors.Add(entry.Name + ": a link, so it was left out");
                        return true;
                    }
                    if (Target(entry.Name, folder) is { } target)
                        Write(data ?? Stream.Null, target, entry.Length, entry.ModificationTime.LocalDateTime, entry.Name);
                    return true;
                });
                break;
            default:
                // tar.exe handles the remaining formats and encrypted zips; it applies place
                // itself and returns how many files it moved into place.
                files += BsdTar.Extract(archivePath, place, progress, bytesTotal, errors, token);
                break;
        }
        // A final report marks the job complete, with done set to bytesTotal whatever the entries
        // actually added up to.
        progress?.Report(new TransferProgress(bytesTotal, bytesTotal, files, files, "", 0, clock.Elapsed));
        return files;
    }

    // ---- extracting a whole archive -------------------------------------------------------------

    private static ArchiveResult Extract(string archivePath, string destination, PasteConflictPolicy policy,
        Func<IReadOnlyList<string>, FileOperations.ConflictChoice> ask, IProgress<TransferProgress> progress,
        CancellationToken token)
    {
        // ArchiveFormats.Identify is tried first and FromName on the file name second; a file
        // matching neither is refused before anything is created.
        var format = ArchiveFormats.Identify(archivePath) ?? ArchiveFormats.FromName(archivePath)
            ?? throw new InvalidDataException("it is not an archive this program can open");
        var errors = new List<string>();
        // A status-only report goes out while the archive is being listed, before any byte counts
        // exist.
        progress.Report(new TransferProgress(0, 0, 0, 0, "Reading " + Path.GetFileName(archivePath), 0, TimeSpan.Zero, ItemIsStatus: true));
        // Listing first gives the byte total for progress. A damaged listing still goes ahead and
        // is reported as damage at the end.
        var (entries, _, damaged) = List(archivePath, format, token);
        // Only file sizes are counted, and negative sizes count as zero.
        var total = entries.Where(e => !e.IsDirectory).Sum(e => Math.Max(0, e.Size));
        Directory.CreateDirectory(destination);
        // Everything comes out into a hidden folder beside where it goes, and is moved into place
        // afterwards: a half-done extraction never mixes with what is there, and the question
        // about clashes is asked once, of whole items.
        var staging = Path.Combine(destination, ".extracting-" + Guid.NewGuid().ToString("N")[..8]);
        // Eight hex digits from a new Guid give each run its own staging folder name.
        Directory.CreateDirectory(staging);
        // Directory is included alongside Hidden because SetAttributes replaces the whole
        // attribute set.
        File.SetAttributes(staging, FileAttributes.Directory | FileAttributes.Hidden);
        try
        {
            int files;
            try
            {
                // Each entry goes to its inner path inside staging, so clashes with the
                // destination only come up later, in Place.
                files = ExtractEntries(archivePath, format, (inner, _) => Path.Combine(staging, inner.Replace('/', '\\')),
                    progress, total, errors, token);
            }
            catch (OperationCanceledException e) when (e is not ArchivePasswords.Declined)
            {
                // A cancelled extraction reports nothing done, and the outer finally removes
                // staging. ArchivePasswords.Declined is excluded from this filter, so a declined
                // password escapes Extract instead of being reported as a cancel.
                return new ArchiveResult(0, 0, true, errors);
            }
            catch (Exception e) when (e is InvalidDataException or EndOfStreamException or IOException)
            {
                // A read failure part way keeps what was extracted: the file count is whatever
                // reached staging, and placing carries on with it.
                errors.Add("The archive is damaged: " + e.Message);
                files = Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories).Count();
            }
            // damaged comes from the earlier listing, separate from a failure during extraction,
            // so both messages can appear.
            if (damaged) errors.Add("The archive is damaged, so not all of it could be read.");
            var log = new ConflictLog();
            // Only the top-level items of staging are compared and placed; their contents move
            // with them.
            var top = Directory.EnumerateFileSystemEntries(staging).ToList();
            var clashing = top.Where(t => Exists(Path.Combine(destination, Path.GetFileName(t)))).ToList();
            // The question is asked once for all clashing names, and the one answer applies to
            // every item.
            if (policy == PasteConflictPolicy.Ask && clashing.Count > 0)
            {
                var choice = ask(clashing.Select(Path.GetFileName).ToList()!);
                if (choice == FileOperations.ConflictChoice.Cancel) return new ArchiveResult(0, 0, true, errors);
                // Overwrite, Skip and FillGaps map to the policies of the same name; any other
                // answer except Cancel renames.
                policy = choice switch
                {
                    FileOperations.ConflictChoice.Overwrite => PasteConflictPolicy.Overwrite,
                    FileOperations.ConflictChoice.Skip => PasteConflictPolicy.Skip,
                    FileOperations.ConflictChoice.FillGaps => PasteConflictPolicy.FillGaps,
                    _ => PasteConflictPolicy.AutoRename,
                };
            }
            else if (policy == PasteConflictPolicy.Ask) policy = PasteConflictPolicy.AutoRename;
            // Items move one at a time. A cancel between items leaves what was already placed in
            // the destination, and the finally deletes the rest.
            foreach (var item in top)
            {
                token.ThrowIfCancellationRequested();
                Place(item, Path.Combine(destination, Path.GetFileName(item)), policy, log, errors);
            }
            var conflicts = log.Snapshot();
            // The error count includes every collected message, damage notes among them. A
            // conflict summary is attached only when some conflict was logged.
            return new ArchiveResult(files, errors.Count, false, errors, 0, null, conflicts.Total > 0 ? conflicts : null);
        }
        catch (OperationCanceledException e) when (e is not ArchivePasswords.Declined)
        {
            return new ArchiveResult(0, 0, true, errors);
        }
        finally
        {
            // Items already moved out are gone from staging, so this deletes only what was skipped
            // or never placed. A failure to delete is ignored.
            try { Directory.Delete(staging, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    // Moves one extracted item to where it belongs, as the conflict choice says.
    private static void Place(string item, string target, PasteConflictPolicy policy, ConflictLog log, List<string> errors)
    {
        // The item's type is read before any move, because it decides both how the item moves and
        // whether it can merge.
        var folder = Directory.Exists(item);
        if (!Exists(target))
        {
            // With nothing at the target, the item moves there whatever the policy.
            Move(item, target, folder);
            return;
        }
        var thereIsFolder = Directory.Exists(target);
        var name = Path.GetFileName(target);
        switch (policy)
        {
            case PasteConflictPolicy.Skip:
                log.Skipped(target);
                return;
            case PasteConflictPolicy.AutoRename:
                // UniqueName picks a free name next to the target, and the rename is logged under
                // that new name.
                var free = FileOperations.UniqueName(target, folder: folder);
                Move(item, free, folder);
                log.Renamed(free);
                return;
            // FillGaps merges a folder into a folder. Each inner item with no counterpart moves
            // in, and each inner folder recurses so its own gaps get filled. An inner file whose
            // name is already taken stays in staging.
            case PasteConflictPolicy.FillGaps when folder && thereIsFolder:
                foreach (var inner in Directory.EnumerateFileSystemEntries(item))
                    if (!Exists(Path.Combine(target, Path.GetFileName(inner))) || Directory.Exists(inner))
                        Place(inner, Path.Combine(target, Path.GetFileName(inner)), policy, log, errors);
                return;
            // Under FillGaps, any other pairing keeps the existing item and skips the new one.
            case PasteConflictPolicy.FillGaps:
                log.Skipped(target);
                return;
            default:
                // The default case overwrites. A file cannot replace a folder or the other way
                // round, so a type mismatch is only reported.
                if (folder != thereIsFolder)
                {
                    errors.Add(name + ": a " + (thereIsFolder ? "folder" : "file") + " of that name is already there");
                    return;
                }
                // A folder merge is logged once, as one overwrite of the folder, not once per
                // inner item.
                if (folder)
                {
                    // Folders merge, and what is inside replaces what is there.
                    foreach (var inner in Directory.EnumerateFileSystemEntries(item))
                        PlaceQuietly(inner, Path.Combine(target, Path.GetFileName(inner)), errors);
                }
                else
                {
                    // A file replaces the existing file in a single move. On failure the reason is
                    // recorded and nothing is logged.
                    try { File.Move(item, target, overwrite: true); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { errors.Add(name + ": " + e.Message); return; }
                }
                log.Overwritten(target);
                return;
        }
    }

    // Replacing inside a folder that is replaced: no conflict of its own is noted.
    private static void PlaceQuietly(string item, string target, List<string> errors)
    {
        // Nothing is asked and nothing is logged here. A folder going into a folder recurses; in
        // any other case an existing folder at the target is removed and the item is moved in.
        var folder = Directory.Exists(item);
        if (!Exists(target)) { Move(item, target, folder); return; }
        if (folder && Directory.Exists(target))
        {
            foreach (var inner in Directory.EnumerateFileSystemEntries(item))
                PlaceQuietly(inner, Path.Combine(target, Path.GetFileName(inner)), errors);
            return;
        }
        try
        {
            // A folder at the target is deleted whole before a file or folder takes its place;
            // File.Move with overwrite replaces an existing file.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            if (folder) Directory.Move(item, target);
            else File.Move(item, target, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { errors.Add(Path.GetFileName(target) + ": " + e.Message); }
    }

    /// <summary>
    /// These are plain moves that throw if the target exists, so callers use them only where Exists
    /// has just found nothing there or UniqueName has picked a free name.
    /// </summary>
    private static void Move(string item, string target, bool folder)
    {
        if (folder) Directory.Move(item, target);
        else File.Move(item, target);
    }

    /// <summary>
    /// A path counts as taken whether a file or a folder holds it.
    /// </summary>
    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    // ---- compressing --------------------------------------------------------------------------

    private static ArchiveResult Compress(string[] paths, string archivePath, ArchiveFormat format, ArchiveLevel level,
        IProgress<TransferProgress> progress, CancellationToken token)
    {
        var errors = new List<string>();
        // leftOut counts links skipped while gathering, failed counts files that could not be read
        // or written, and items counts entries written.
        int leftOut = 0, failed = 0, items = 0;
        // Every file under the paths, named as it will be in the archive, and the empty folders.
        var files = new List<(string Path, string Name, long Size)>();
        var folders = new List<string>();
        foreach (var path in paths)
        {
            // Trimming the separator makes "C:\docs\report\" give the name "report" instead of an
            // empty one.
            var root = Path.TrimEndingDirectorySeparator(path);
            var name = Path.GetFileName(root);
            var attributes = File.GetAttributes(root);
            // A link chosen at the top level is left out just like a nested one.
            if ((attributes & FileAttributes.ReparsePoint) != 0) { leftOut++; errors.Add(name + ": a link, so it was left out"); continue; }
            // A top-level file goes in under its bare name.
            if ((attributes & FileAttributes.Directory) == 0) { files.Add((root, name, new FileInfo(root).Length)); continue; }
            folders.Add(name);
            // Folders are walked with an explicit stack, and each popped folder is enumerated
            // once. Every folder met is recorded, so empty folders get an entry too.
            var pending = new Stack<(string Path, string Name)>();
            pending.Push((root, name));
            while (pending.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                var (here, inside) = pending.Pop();
                foreach (var entry in new DirectoryInfo(here).EnumerateFileSystemInfos())
                {
                    // Archive names use "/" whatever the disk uses and start at the chosen item's
                    // name, e.g. "report/2/notes.txt".
                    var entryName = inside + "/" + entry.Name;
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) { leftOut++; errors.Add(entryName + ": a link, so it was left out"); continue; }
                    if (entry is DirectoryInfo) { folders.Add(entryName); pending.Push((entry.FullName, entryName)); }
                    else files.Add((entry.FullName, entryName, ((FileInfo)entry).Length));
                }
            }
        }
        // The byte total is fixed from the gathered sizes; a file that changes size while being
        // read does not change it.
        var total = files.Sum(f => f.Size);
        var clock = Stopwatch.StartNew();
        long done = 0;
        // Report takes its byte and item counts from the shared done and items, with speed worked
        // out as in extraction.
        void Report(string current) => progress.Report(new TransferProgress(done, total, items, files.Count, current,
            clock.Elapsed.TotalSeconds > 0.5 ? done / clock.Elapsed.TotalSeconds : 0, clock.Elapsed, ItemsKnown: true));

        // Written beside the archive under another name, so a cancelled or failed run leaves
        // nothing that looks like a finished archive.
        var partial = archivePath + ".partial";
        try
        {
            // For tar.exe formats the gathered list serves only for the total; tar.exe walks the
            // paths itself.
            if (format.Engine == ArchiveEngineKind.BsdTar)
            {
                items = BsdTar.Create(paths, partial, format, level, total, progress, errors, token);
                // errors already holds one message per left-out link, so tar.exe's failures are
                // the messages beyond leftOut.
                failed = errors.Count - leftOut;
            }
            else
            {
                // The output stream is declared inside this block, so it and every layer over it
                // are closed before the rename below.
                using var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None);
                // ArchiveLevel maps onto the three .NET levels, with Optimal for anything that is
                // neither fastest nor smallest.
                var compression = level switch
                {
                    ArchiveLevel.Fastest => System.IO.Compression.CompressionLevel.Fastest,
                    ArchiveLevel.Smallest => System.IO.Compression.CompressionLevel.SmallestSize,
                    _ => System.IO.Compression.CompressionLevel.Optimal,
                };
                if (format.Engine == ArchiveEngineKind.Zip)
                {
                    using var zip = new ZipArchive(output, ZipArchiveMode.Create);
                    // Folder entries are written first, each with a trailing slash so readers take
                    // them as folders.
                    foreach (var folder in folders) zip.CreateEntry(folder + "/");
                    foreach (var (path, name, size) in files)
                    {
                        token.ThrowIfCancellationRequested();
                        Report(name);
                        try
                        {
                            // Sharing Read and Delete lets other programs keep reading the source,
                            // or even delete it, while it is copied.
                            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                            // The entry is created only after the source has opened, so a file
                            // that cannot be opened leaves no entry behind.
                            var entry = zip.CreateEntry(name, compression);
                            entry.LastWriteTime = File.GetLastWriteTime(path);
                            using (var to = entry.Open()) Copy(input, to, token, n => done += n);
                            items++;
                        }
                        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                        {
                            failed++;
                            errors.Add(name + ": " + e.Message);
                        }
                    }
                }
                else if (format.SingleFile)
                {
                    // Single() throws unless exactly one file was gathered, because this format
                    // holds one compressed stream.
                    using var gzip = new GZipStream(output, compression);
                    var (path, name, _) = files.Single();
                    Report(name);
                    using var input = File.OpenRead(path);
                    Copy(input, gzip, token, n => done += n);
                    items = 1;
                }
                else
                {
                    using Stream body = format.Id == "tar" ? output : new GZipStream(output, compression);
                    // Pax entries hold long names and precise times. With leaveOpen false,
                    // disposing the writer also closes the gzip layer and the file beneath it.
                    using var tar = new TarWriter(body, TarEntryFormat.Pax, leaveOpen: false);
                    foreach (var folder in folders)
                        tar.WriteEntry(new PaxTarEntry(TarEntryType.Directory, folder + "/"));
                    foreach (var (path, name, size) in files)
                    {
                        token.ThrowIfCancellationRequested();
                        Report(name);
                        try
                        {
                            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                            // The writer reads the data through CountingStream, so progress and
                            // cancellation follow the writer's reads; the modification time is
                            // given in UTC.
                            var entry = new PaxTarEntry(TarEntryType.RegularFile, name)
                            {
                                DataStream = new CountingStream(input, token, n => done += n),
                                ModificationTime = File.GetLastWriteTimeUtc(path),
                            };
                            tar.WriteEntry(entry);
                            items++;
                        }
                        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                        {
                            failed++;
                            errors.Add(name + ": " + e.Message);
                        }
                    }
                }
            }
            // A cancel that arrives after the last entry still throws here, so no finished archive
            // appears.
            token.ThrowIfCancellationRequested();
            // Only a complete archive takes the real name, replacing any file already there.
            File.Move(partial, archivePath, overwrite: true);
        }
        catch (OperationCanceledException e) when (e is not ArchivePasswords.Declined)
        {
            // Both handlers delete the partial file. A cancel reports what was written so far; any
            // other failure rethrows after the cleanup.
            TryDelete(partial);
            return new ArchiveResult(items, failed, true, errors, leftOut);
        }
        catch
        {
            TryDelete(partial);
            throw;
        }
        // Space saved is the share of source bytes the archive removed: 1000 source bytes packed
        // into 250 gives 75. A larger archive gives a negative number, and zero source bytes gives
        // null.
        double? saved = total > 0 ? (1 - new FileInfo(archivePath).Length / (double)total) * 100 : null;
        return new ArchiveResult(items, Math.Max(0, failed), false, errors, leftOut, saved);
    }

    // ---- shared -----------------------------------------------------------------------------

    internal static void Copy(Stream from, Stream to, CancellationToken token, Action<long> moved)
    {
        // A 64 KiB buffer is used. Each chunk is checked for cancellation before it is written,
        // and moved receives the exact count written.
        var buffer = new byte[1 << 16];
        int read;
        while ((read = from.Read(buffer)) > 0)
        {
            token.ThrowIfCancellationRequested();
            to.Write(buffer, 0, read);
            moved(read);
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // A file's data handed to the tar writer, counted as it is read.
    private sealed class CountingStream(Stream inner, CancellationToken token, Action<long> moved) : Stream
    {
        /// <summary>
        /// Only reading is supported; Length, Position and seeking pass through to the source file.
        /// </summary>
        public override bool CanRead => true;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => inner.Position = value; }
        public override void Flush() { }
        /// <summary>
        /// Each read checks the token and reports its byte count. The base Stream's span and async
        /// reads fall back to this overload, so reads made through them are counted here too.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            token.ThrowIfCancellationRequested();
            var n = inner.Read(buffer, offset, count);
            moved(n);
            return n;
        }
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>The system's tar (bsdtar), for the formats read and written outside this
    /// process, with the password questions for archives that need one.</summary>
    internal static class BsdTar
    {
        /// <summary>
        /// tar.exe is taken from the Windows system folder, not looked up on the PATH.
        /// </summary>
        private static string Program => Path.Combine(Environment.SystemDirectory, "tar.exe");

        // "-rw-r--r--  0 user group   1234 Mar  5 10:52 name", as bsdtar lists verbosely.
        private static readonly Regex Listed = new(
            @"^([dlbcps-])\S*\s+\d+\s+\S+\s+\S+\s+(\d+)\s+(\w{3})\s+(\d{1,2})\s+(\d{1,2}:\d{2}|\d{4})\s(.*)$", RegexOptions.Compiled);

        /// <summary>
        /// Each stdout line matching Listed becomes an entry. Groups are 1 type letter, 2 size, 3
        /// to 5 month, day and time-or-year, and 6 name; the sample above yields 1234 bytes, "Mar",
        /// "5", "10:52" and "name".
        /// </summary>
        public static List<ArchiveEntryInfo> List(string archive, CancellationToken token)
        {
            var entries = new List<ArchiveEntryInfo>();
            var (code, _, errors) = RunWithPassword(archive, ["-tvf", archive], line =>
            {
                var m = Listed.Match(line);
                if (!m.Success) return;
                var type = m.Groups[1].Value;
                // Links, block and character devices, pipes and sockets are not listed; "d" marks
                // a folder, and "-" a file.
                if (type is "l" or "b" or "c" or "p" or "s") return;
                entries.Add(new ArchiveEntryInfo(m.Groups[6].Value, type == "d",
                    long.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), When(m.Groups[3].Value, m.Groups[4].Value, m.Groups[5].Value)));
            }, null, token);
            // A failure with nothing listed throws InvalidDataException, a failure after some
            // entries EndOfStreamException; both carry tar's first reason.
            if (code != 0 && entries.Count == 0) throw new InvalidDataException(Reason(errors));
            if (code != 0) throw new EndOfStreamException(Reason(errors));
            return entries;
        }

        /// <summary>Extracts the entries <paramref name="place"/> wants, through a folder of
        /// its own, and returns how many files came out.</summary>
        public static int Extract(string archive, Func<string, bool, string?> place, IProgress<TransferProgress>? progress,
            long bytesTotal, List<string> errors, CancellationToken token)
        {
            var listed = List(archive, token);
            // place is asked about each file, and SafeTarget checks its name against the temp
            // folder, so only wanted, safe files are passed to tar.exe.
            var wanted = listed.Where(e => !e.IsDirectory && place(ExtractionRules.Normalise(e.Name), false) is not null
                    && SafeTarget(Path.GetTempPath(), e.Name, out _) is not null)
                .Select(e => e.Name).ToList();
            // Folders are created straight from the listing, since they need nothing from tar.exe.
            foreach (var e in listed.Where(e => e.IsDirectory && SafeTarget(Path.GetTempPath(), e.Name, out _) is not null))
                if (place(ExtractionRules.Normalise(e.Name), true) is { } folder) Directory.CreateDirectory(folder);
            // With no wanted file, tar.exe is not run at all.
            if (wanted.Count == 0) return 0;
            var scratch = ArchiveBrowser.NewCacheFolder("tar");
            try
            {
                var clock = Stopwatch.StartNew();
                int files = 0;
                // Only the wanted names follow the archive on the command line, so tar.exe
                // extracts just those into scratch. With stderrLines set, its stderr lines reach
                // the callback as they arrive.
                var (code, _, said) = RunWithPassword(archive, ["-xvf", archive, "-C", scratch, .. wanted], line =>
                {
                    // bsdtar says "x name" as it extracts each entry.
                    if (!line.StartsWith("x ", StringComparison.Ordinal)) return;
                    progress?.Report(new TransferProgress(0, 0, files, wanted.Count, line[2..], 0, clock.Elapsed, PerItemWork: 1));
                }, null, token, stderrLines: true);
                // Each wanted file is moved from scratch to where place says, and one tar.exe did
                // not produce is skipped. place is asked again here, so it must give the same
                // answer for a name as it did in the filter above.
                foreach (var name in wanted)
                {
                    var from = Path.Combine(scratch, ExtractionRules.Normalise(name).Replace('/', '\\'));
                    if (!File.Exists(from)) continue;
                    var target = place(ExtractionRules.Normalise(name), false)!;
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Move(from, target, overwrite: true);
                    files++;
                }
                // After a failure, tar's own lines become the error messages, minus the "x "
                // progress lines and with the "tar: " prefix removed.
                if (code != 0)
                    foreach (var line in said.Where(l => l.Length > 0 && !l.StartsWith("x ", StringComparison.Ordinal)))
                        errors.Add(line.StartsWith("tar: ", StringComparison.Ordinal) ? line[5..] : line);
                return files;
            }
            finally
            {
                // scratch and whatever tar left in it are removed, even after a failure.
                try { Directory.Delete(scratch, true); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }

        /// <summary>Reads every entry through to nothing; the entries that failed, and whether
        /// the read reached the end.</summary>
        public static (int Files, List<string> Bad, bool ReadToEnd) Test(string archive, CancellationToken token)
        {
            // The file count comes from a separate listing run.
            var files = List(archive, token).Count(e => !e.IsDirectory);
            // -xOf extracts every entry to stdout, and that is copied into Stream.Null, so each
            // entry is fully read while nothing is kept.
            var (code, _, said) = RunWithPassword(archive, ["-xOf", archive], _ => { }, Stream.Null, token);
            if (code == 0) return (files, [], true);
            // Failing entries are tar's "tar: " lines, without the closing "Error exit" line.
            var bad = said.Where(l => l.StartsWith("tar: ", StringComparison.Ordinal))
                .Select(l => l[5..]).Where(l => !l.StartsWith("Error exit", StringComparison.Ordinal)).ToList();
            // A message about truncation or an unexpected end means the read stopped before the
            // end.
            var readToEnd = !said.Any(l => l.Contains("Truncated", StringComparison.OrdinalIgnoreCase)
                                          || l.Contains("Unexpected end", StringComparison.OrdinalIgnoreCase));
            // A failure that produced no usable message still returns one reason.
            return (files, bad.Count > 0 ? bad : ["the archive could not be read"], readToEnd);
        }

        public static int Create(string[] paths, string partial, ArchiveFormat format, ArchiveLevel level, long total,
            IProgress<TransferProgress> progress, List<string> errors, CancellationToken token)
        {
            var arguments = new List<string> { "-cvf", partial };
            // Ids starting with "tar." are tar archives with a compression layer; the others,
            // apart from 7z, are one file compressed raw.
            var tarInside = format.Id.StartsWith("tar.", StringComparison.Ordinal);
            var compression = format.Id switch
            {
                "tar.bz2" or "bz2" => "--bzip2",
                "tar.xz" or "xz" => "--xz",
                "tar.zst" or "zst" => "--zstd",
                _ => null,
            };
            // For example, "tar.xz" gives "--format pax --xz", "xz" gives "--format raw --xz", and
            // "7z" gives "--format 7zip" with no filter option.
            arguments.AddRange(["--format", format.Id == "7z" ? "7zip" : tarInside ? "pax" : "raw"]);
            if (compression is not null) arguments.Add(compression);
            var levelNumber = level switch { ArchiveLevel.Fastest => 1, ArchiveLevel.Smallest => 9, _ => 6 };
            // The level is passed the same way for every format, as 1, 6 or 9.
            arguments.AddRange(["--options", "compression-level=" + levelNumber]);
            foreach (var path in paths)
            {
                var trimmed = Path.TrimEndingDirectorySeparator(path);
                // Each path is given as its parent folder after -C, followed by its own name, so
                // the archive stores "report/..." and not the full disk path: "C:\docs\report\"
                // becomes -C "C:\docs" "report".
                arguments.AddRange(["-C", Path.GetDirectoryName(trimmed)!, Path.GetFileName(trimmed)]);
            }
            var clock = Stopwatch.StartNew();
            int items = 0;
            // Create runs without the password loop; each "a name" line tar prints counts as one
            // item added.
            var (code, _, said) = Run(arguments, line =>
            {
                if (!line.StartsWith("a ", StringComparison.Ordinal)) return;
                items++;
                progress.Report(new TransferProgress(0, 0, items, 0, line[2..], 0, clock.Elapsed));
            }, null, token, stderrLines: true);
            if (code != 0)
            {
                var reasons = said.Where(l => l.StartsWith("tar: ", StringComparison.Ordinal)).Select(l => l[5..]).ToList();
                // A failure that left no output file is fatal and carries tar's first reason. One
                // that left a file keeps it and records every reason as an error.
                if (!File.Exists(partial)) throw new IOException(reasons.Count > 0 ? reasons[0] : "tar could not write the archive");
                errors.AddRange(reasons);
            }
            return items;
        }

        // Runs tar with the archive's password when one is needed, asking for it, and asking
        // again while it is wrong.
        private static (int Code, List<string> Out, List<string> Err) RunWithPassword(string archive, List<string> arguments,
            Action<string> line, Stream? output, CancellationToken token, bool stderrLines = false)
        {
            // A password already known for this archive is used on the first try.
            var password = ArchivePasswords.Known(archive);
            while (true)
            {
                // The passphrase option goes before the other arguments, and a new argument list
                // is built on each try.
                var withPassword = password is null ? arguments : ["--passphrase", password, .. arguments];
                var result = Run(withPassword, line, output, token, stderrLines);
                // A failed run whose stderr mentions "passphrase" is treated as a password
                // problem; any other result is returned as it is.
                var locked = result.Err.Any(l => l.Contains("passphrase", StringComparison.OrdinalIgnoreCase));
                if (result.Code == 0 || !locked) return result;
                // ArchivePasswords.Next supplies the next password to try. Null ends the loop,
                // reporting that the archive needs a password.
                password = ArchivePasswords.Next(archive, password!)
                    ?? throw new InvalidDataException(Path.GetFileName(archive) + " needs a password");
            }
        }

        private static (int Code, List<string> Out, List<string> Err) Run(List<string> arguments, Action<string> line,
            Stream? output, CancellationToken token, bool stderrLines = false)
        {
            // Stdout decoding is left unset when output is given, because raw bytes are then
            // copied from the base stream.
            var start = new ProcessStartInfo(Program)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = output is null ? Encoding.UTF8 : null,
                StandardErrorEncoding = Encoding.UTF8,
            };
            // ArgumentList quotes each argument separately, so names with spaces reach tar intact.
            foreach (var a in arguments) start.ArgumentList.Add(a);
            Process process;
            // A failure to start tar, including a Win32 error, surfaces as an IOException.
            try { process = Process.Start(start) ?? throw new IOException("tar did not start"); }
            catch (System.ComponentModel.Win32Exception e) { throw new IOException("Windows' tar could not be started: " + e.Message, e); }
            using (process)
            {
                // A cancel kills tar along with its child processes, and a process that has
                // already exited is ignored. The registration is removed when this block ends.
                using var stop = token.Register(() => { try { process.Kill(true); } catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { } });
                var outLines = new List<string>();
                var errLines = new List<string>();
                // stderr is drained on its own task while stdout is read here, so neither pipe
                // fills up and stalls tar. With stderrLines set, the line callback can therefore
                // run on two threads at once.
                var errors = Task.Run(() =>
                {
                    string? l;
                    while ((l = process.StandardError.ReadLine()) is not null)
                    {
                        lock (errLines) errLines.Add(l);
                        if (stderrLines) line(l);
                    }
                });
                if (output is not null) process.StandardOutput.BaseStream.CopyTo(output);
                else
                {
                    string? l;
                    while ((l = process.StandardOutput.ReadLine()) is not null) { outLines.Add(l); line(l); }
                }
                // The process exit is awaited first, then the stderr task, so both line lists are
                // complete before returning.
                process.WaitForExit();
                errors.Wait();
                // A killed run reports cancellation instead of returning its exit code.
                token.ThrowIfCancellationRequested();
                return (process.ExitCode, outLines, errLines);
            }
        }

        private static string Reason(List<string> errors)
        {
            // The reason is the first "tar: " line other than the closing "Error exit" line, with
            // the prefix removed.
            var first = errors.FirstOrDefault(l => l.StartsWith("tar: ", StringComparison.Ordinal) && !l.Contains("Error exit", StringComparison.Ordinal));
            return first is null ? "tar could not read it" : first[5..];
        }

        private static DateTime When(string month, string day, string timeOrYear)
        {
            // Months are matched against invariant-culture abbreviations, so "Mar" gives 3. An
            // unknown month, or a day that is not a number, gives no date.
            var m = Array.IndexOf(CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedMonthNames, month) + 1;
            if (m <= 0 || !int.TryParse(day, out var d)) return default;
            // An impossible day, such as 30 in February, throws in the DateTime constructor and
            // yields no date.
            try
            {
                // A time in place of a year marks a recent entry, so the year has to be guessed.
                if (timeOrYear.Contains(':'))
                {
                    var parts = timeOrYear.Split(':');
                    var now = DateTime.Now;
                    // The current year is tried first. A result more than a day ahead of now
                    // belongs to last year, so a December entry listed in January moves back a
                    // year.
                    var guess = new DateTime(now.Year, m, d, int.Parse(parts[0]), int.Parse(parts[1]), 0);
                    // Without a year the date is within the last six months.
                    return guess > now.AddDays(1) ? guess.AddYears(-1) : guess;
                }
                // A year in place of the time gives midnight of that day.
                return new DateTime(int.Parse(timeOrYear), m, d);
            }
            catch (ArgumentOutOfRangeException) { return default; }
        }
    }
}
