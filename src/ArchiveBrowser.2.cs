namespace ExplorerNative;

/// <summary>
/// An archive shown as a folder. Inside it every item has a path made of the archive's own path
/// and the item's name in the archive ("C:\Music\songs.zip\live\one.mp3"), so the folder view
/// and the address box treat it like any other; the name in the archive is the inner path,
/// '/'-separated, "" for the top.
/// </summary>
internal static class ArchiveBrowser
{
    /// <summary>Where members are extracted to be opened or copied. Nothing there is the only copy of anything.</summary>
    public static string CacheRoot { get; } = Path.Combine(Path.GetTempPath(), "ExplorerNative-Archives");

    /// <summary>Whether Enter on the file opens it as a folder, judged by its name alone.</summary>
    public static bool CanBrowse(string path) => ArchiveFormats.FromName(path) is { CanExtract: true };

    /// <summary>Reads the archive's list of entries into a tree, marking it damaged or partial
    /// when the read could not finish.</summary>
    public static ArchiveListing Open(string archivePath, IProgress<TransferProgress> progress, CancellationToken token) =>
        throw new NotImplementedException("Archives");

    /// <summary>The path the folder view shows for an item in the archive.</summary>
    public static string VirtualPath(string archivePath, string inner) =>
        inner.Length == 0
            ? archivePath
            : archivePath.TrimEnd('\\', '/') + "\\" + inner.Replace('/', '\\');

    /// <summary>The inner path of a path shown in the folder view: "" for the archive itself,
    /// null for a path outside it.</summary>
    public static string? InnerPathOf(string archivePath, string path)
    {
        var root = archivePath.TrimEnd('\\', '/');
        var p = path.TrimEnd('\\', '/');
        if (string.Equals(p, root, StringComparison.OrdinalIgnoreCase)) return "";
        if (p.Length > root.Length + 1 && p.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            && p[root.Length] is '\\' or '/')
            return ExtractionRules.Normalise(p[(root.Length + 1)..]);
        return null;
    }

    /// <summary>The folder an inner path is in; "" for an item at the top.</summary>
    public static string ParentOf(string inner)
    {
        var i = inner.LastIndexOf('/');
        return i < 0 ? "" : inner[..i];
    }

    /// <summary>A new, empty folder under the cache, never handed out before, so two extractions
    /// for the same purpose never share one.</summary>
    public static string NewCacheFolder(string purpose)
    {
        var folder = Path.Combine(CacheRoot, purpose + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Extracts one member into the cache and returns where it landed.</summary>
    public static string ExtractOne(ArchiveListing archive, string inner, IProgress<TransferProgress> progress, CancellationToken token) =>
        throw new NotImplementedException("Archives");

    /// <summary>Extracts the chosen members, folders with all they hold, into the folder given, and
    /// returns the top-level items that arrived; what could not be extracted is added to errors.</summary>
    public static List<string> ExtractSelection(ArchiveListing archive, IReadOnlyList<string> inners, string folder,
        IProgress<TransferProgress> progress, List<string> errors, CancellationToken token) =>
        throw new NotImplementedException("Archives");
}
