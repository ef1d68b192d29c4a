namespace ExplorerNative;

/// <summary>
/// Finds moves and renames, so a move is one call instead of a deletion and a new upload.
/// </summary>
public static class SyncMoves
{
    /// <param name="plan">What the planner chose for each path.</param>
    public static List<SyncMove> Find(
        SyncRules rules,
        IReadOnlyList<SyncAction> plan,
        IReadOnlyDictionary<string, SyncFile> local,
        IReadOnlyDictionary<string, SyncFile> remote,
        IReadOnlyDictionary<string, SyncBase> last)
    {
        var moves = new List<SyncMove>();
        var wants = new Dictionary<string, SyncActionKind>(SyncNameComparer.Instance);
        // A path named twice in the plan keeps its later action.
        foreach (var a in plan) wants[a.Path] = a.Kind;

        // Renamed on the drive. The old path is gone there and unchanged here, and the new one
        // is only wanted as a download.
        if (rules.Mode != SyncMode.UploadOnly)
        {
            var departed = new Dictionary<string, (string path, SyncBase before)>(StringComparer.Ordinal);
            var ambiguous = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (path, before) in last)
            {
                if (rules.OnDriveOnly(path)) continue;
                if (string.IsNullOrEmpty(before.RemoteId) || remote.ContainsKey(path)) continue;
                // Only a file still here and unchanged since the last sync is moved.
                if (!local.TryGetValue(path, out var there) || SyncPlanner.LocalChanged(there, before)) continue;
                if (wants.TryGetValue(path, out var fate) && fate is not (SyncActionKind.Upload or SyncActionKind.DeleteLocal or SyncActionKind.Forget)) continue;
                // An id recorded against two paths is ambiguous, so neither of those paths is
                // matched.
                if (!departed.TryAdd(before.RemoteId, (path, before))) ambiguous.Add(before.RemoteId);
            }
            foreach (var id in ambiguous) departed.Remove(id);
            if (departed.Count > 0)
            {
                foreach (var (path, there) in remote)
                {
                    if (there.Id == null || rules.OnDriveOnly(path)) continue;
                    if (!departed.TryGetValue(there.Id, out var gone)) continue;
                    // The new path must be unseen at the last sync and absent here, so a move
                    // never overwrites a file.
                    if (last.ContainsKey(path) || local.ContainsKey(path)) continue;
                    if (!wants.TryGetValue(path, out var fate) || fate != SyncActionKind.Download) continue;
                    // Contents changed on the drive since the last sync need a download, not a
                    // move.
                    if (SyncPlanner.RemoteChanged(there, gone.before)) continue;
                    moves.Add(new SyncMove(gone.path, path, OnDrive: true, gone.before));
                    // Each departed id pairs with one new path at most.
                    departed.Remove(there.Id);
                }
            }
        }

        // Renamed here. The contents are where they were and the path is new. A rename that also
        // changed the contents is too much to guess at, so only an untouched one is taken.
        if (rules.Mode != SyncMode.DownloadOnly)
        {
            var gone = new Dictionary<(long size, DateTime modified), List<string>>();
            foreach (var (path, before) in last)
            {
                if (rules.OnDriveOnly(path) || local.ContainsKey(path)) continue;
                if (string.IsNullOrEmpty(before.RemoteId)) continue;
                // The drive must still hold the same item at the old path.
                if (!remote.TryGetValue(path, out var there) || there.Id != before.RemoteId) continue;
                if (SyncPlanner.RemoteChanged(there, before)) continue;
                if (wants.TryGetValue(path, out var fate) && fate is not (SyncActionKind.Download or SyncActionKind.DeleteRemote or SyncActionKind.Forget)) continue;
                // Keyed by the size and time recorded here at the last sync.
                var key = (before.LocalSize, before.LocalModifiedUtc);
                if (!gone.TryGetValue(key, out var list)) gone[key] = list = [];
                list.Add(path);
            }
            if (gone.Count > 0)
            {
                var born = new Dictionary<(long size, DateTime modified), List<string>>();
                foreach (var (path, there) in local)
                {
                    if (last.ContainsKey(path) || remote.ContainsKey(path) || rules.OnDriveOnly(path)) continue;
                    if (!wants.TryGetValue(path, out var fate) || fate != SyncActionKind.Upload) continue;
                    var key = (there.Size, there.ModifiedUtc);
                    if (!gone.ContainsKey(key)) continue;
                    if (!born.TryGetValue(key, out var list)) born[key] = list = [];
                    list.Add(path);
                }
                foreach (var (key, news) in born)
                {
                    var olds = gone[key];
                    // One gone and one new file with one key are paired whatever their names, such
                    // as "a/x.txt" to "b/y.txt".
                    if (olds.Count == 1 && news.Count == 1)
                    {
                        moves.Add(new SyncMove(olds[0], news[0], OnDrive: false, last[olds[0]]));
                        continue;
                    }
                    // Several files share one size and time, as in a moved folder. They are
                    // matched by name, and a name that is not unique on either side is left as it is.
                    var oldByLeaf = olds.GroupBy(Leaf, SyncNameComparer.Instance)
                        .Where(g => g.Count() == 1)
                        .ToDictionary(g => g.Key, g => g.First(), SyncNameComparer.Instance);
                    foreach (var group in news.GroupBy(Leaf, SyncNameComparer.Instance))
                    {
                        // A leaf that appears twice among the new files, or is not unique among
                        // the old, is left to the planner's own actions.
                        if (group.Count() != 1 || !oldByLeaf.TryGetValue(group.Key, out var was)) continue;
                        moves.Add(new SyncMove(was, group.First(), OnDrive: false, last[was]));
                    }
                }
            }
        }
        return moves;
    }

    /// <summary>Everything after the last slash.</summary>
    public static string Leaf(string path)
    {
        var at = path.LastIndexOf('/');
        return path[(at + 1)..];
    }

    /// <summary>Everything before the last slash. The root is "".</summary>
    public static string Parent(string path)
    {
        var at = path.LastIndexOf('/');
        // "a/b/c" gives "a/b", and "x" and "/x" both give "".
        return at <= 0 ? "" : path[..at];
    }

    /// <summary>
    /// The empty folder holds every path. The slash check keeps "ab" from being under "a", and a
    /// folder is not under itself.
    /// </summary>
    public static bool IsUnder(string path, string folder) =>
        folder.Length == 0 || (path.Length > folder.Length && path[folder.Length] == '/'
            && SyncNameComparer.Instance.Equals(path[..folder.Length], folder));

    /// <summary>
    /// The old folder and the new one when what moved was a folder, the file being its leaf,
    /// both spelt the same otherwise. Null when the two are lined up differently.
    /// </summary>
    public static (string from, string to)? FolderOf(SyncMove move)
    {
        var from = move.From.Split('/');
        var to = move.To.Split('/');
        var f = from.Length - 1;
        var t = to.Length - 1;
        if (!SyncNameComparer.Instance.Equals(from[f], to[t])) return null;
        while (f > 0 && t > 0 && SyncNameComparer.Instance.Equals(from[f - 1], to[t - 1])) { f--; t--; }
        // Null when the shared tail uses up either path, as with "docs/a.txt" to "y/docs/a.txt".
        if (f == 0 || t == 0) return null;
        // "x/docs/a.txt" to "y/docs/a.txt" gives ("x", "y").
        return (string.Join('/', from[..f]), string.Join('/', to[..t]));
    }
}
