namespace ExplorerNative;

/// <summary>Guards against a delete that would take a synced folder's other end with it.</summary>
internal static class SyncSafety
{
    /// <summary>
    /// The pairs whose folder is one of the paths or inside one of them. driveUs is true when the
    /// path hit the pair's Drive folder, false when it hit the folder on the PC.
    /// </summary>
    public static List<(DriveSyncPair pair, bool driveUs)> PairsTouchedBy(string[] paths,
        IReadOnlyList<DriveSyncPair> pairs, string? letter, Func<string, string?> idOf)
    {
        var touched = new List<(DriveSyncPair, bool)>();
        foreach (var pair in pairs)
        {
            string? onLetter = DriveFolderOnLetter(pair, letter);
            foreach (var path in paths)
            {
                if (!string.IsNullOrEmpty(pair.LocalFolder) && EqualOrAbove(path, pair.LocalFolder))
                {
                    touched.Add((pair, false));
                    break;
                }
                // The Drive folder is found by its id first, since it may have been renamed on the web.
                bool byId = !string.IsNullOrEmpty(pair.DriveFolderId) && idOf(path) == pair.DriveFolderId;
                if (byId || (onLetter is not null && EqualOrAbove(path, onLetter)))
                {
                    touched.Add((pair, true));
                    break;
                }
            }
        }
        return touched;
    }

    /// <summary>Where the pair's Drive folder shows on the letter, from the path it keeps: "My Drive/a" is "G:\a".</summary>
    internal static string? DriveFolderOnLetter(DriveSyncPair pair, string? letter)
    {
        if (string.IsNullOrEmpty(letter) || string.IsNullOrEmpty(pair.DriveFolderPath)) return null;
        string rest = pair.DriveFolderPath.StartsWith("My Drive", StringComparison.OrdinalIgnoreCase)
            ? pair.DriveFolderPath["My Drive".Length..] : pair.DriveFolderPath;
        rest = rest.Replace('/', '\\').Trim('\\');
        return letter.TrimEnd('\\') + "\\" + rest;
    }

    /// <summary>Whether path is the folder itself or a folder above it.</summary>
    private static bool EqualOrAbove(string path, string folder)
    {
        string above = path.TrimEnd('\\', '/');
        string below = folder.TrimEnd('\\', '/');
        if (above.Length == 0) return false;
        return string.Equals(above, below, StringComparison.OrdinalIgnoreCase)
            || (below.Length > above.Length && below[above.Length] is '\\' or '/'
                && below.StartsWith(above, StringComparison.OrdinalIgnoreCase));
    }
}
