namespace ExplorerNative;

/// <summary>The small rules that copying, moving and making new items share.</summary>
public static class FileOperations
{
    /// <summary>What the person chose when items being brought in clash with items already there.</summary>
    public enum ConflictChoice
    {
        /// <summary>Replace what is there.</summary>
        Overwrite,
        /// <summary>Leave what is there and bring nothing in its place.</summary>
        Skip,
        /// <summary>Keep both, the arrival under a new name.</summary>
        Rename,
        /// <summary>Merge folders and bring only what is missing.</summary>
        FillGaps,
        /// <summary>Do nothing at all.</summary>
        Cancel
    }

    /// <summary>
    /// How many files a copy works on at once. Copying waits on the disk more than on the
    /// processor, so a small machine still gets two lanes, and past eight a disk only seeks more.
    /// </summary>
    public static int RecommendedThreads => Math.Clamp(Environment.ProcessorCount, 2, 8);

    /// <summary>
    /// Whether two paths name the same place, as Windows compares them: ignoring case, a
    /// trailing separator and the long-path prefix. A path that cannot be made full is compared
    /// as written.
    /// </summary>
    public static bool SamePath(string a, string b)
    {
        try
        {
            return string.Equals(Comparable(a), Comparable(b), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The path itself when nothing of that name is there, otherwise the first free
    /// "name (2).ext", "name (3).ext" and so on. A folder's name is numbered whole, since a dot in
    /// it does not start an extension. <paramref name="claimed"/> holds full paths already
    /// promised to others, which count as taken although nothing is on disk yet.
    /// </summary>
    public static string UniqueName(string path, ICollection<string>? claimed = null, bool folder = false)
    {
        if (!Taken(path, claimed)) return path;
        var directory = Path.GetDirectoryName(path) ?? "";
        var name = Path.GetFileName(path);
        var stem = folder ? name : Path.GetFileNameWithoutExtension(name);
        var extension = folder ? "" : Path.GetExtension(name);
        // A name that is all extension, such as ".gitignore", is numbered after the whole name.
        if (stem.Length == 0) { stem = name; extension = ""; }
        for (var n = 2; ; n++)
        {
            var candidate = Path.Combine(directory, $"{stem} ({n}){extension}");
            if (!Taken(candidate, claimed)) return candidate;
        }
    }

    private static bool Taken(string path, ICollection<string>? claimed)
    {
        if (claimed is not null && claimed.Contains(path)) return true;
        var exact = Exact(path);
        return File.Exists(exact) || Directory.Exists(exact);
    }

    /// <summary>
    /// A name ending in a dot or a space is trimmed by Windows before it is looked up, so
    /// "report." would be found as "report"; the long-path form asks for the name as written.
    /// </summary>
    private static string Exact(string path)
    {
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) return path;
        var name = Path.GetFileName(path);
        if (name.Length == 0 || name is "." or ".." || (!name.EndsWith('.') && !name.EndsWith(' '))) return path;
        if (!Path.IsPathFullyQualified(path)) return path;
        return path.StartsWith(@"\\", StringComparison.Ordinal)
            ? @"\\?\UNC\" + path[2..]
            : @"\\?\" + path;
    }

    private static string Comparable(string path)
    {
        // The long-path form is taken as written, since making it full changes nothing.
        if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) path = @"\\" + path[8..];
        else if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) path = path[4..];
        else path = Path.GetFullPath(path);
        return Path.TrimEndingDirectorySeparator(path);
    }
}
