namespace ExplorerNative;

/// <summary>Where a navigation lands and what it waits for, worked out from the paths alone.</summary>
internal static class NavigationHistory
{
    private const string DrivesPath = "::drives";
    private const string AppleMusicRoot = "::applemusic";

    /// <summary>
    /// The row of <paramref name="destination"/> that leads down to <paramref name="cameFrom"/>:
    /// going up from C:\a\b\c to C:\a lands on C:\a\b. In the drives list that is the drive's root
    /// (or Apple Music). Null when the place left is not inside the destination.
    /// </summary>
    public static string? ChildOnPathTo(string? destination, string? cameFrom)
    {
        if (string.IsNullOrEmpty(destination) || string.IsNullOrEmpty(cameFrom)) return null;
        if (destination == DrivesPath)
        {
            if (cameFrom == DrivesPath) return null;
            if (cameFrom.StartsWith(AppleMusicRoot, StringComparison.OrdinalIgnoreCase)) return AppleMusicRoot;
            if (cameFrom.StartsWith("::", StringComparison.Ordinal)) return null;
            try { return Path.GetPathRoot(cameFrom) is { Length: > 0 } root ? root : null; }
            catch (ArgumentException) { return null; }
        }

        string parent = destination.TrimEnd('\\');
        if (cameFrom.Length <= parent.Length + 1
            || !cameFrom.StartsWith(parent, StringComparison.OrdinalIgnoreCase)
            || cameFrom[parent.Length] != '\\')
            return null;
        int next = cameFrom.IndexOf('\\', parent.Length + 1);
        string child = next < 0 ? cameFrom : cameFrom[..next];
        return child.Length > parent.Length + 1 ? child : null;
    }

    /// <summary>
    /// Whether a folder to start in is on Google Drive's letter while that letter is not on the
    /// computer yet: such a place is waited for rather than probed and given up on. Never when
    /// Google Drive is off (no letter).
    /// </summary>
    public static bool WaitsForDrive(string? path, string? letter, bool shown)
    {
        if (shown || string.IsNullOrEmpty(path) || string.IsNullOrEmpty(letter)) return false;
        return path.Length >= 2 && path[1] == ':' && char.IsAsciiLetter(path[0])
            && char.ToUpperInvariant(path[0]) == char.ToUpperInvariant(letter[0]);
    }

    /// <summary>The same place on another drive letter ("G:" or "G:\"); a path without a letter is kept.</summary>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(path))]
    public static string? RebaseOnLetter(string? path, string? letter)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(letter) || !char.IsAsciiLetter(letter[0])) return path;
        if (path.Length < 2 || path[1] != ':' || !char.IsAsciiLetter(path[0])) return path;
        return char.ToUpperInvariant(letter[0]) + path[1..];
    }
}
