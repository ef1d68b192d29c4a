/*
 * Decides, path by path, what a sync run must do, from the local listing, the Drive listing and
 * the state recorded after the last run. SyncNameComparer turns names into case-insensitive,
 * NFC-composed keys, and SyncSkips and Plan use it so two spellings of one name meet as one path.
 * Plan gathers every known path, drops those the rules, skips or size limit exclude, and compares
 * each side with the recorded base to pick one action. When Drive has an MD5 for a file present on
 * both sides, Plan needs that file's local hash, and NeedingHash lists which hashes to compute
 * first. Ordered then puts non-transfers first and transfers smallest first, and ConflictName
 * picks a free name for a kept-both copy.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace ExplorerNative;

/// <summary>One step of a sync plan: what to do, and to which relative path.</summary>
public sealed record SyncAction(SyncActionKind Kind, string Path);

/// <summary>
/// Compares file names the way Windows and Drive both treat them: case-insensitive and
/// with Unicode composed (NFC), so "é" written two ways is one name.
/// </summary>
public sealed class SyncNameComparer : IEqualityComparer<string>, IComparer<string>
{
    /// <summary>
    /// Windows NORM_FORM value for composed form C, and the Win32 error code for a buffer that is
    /// too small.
    /// </summary>
    const int NormalizationC = 1;
    const int ErrorInsufficientBuffer = 122;

    /// <summary>
    /// SetLastError lets the GetLastWin32Error call in Key read the failure code left by this call.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "NormalizeString", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    static extern int NormalizeString(int form, string source, int sourceLength, char[]? destination, int destinationLength);

    /// <summary>The name in composed form; plain names below the combining marks come back as they are.</summary>
    internal static string Key(string name)
    {
        // If every char is below U+0300, the start of the combining diacritical marks, the name is
        // returned unchanged and the native call is skipped.
        bool plain = true;
        foreach (char ch in name)
        {
            if (ch >= 0x300) { plain = false; break; }
        }
        if (plain) return name;
        try
        {
            // With no buffer, the call only returns an estimate of the length the composed string
            // needs.
            int size = NormalizeString(NormalizationC, name, name.Length, null, 0);
            // At most three tries; a zero or negative estimate stops the loop, and the name is
            // returned as given.
            for (int attempt = 0; attempt < 3 && size > 0; attempt++)
            {
                var buffer = new char[size];
                int written = NormalizeString(NormalizationC, name, name.Length, buffer, buffer.Length);
                if (written > 0) return new string(buffer, 0, written);
                // Any error other than a too-small buffer ends the retries.
                if (Marshal.GetLastWin32Error() != ErrorInsufficientBuffer) break;
                // A failed call returns the negated estimate, so a 10-char buffer that returned
                // -14 is retried with 20 chars, the larger of 14 and double.
                size = Math.Max(-written, buffer.Length * 2);
            }
        }
        catch { }
        // Any exception or failed call falls back to the name as given, so two spellings of that
        // name may then count as different.
        return name;
    }

    /// <summary>
    /// Two non-null names are equal when their keys match ignoring case; otherwise both must be
    /// null.
    /// </summary>
    public bool Equals(string? a, string? b)
    {
        if (a != null && b != null) return StringComparer.OrdinalIgnoreCase.Equals(Key(a), Key(b));
        return a == b;
    }

    /// <summary>
    /// The hash is taken from the same case-insensitive key as Equals, so names that count as equal
    /// land in one hash bucket.
    /// </summary>
    public int GetHashCode(string name) => StringComparer.OrdinalIgnoreCase.GetHashCode(Key(name));

    /// <summary>
    /// Ordering also runs on keys; with a null on either side, CompareOrdinal sorts null first.
    /// </summary>
    public int Compare(string? a, string? b)
    {
        if (a != null && b != null) return StringComparer.OrdinalIgnoreCase.Compare(Key(a), Key(b));
        return string.CompareOrdinal(a, b);
    }

    /// <summary>
    /// One shared instance, used by SyncSkips and by the sorted path set in Plan.
    /// </summary>
    public static readonly SyncNameComparer Instance = new SyncNameComparer();
}

/// <summary>Files and folders the plan must leave alone this run.</summary>
public sealed class SyncSkips
{
    /// <summary>
    /// Files match whole paths through the name comparer; folders are stored as keys ending in '/'
    /// and matched by prefix.
    /// </summary>
    readonly HashSet<string> _files = new HashSet<string>(SyncNameComparer.Instance);
    readonly List<string> _folders = new List<string>();

    /// <summary>
    /// Adds a single file path, matched later by the name comparer.
    /// </summary>
    public void File(string path) => _files.Add(path);

    /// <summary>A folder and everything under it; the empty path stands for the whole tree.</summary>
    public void Folder(string relative) =>
        _folders.Add(relative.Length == 0 ? "" : SyncNameComparer.Key(relative.TrimEnd('/')) + "/");

    /// <summary>
    /// Empty only when no file and no folder has been added.
    /// </summary>
    public bool IsEmpty => _files.Count == 0 && _folders.Count == 0;

    /// <summary>
    /// Counts entries as added; the folder list can hold one folder more than once.
    /// </summary>
    public int Count => _files.Count + _folders.Count;

    /// <summary>
    /// Merges another set into this one: files are deduplicated by the set, folders are appended as
    /// they are.
    /// </summary>
    public void Include(SyncSkips other)
    {
        _files.UnionWith(other._files);
        _folders.AddRange(other._folders);
    }

    /// <summary>Whether anything skipped lies in, above or below the folder.</summary>
    public bool AnyUnder(string folder)
    {
        // The whole tree overlaps anything skipped.
        if (folder.Length == 0) return !IsEmpty;
        // The trailing '/' keeps folder "A" from matching "AB/x".
        string prefix = SyncNameComparer.Key(folder.TrimEnd('/')) + "/";
        foreach (var skipped in _folders)
        {
            // A whole-tree skip, a skipped folder below this one ("Docs/Old/" under "Docs/"), or
            // one containing it ("Docs/" above "Docs/Old/") all count.
            if (skipped.Length == 0 ||
                skipped.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                prefix.StartsWith(skipped, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        foreach (var file in _files)
        {
            // Each skipped file is turned into a key here, because the set holds files as they
            // were added.
            if (SyncNameComparer.Key(file).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Covers a path named exactly, case and composition aside, or any path under a skipped folder
    /// or the whole tree.
    /// </summary>
    public bool Covers(string path)
    {
        // The set looks up through the name comparer, so a path spelled another way still matches.
        if (_files.Contains(path)) return true;
        if (_folders.Count == 0) return false;
        // Folder entries are already keys, so the path is turned into a key before the prefix
        // test.
        string key = SyncNameComparer.Key(path);
        foreach (var skipped in _folders)
        {
            if (skipped.Length == 0 || key.StartsWith(skipped, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}

/// <summary>
/// Works out what a sync run has to do, from the local listing, the Drive listing and
/// what both sides looked like after the last run.
/// </summary>
public static class SyncPlanner
{
    /// <summary>
    /// Modification times this many seconds apart or less count as equal in Same, RemoteChanged and
    /// Changed.
    /// </summary>
    const double SlackSeconds = 2d;

    /// <summary>
    /// IsSkipped lowercases the extension before looking it up, so entries here must be lowercase.
    /// </summary>
    static readonly string[] GoogleLinkExtensions =
    {
        ".gdoc", ".gsheet", ".gslides", ".gdraw", ".gform", ".gtable", ".gmap",
        ".gsite", ".gjam", ".glink", ".gscript", ".gnote", ".gvid",
    };

    /// <summary>Same size and modified within the slack.</summary>
    public static bool Same(SyncFile a, SyncFile b)
    {
        // Equal sizes, with times 10:00:00 and 10:00:01.5 for example, count as the same; a
        // different size never does.
        if (a.Size == b.Size) return Math.Abs((a.ModifiedUtc - b.ModifiedUtc).TotalSeconds) <= SlackSeconds;
        return false;
    }

    internal static bool RemoteChanged(SyncFile now, SyncBase was)
    {
        // A different Drive id means a different file, even if everything else matches.
        if (!string.Equals(now.Id, was.RemoteId, StringComparison.Ordinal)) return true;
        if (now.Size != was.RemoteSize) return true;
        // When both MD5s are known they decide alone and the timestamp is ignored; otherwise time
        // beyond the slack counts as a change.
        if (now.Md5 != null && was.RemoteMd5 != null)
            return !string.Equals(now.Md5, was.RemoteMd5, StringComparison.OrdinalIgnoreCase);
        return Math.Abs((now.ModifiedUtc - was.RemoteModifiedUtc).TotalSeconds) > SlackSeconds;
    }

    /// <summary>
    /// Whether a local file and a Drive file are one and the same. Null means Drive has an
    /// MD5 but the local file hasn't been hashed yet.
    /// </summary>
    public static bool? Adoptable(string path, SyncFile local, SyncFile remote, IReadOnlyDictionary<string, string>? localMd5)
    {
        // A size mismatch settles it without needing any hash.
        if (local.Size != remote.Size) return false;
        if (remote.Md5 != null)
        {
            // Null tells Plan to emit nothing for this path until the local hash is supplied.
            if (localMd5 == null || !localMd5.TryGetValue(path, out var md5)) return null;
            return string.Equals(md5, remote.Md5, StringComparison.OrdinalIgnoreCase);
        }
        // Without a Drive MD5, size and time within the slack decide.
        return Same(local, remote);
    }

    /// <summary>The local files whose MD5 the plan needs before it can decide about them.</summary>
    public static List<string> NeedingHash(SyncRules rules, IReadOnlyDictionary<string, SyncFile> local,
        IReadOnlyDictionary<string, SyncFile> remote, IReadOnlyDictionary<string, SyncBase> last)
    {
        // Lists only files for which Adoptable would ask for a hash: on Drive with an MD5, the
        // same size, and passing the skip, subfolder, leave-out and size checks.
        var paths = new List<string>();
        foreach (var (path, file) in local)
        {
            if (!remote.TryGetValue(path, out var other) || other.Md5 == null || other.Size != file.Size || IsSkippedPath(path))
                continue;
            if (!rules.IncludeSubfolders && path.Contains('/')) continue;
            if (rules.LeavesOut(path)) continue;
            if (rules.MaxBytes > 0 && file.Size > rules.MaxBytes) continue;
            // A hash is needed when there is no base, or when both sides changed since it, the
            // cases in which Plan calls Adoptable.
            if (!last.TryGetValue(path, out var was) ||
                Changed(file, was.LocalSize, was.LocalModifiedUtc) && RemoteChanged(other, was))
                paths.Add(path);
        }
        // Sorted so callers get the paths in a stable order.
        paths.Sort(StringComparer.OrdinalIgnoreCase);
        return paths;
    }

    static bool Changed(SyncFile now, long size, DateTime modified)
    {
        // A size change is always a change; at equal size, only time beyond the slack is.
        if (now.Size == size) return Math.Abs((now.ModifiedUtc - modified).TotalSeconds) > SlackSeconds;
        return true;
    }

    public static bool LocalChanged(SyncFile now, SyncBase was) => Changed(now, was.LocalSize, was.LocalModifiedUtc);

    /// <summary>System files, temporaries, partial downloads and Google link files never sync.</summary>
    public static bool IsSkipped(string name)
    {
        // Only the last segment is checked; '/' is turned into the platform separator so
        // GetFileName can split it.
        name = Path.GetFileName(name.Replace('/', Path.DirectorySeparatorChar));
        // A path ending in a separator leaves an empty name, which is skipped.
        if (name.Length == 0) return true;
        if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.StartsWith("~$", StringComparison.Ordinal)) return true;
        if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.EndsWith(".partial", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.EndsWith(".!sync", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.StartsWith(".converting-", StringComparison.Ordinal)) return true;
        if (Array.IndexOf(GoogleLinkExtensions, Path.GetExtension(name).ToLowerInvariant()) >= 0) return true;
        return false;
    }

    /// <summary>
    /// One skipped segment skips the whole path, so everything under a folder named "~$draft" is
    /// left out.
    /// </summary>
    public static bool IsSkippedPath(string relative) =>
        relative.Split('/', StringSplitOptions.RemoveEmptyEntries).Any(IsSkipped);

    public static List<SyncAction> Plan(SyncMode mode, bool copyDeletes, IReadOnlyDictionary<string, SyncFile> local,
        IReadOnlyDictionary<string, SyncFile> remote, IReadOnlyDictionary<string, SyncBase> last)
    {
        // Wraps mode and copyDeletes into rules that keep both copies on conflict and passes no
        // hashes, so a path whose Adoptable check needs a local hash gets no action.
        return Plan(new SyncRules(mode, copyDeletes, ConflictChoice.KeepBoth, true, "", 0L, null), local, remote, last, null, null);
    }

    public static List<SyncAction> Plan(SyncRules rules, IReadOnlyDictionary<string, SyncFile> local,
        IReadOnlyDictionary<string, SyncFile> remote, IReadOnlyDictionary<string, SyncBase> last,
        IReadOnlyDictionary<string, string>? localMd5 = null, SyncSkips? skipped = null)
    {
        SyncMode mode = rules.Mode;
        bool copyDeletes = rules.CopyDeletes;
        bool canUpload = mode != SyncMode.DownloadOnly;
        bool canDownload = mode != SyncMode.UploadOnly;

        // The name comparer merges spellings of one name into one entry and gives a sorted order;
        // taking the base keys too brings in paths now gone from both sides.
        var paths = new SortedSet<string>(SyncNameComparer.Instance);
        paths.UnionWith(local.Keys);
        paths.UnionWith(remote.Keys);
        paths.UnionWith(last.Keys);

        var actions = new List<SyncAction>();
        void Do(SyncActionKind kind, string path) => actions.Add(new SyncAction(kind, path));

        foreach (var path in paths)
        {
            // Paths kept on Drive only just lose their base record, so no delete or download
            // follows from them.
            if (rules.OnDriveOnly(path))
            {
                if (last.ContainsKey(path)) Do(SyncActionKind.Forget, path);
                continue;
            }
            // Paths left out here keep their base record untouched.
            if (IsSkippedPath(path)) continue;
            if (skipped != null && skipped.Covers(path)) continue;
            if (!rules.IncludeSubfolders && path.Contains('/')) continue;
            if (rules.SkipsType(path)) continue;

            bool hasLocal = local.TryGetValue(path, out var here);
            bool hasRemote = remote.TryGetValue(path, out var there);
            bool hasBase = last.TryGetValue(path, out var was);

            // A file too large on either side is left alone entirely.
            if (rules.MaxBytes > 0 &&
                (hasLocal && here!.Size > rules.MaxBytes || hasRemote && there!.Size > rules.MaxBytes))
                continue;

            // With no base, an existing file counts as changed.
            bool localChanged = hasLocal && (!hasBase || Changed(here!, was!.LocalSize, was.LocalModifiedUtc));
            bool remoteChanged = hasRemote && (!hasBase || RemoteChanged(there!, was!));

            if (hasLocal && hasRemote)
            {
                // With no base, or with both sides changed, the files are compared directly before
                // any conflict handling.
                if (!hasBase || localChanged && remoteChanged)
                {
                    // Identical files just have their state recorded; null (no local hash)
                    // produces no action.
                    bool? same = Adoptable(path, here!, there!, localMd5);
                    if (same == true)
                        Do(SyncActionKind.Record, path);
                    else if (same.HasValue)
                    {
                        // One-way modes override the conflict choice.
                        if (mode == SyncMode.UploadOnly)
                            Do(SyncActionKind.Upload, path);
                        else if (mode == SyncMode.DownloadOnly)
                            Do(SyncActionKind.Download, path);
                        else if (rules.WhenBothChanged == ConflictChoice.PcWins)
                            Do(SyncActionKind.Upload, path);
                        else if (rules.WhenBothChanged == ConflictChoice.DriveWins)
                            Do(SyncActionKind.Download, path);
                        else
                            Do(here!.ModifiedUtc >= there!.ModifiedUtc
                                ? SyncActionKind.KeepBothLocalWins
                                : SyncActionKind.KeepBothRemoteWins, path);
                    }
                }
                else if (localChanged)
                {
                    // Only the PC changed; in download-only mode the change is left as it is.
                    if (canUpload) Do(SyncActionKind.Upload, path);
                }
                else if (remoteChanged)
                {
                    if (canDownload) Do(SyncActionKind.Download, path);
                }
            }
            else if (hasLocal)
            {
                // No base means a new local file; with a base, the file was removed from Drive.
                if (!hasBase)
                {
                    // A new local file goes up unless the mode is download-only.
                    if (canUpload) Do(SyncActionKind.Upload, path);
                }
                else if (copyDeletes && canDownload && !localChanged)
                    Do(SyncActionKind.DeleteLocal, path);
                else if (canUpload)
                    Do(SyncActionKind.Upload, path);
                else
                    Do(SyncActionKind.Forget, path);
            }
            else if (hasRemote)
            {
                // Mirror of the local-only case: a new Drive file comes down, a local removal is
                // copied to Drive only if Drive's copy is unchanged.
                if (!hasBase)
                {
                    if (canDownload) Do(SyncActionKind.Download, path);
                }
                else if (copyDeletes && canUpload && !remoteChanged)
                    Do(SyncActionKind.DeleteRemote, path);
                else if (canDownload)
                    Do(SyncActionKind.Download, path);
                else
                    Do(SyncActionKind.Forget, path);
            }
            else if (hasBase)
                Do(SyncActionKind.Forget, path);
        }
        return actions;
    }

    /// <summary>"name (conflict yyyy-MM-dd).ext", numbered from 2 on until the name is free.</summary>
    public static string ConflictName(string relative, DateTime when, Func<string, bool> taken)
    {
        // Splits "a/report.pdf" into folder "a/", stem "report" and extension ".pdf".
        int slash = relative.LastIndexOf('/');
        string folder = slash < 0 ? "" : relative.Substring(0, slash + 1);
        string file = relative.Substring(slash + 1);
        string stem = Path.GetFileNameWithoutExtension(file);
        string extension = Path.GetExtension(file);
        string date = when.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The first try is "a/report (conflict yyyy-MM-dd).pdf", then "... yyyy-MM-dd 2).pdf" and
        // so on; the loop ends only when taken returns false.
        for (int n = 1; ; n++)
        {
            string name = folder + stem + (n == 1 ? " (conflict " + date + ")" : $" (conflict {date} {n})") + extension;
            if (!taken(name)) return name;
        }
    }

    /// <summary>Transfers smallest first; everything else ahead of them, each group in plan order.</summary>
    public static List<SyncAction> Ordered(List<SyncAction> plan, IReadOnlyDictionary<string, SyncFile> local,
        IReadOnlyDictionary<string, SyncFile> remote)
    {
        // A transfer's size comes from the side it is copied from, 0 if missing; every other
        // action gets -1 and so sorts ahead.
        long Size(SyncAction action)
        {
            switch (action.Kind)
            {
                case SyncActionKind.Upload:
                case SyncActionKind.KeepBothLocalWins:
                    return local.TryGetValue(action.Path, out var here) ? here.Size : 0L;
                case SyncActionKind.Download:
                case SyncActionKind.KeepBothRemoteWins:
                    return remote.TryGetValue(action.Path, out var there) ? there.Size : 0L;
                default:
                    return -1L;
            }
        }

        // The plan index as a second key keeps plan order among equal sizes.
        return plan
            .Select((action, index) => (Action: action, Index: index, Size: Size(action)))
            .OrderBy(x => x.Size)
            .ThenBy(x => x.Index)
            .Select(x => x.Action)
            .ToList();
    }
}

/// <summary>A file that moved from one path to another, on Drive or on the PC, with its last recorded state.</summary>
public sealed record SyncMove(string From, string To, bool OnDrive, SyncBase Was);
