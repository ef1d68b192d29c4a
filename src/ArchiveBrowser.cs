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
    public static ArchiveListing Open(string archivePath, IProgress<TransferProgress> progress, CancellationToken token)
    {
        progress.Report(new TransferProgress(0, 0, 0, 0, "Reading " + Path.GetFileName(archivePath), 0, TimeSpan.Zero, ItemIsStatus: true));
        // What the file is decides how it is read, whatever it is called.
        var format = ArchiveFormats.Identify(archivePath) ?? ArchiveFormats.FromName(archivePath)
            ?? throw new InvalidDataException("it is not an archive this program can open");
        var (entries, tree, damaged) = ArchiveEngine.List(archivePath, format, token);
        var file = new FileInfo(archivePath);
        // The archive as it is now: a changed archive gets its members extracted afresh.
        var key = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(
            file.FullName.ToUpperInvariant() + "|" + file.Length + "|" + file.LastWriteTimeUtc.Ticks)))[..16];
        var listing = ArchiveListing.Build(archivePath, format, tree, key, entries, token);
        listing.Damaged = damaged;
        return listing;
    }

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
    public static string ExtractOne(ArchiveListing archive, string inner, IProgress<TransferProgress> progress, CancellationToken token)
    {
        var node = archive.Find(inner) ?? throw new FileNotFoundException("It is not in the archive", inner);
        // One folder per archive as it is now, so a member opened twice is extracted once.
        var target = Path.Combine(CacheRoot, "open-" + archive.Key, inner.Replace('/', '\\'));
        if (File.Exists(target) && new FileInfo(target).Length == node.Size) return target;
        var errors = new List<string>();
        ArchiveEngine.ExtractEntries(archive.ArchivePath, archive.Format,
            (name, folder) => !folder && string.Equals(name, inner, StringComparison.OrdinalIgnoreCase) ? target : null,
            progress, node.Size, errors, token);
        if (!File.Exists(target)) throw new IOException(errors.Count > 0 ? errors[0] : "it did not come out of the archive");
        return target;
    }

    /// <summary>Extracts the chosen members, folders with all they hold, into the folder given, and
    /// returns the top-level items that arrived; what could not be extracted is added to errors.</summary>
    public static List<string> ExtractSelection(ArchiveListing archive, IReadOnlyList<string> inners, string folder,
        IProgress<TransferProgress> progress, List<string> errors, CancellationToken token)
    {
        // Each chosen item lands in the folder under its own name, and what a chosen folder holds
        // lands inside it.
        var chosen = inners.Where(i => archive.Find(i) is not null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var missing in inners.Except(chosen, StringComparer.OrdinalIgnoreCase))
            errors.Add(missing + ": it is not in the archive");
        string? Place(string name, bool isFolder)
        {
            foreach (var top in chosen)
            {
                if (string.Equals(name, top, StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith(top + "/", StringComparison.OrdinalIgnoreCase))
                {
                    var below = ParentOf(top).Length == 0 ? name : name[(ParentOf(top).Length + 1)..];
                    return Path.Combine(folder, below.Replace('/', '\\'));
                }
            }
            return null;
        }
        var bytes = chosen.Sum(c => archive.Find(c)!.Size);
        ArchiveEngine.ExtractEntries(archive.ArchivePath, archive.Format, Place, progress, bytes, errors, token);
        var arrived = new List<string>();
        foreach (var top in chosen)
        {
            var node = archive.Find(top)!;
            var landed = Path.Combine(folder, node.Name);
            // A folder the archive names only through its contents is made, even when empty.
            if (node.IsDirectory) Directory.CreateDirectory(landed);
            if (File.Exists(landed) || Directory.Exists(landed)) arrived.Add(landed);
        }
        return arrived;
    }
}
