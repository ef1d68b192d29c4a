namespace ExplorerNative;

/// <summary>
/// Size and timestamp of one file, with its optional identity and hash.
/// Direction is supplied by the pair mode, so one shape serves both sides.
/// </summary>
public readonly record struct SyncFile(
    long Size,
    DateTime ModifiedUtc,
    string? Id = null,
    string? Md5 = null);

/// <summary>
/// What the last successful pass agreed the two sides looked like, including
/// the identity of the remote file.
/// </summary>
public sealed record SyncBase(
    long LocalSize,
    DateTime LocalModifiedUtc,
    long RemoteSize,
    DateTime RemoteModifiedUtc,
    string RemoteId,
    string? RemoteMd5 = null);

/// <summary>
/// Immutable parameters for one pass over one pair. Built once per pass and
/// handed downward, so every layer — bytes, deletions, hashing, drive-only
/// folders — reads the same settings and none of them reaches back into the
/// pair record. That is what makes a pass deterministic under test instead of
/// depending on whatever the shared record happens to hold when it is read.
/// </summary>
public sealed record SyncRules(
    SyncMode Mode,
    bool CopyDeletes,
    ConflictChoice WhenBothChanged = ConflictChoice.KeepBoth,
    bool IncludeSubfolders = true,
    string SkipExtensions = "",
    long MaxBytes = 0,
    IReadOnlyList<string>? DriveOnly = null)
{
    /// <summary>The rules a pair currently implies.</summary>
    public static SyncRules For(DriveSyncPair pair) => new(
        pair.Mode,
        pair.CopyDeletes,
        pair.WhenBothChanged,
        pair.IncludeSubfolders,
        pair.SkipExtensions ?? "",
        pair.MaxFileMegabytes > 0 ? (long)pair.MaxFileMegabytes * 1024 * 1024 : 0,
        pair.DriveOnlyFolders is { Count: > 0 } d ? d.ToList() : null);

    /// <summary>True when <paramref name="path"/> is one of the pair's remote-only subfolders.</summary>
    public bool OnDriveOnly(string path) => DriveOnlyFolders.Covers(DriveOnly, path);

    /// <summary>Not copied here either way: by type, or inside a drive-only folder.</summary>
    public bool LeavesOut(string path) => SkipsType(path) || OnDriveOnly(path);

    // The parsed skip list, cached per instance.
    private HashSet<string>? _skipped;
    /// <summary>
    /// Built together with _skipped; entries keep their dot as written, so they also match whole
    /// segment names.
    /// </summary>
    private HashSet<string>? _skippedNames;

    /// <summary>
    /// True when any segment of <paramref name="path"/> is a skipped name or
    /// has a skipped extension. The skip list is parsed once per instance.
    /// </summary>
    public bool SkipsType(string path)
    {
        if (_skipped == null)
        {
            // "tmp; .log,.log" yields "tmp" and ".log" twice; a bare "." is dropped because it
            // would match every dotted name.
            var extensions = SkipExtensions
                .Split([';', ',', ' '], StringSplitOptions.RemoveEmptyEntries)
                .Select(e => e.Trim())
                .Where(e => e.Length > 0 && e != ".")
                .ToList();
            // Entries are both whole-name rules and extension rules, so "node_modules" skips that
            // folder anywhere in the path.
            _skippedNames = new HashSet<string>(extensions, StringComparer.OrdinalIgnoreCase);
            _skipped = new HashSet<string>(
                extensions.Select(e => e.StartsWith('.') ? e : "." + e),
                StringComparer.OrdinalIgnoreCase);
        }
        // _skipped and _skippedNames hold the same number of entries, so an empty set means no
        // rules at all.
        if (_skipped.Count == 0)
            return false;
        foreach (var part in path.Split('/', '\\'))
        {
            if (part.Length == 0)
                continue;
            // A segment matches a rule by its whole name or by its extension.
            if (_skippedNames!.Contains(part))
                return true;
            var dot = part.LastIndexOf('.');
            // Only the last extension counts: "a.tar.gz" matches ".gz" but not ".tar".
            if (dot >= 0 && _skipped.Contains(part.Substring(dot)))
                return true;
        }
        return false;
    }
}
