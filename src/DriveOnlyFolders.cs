namespace ExplorerNative;

/// <summary>
/// Explicit remote-only subtree rules for one Drive pair. Paths are relative
/// to the pair root, slash-separated, case-insensitive, and prefix-only: only
/// those exact folders and their descendants are skipped; a same-name sibling
/// stays in scope.
/// </summary>
public static class DriveOnlyFolders
{
    /// <summary>
    /// "\a\b\" becomes "a/b": backslashes become slashes, then outer slashes go.
    /// </summary>
    public static string Normal(string relative) => relative.Replace('\\', '/').Trim('/');

    public static bool Covers(IReadOnlyList<string>? folders, string path)
    {
        if (folders == null || folders.Count == 0 || path.Length == 0)
            return false;
        // Both sides go through the same key, so a rule and a path compare under one name form.
        var p = SyncNameComparer.Key(Normal(path));
        foreach (var f in folders)
        {
            var n = SyncNameComparer.Key(Normal(f ?? ""));
            // A blank or slash-only rule would match everything under the prefix test, so it is
            // skipped.
            if (n.Length == 0)
                continue;
            // With rule "a/b", "a/b" and "a/b/c" match but "a/bc" does not, because the next
            // character must be a slash.
            if (p.Length == n.Length
                ? p.Equals(n, StringComparison.OrdinalIgnoreCase)
                : p.Length > n.Length && p[n.Length] == '/' &&
                  p.StartsWith(n, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>A path exactly naming an entry in the configured list.</summary>
    public static bool Names(IReadOnlyList<string>? folders, string relative)
    {
        if (folders == null)
            return false;
        var target = Normal(relative);
        return folders.Any(f =>
            SyncNameComparer.Instance.Equals(Normal(f ?? ""), target));
    }

    // ----- path-to-pair resolution on either side ----------------------------
    // Given a local or Drive path, find the pair it belongs to and the path
    // relative to that pair's root.

    private static string Norm(string p) => p.Replace('/', '\\').TrimEnd('\\');

    /// <summary>The pair whose local folder contains <paramref name="path"/>, with the rule-normalised relative path under it. Longest root wins.</summary>
    public static (DriveSyncPair Pair, string Relative)? OnPc(string path, IEnumerable<DriveSyncPair> pairs)
    {
        // "C:\x\" and "C:/x" both become "C:\x", so roots and paths compare alike.
        var p = Norm(path);
        (DriveSyncPair Pair, string Relative)? best = null;
        var bestLen = -1;
        foreach (var pair in pairs)
        {
            if (string.IsNullOrEmpty(pair.LocalFolder))
                continue;
            var root = Norm(pair.LocalFolder);
            // The path must be strictly below the root: the root itself, or "C:\xy" against root
            // "C:\x", is rejected.
            if (p.Length <= root.Length + 1 || p[root.Length] != '\\' ||
                !p.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                continue;
            // Nested roots: the deepest pair wins, and on equal length the first one listed stays.
            if (root.Length > bestLen)
            {
                best = (pair, Normal(p.Substring(root.Length + 1)));
                bestLen = root.Length;
            }
        }
        return best;
    }

    /// <summary>
    /// Reverse of <see cref="OnPc"/>: the pair whose remote mirror contains a
    /// path under <paramref name="driveLetter"/>. Folder IDs of the path's
    /// ancestors are checked first, because folders can be renamed remotely.
    /// Pair-stored paths are only a fallback for folders whose ID is not known
    /// or still matches the pair.
    /// </summary>
    public static (DriveSyncPair Pair, string Relative)? OnDrive(
        string path,
        IEnumerable<DriveSyncPair> pairs,
        string? driveLetter,
        Func<string, string?> idOf)
    {
        if (string.IsNullOrEmpty(driveLetter))
            return null;
        var root = Norm(driveLetter);
        var p = Norm(path);
        // The drive root itself, or any path outside the drive, has no pair.
        if (p.Length <= root.Length + 1 || p[root.Length] != '\\' ||
            !p.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            return null;

        var synced = pairs.Where(pair => !string.IsNullOrEmpty(pair.DriveFolderId)).ToList();
        // Walks up from the parent to just above the drive root, so the nearest ancestor with a
        // known pair id wins.
        for (string? dir = Path.GetDirectoryName(p); dir != null && dir.Length > root.Length;
            dir = Path.GetDirectoryName(dir))
        {
            var id = idOf(dir);
            var pair = id == null ? null : synced.FirstOrDefault(x => x.DriveFolderId == id);
            if (pair != null)
            {
                // The relative part is taken from the matched folder, not from the pair's stored
                // path.
                return (pair, Normal(p.Substring(dir.Length + 1)));
            }
        }

        foreach (var pair in synced)
        {
            var mirror = pair.DriveFolderPath ?? "";
            if (mirror.Length == 0)
                continue;
            // "My Drive/a/b" becomes "a/b" below the drive root; a bare "My Drive" maps to the
            // root itself.
            var rel = mirror.StartsWith("My Drive", StringComparison.OrdinalIgnoreCase)
                ? mirror.Substring("My Drive".Length).TrimStart('/')
                : mirror;
            var expected = rel.Length == 0 ? root : root + "\\" + Norm(rel);
            if (p.Length <= expected.Length + 1 || p[expected.Length] != '\\' ||
                !p.StartsWith(expected, StringComparison.OrdinalIgnoreCase))
                continue;
            var cachedId = idOf(expected);
            // A known id that differs means that folder now belongs elsewhere, so the stored path
            // is not trusted.
            if (cachedId == null || cachedId == pair.DriveFolderId)
                return (pair, Normal(p.Substring(expected.Length + 1)));
        }
        return null;
    }

    /// <summary>True when a pair can meaningfully carry drive-only subfolders.</summary>
    public static bool Offered(DriveSyncPair pair) =>
        pair.IncludeSubfolders && pair.Mode != SyncMode.UploadOnly;
}
