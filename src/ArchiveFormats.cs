namespace ExplorerNative;

/// <summary>
/// The archive formats known here, found by name or by what a file begins with. A format made
/// of a tar and a compression ("photos.tar.gz") is one format, and its name wins over the
/// shorter one it ends with.
/// </summary>
internal static class ArchiveFormats
{
    public static ArchiveFormat Zip { get; } =
        new("zip", "Zip", ".zip", [".zip"], true, ArchiveEngineKind.Zip);

    public static IReadOnlyList<ArchiveFormat> All { get; } =
    [
        Zip,
        new("7z", "7z", ".7z", [".7z"], true, ArchiveEngineKind.BsdTar),
        new("tar", "Tar", ".tar", [".tar"], true, ArchiveEngineKind.Tar),
        new("tar.gz", "Tar, gzip compressed", ".tar.gz", [".tar.gz", ".tgz"], true, ArchiveEngineKind.Tar),
        new("tar.bz2", "Tar, bzip2 compressed", ".tar.bz2", [".tar.bz2", ".tbz2", ".tbz"], true, ArchiveEngineKind.BsdTar),
        new("tar.xz", "Tar, xz compressed", ".tar.xz", [".tar.xz", ".txz"], true, ArchiveEngineKind.BsdTar),
        new("tar.zst", "Tar, Zstandard compressed", ".tar.zst", [".tar.zst", ".tzst"], true, ArchiveEngineKind.BsdTar),
        // These compress one file and hold nothing else, so they are offered only for one file.
        new("gz", "Gzip", ".gz", [".gz"], true, ArchiveEngineKind.Tar, SingleFile: true),
        new("bz2", "Bzip2", ".bz2", [".bz2"], true, ArchiveEngineKind.BsdTar, SingleFile: true),
        new("xz", "Xz", ".xz", [".xz"], true, ArchiveEngineKind.BsdTar, SingleFile: true),
        new("zst", "Zstandard", ".zst", [".zst"], true, ArchiveEngineKind.BsdTar, SingleFile: true),
        // Read, never written.
        new("rar", "RAR", ".rar", [".rar"], false, ArchiveEngineKind.BsdTar),
        new("cab", "Cabinet", ".cab", [".cab"], false, ArchiveEngineKind.BsdTar),
    ];

    /// <summary>The format with this id, as remembered in the settings; null for an unknown one.</summary>
    public static ArchiveFormat? ById(string? id) =>
        id is null ? null : All.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The format the file's name says, by its longest matching extension; nothing is read.</summary>
    public static ArchiveFormat? FromName(string path) => Match(path).Format;

    /// <summary>
    /// The file's name without the archive's extension, "photos" for "photos.tar.gz": the name of
    /// the folder it extracts into.
    /// </summary>
    public static string BaseName(string path)
    {
        var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var (_, extension) = Match(name);
        if (extension is not null && name.Length > extension.Length) return name[..^extension.Length];
        var plain = Path.GetFileNameWithoutExtension(name);
        return plain.Length > 0 ? plain : name;
    }

    /// <summary>
    /// The format the file's first bytes say, whatever it is called, or null for a file that
    /// is none of them or cannot be read. A compression says nothing of whether a tar is
    /// inside it, so there the name decides between "x.tar.gz" and "x.gz". Reads the disk, so
    /// it belongs off the window's thread.
    /// </summary>
    public static ArchiveFormat? Identify(string path)
    {
        var head = new byte[512];
        int read;
        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.None);
            read = file.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
        var h = head.AsSpan(0, read);
        if (h.StartsWith("PK\x03\x04"u8) || h.StartsWith("PK\x05\x06"u8) || h.StartsWith("PK\x07\x08"u8)) return Zip;
        if (h.StartsWith(new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C })) return ById("7z");
        if (h.StartsWith("Rar!\x1A\x07"u8)) return ById("rar");
        if (h.StartsWith("MSCF"u8)) return ById("cab");
        if (h.StartsWith(new byte[] { 0x1F, 0x8B })) return Compressed(path, "tar.gz", "gz");
        if (h.StartsWith("BZh"u8)) return Compressed(path, "tar.bz2", "bz2");
        if (h.StartsWith(new byte[] { 0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00 })) return Compressed(path, "tar.xz", "xz");
        if (h.StartsWith(new byte[] { 0x28, 0xB5, 0x2F, 0xFD })) return Compressed(path, "tar.zst", "zst");
        // Both the POSIX "ustar\0" and the older GNU "ustar  " start the same way.
        if (h.Length >= 262 && h.Slice(257, 5).SequenceEqual("ustar"u8)) return ById("tar");
        return null;
    }

    private static ArchiveFormat? Compressed(string path, string tarId, string plainId) =>
        FromName(path)?.Id == tarId ? ById(tarId) : ById(plainId);

    private static (ArchiveFormat? Format, string? Extension) Match(string path)
    {
        var name = Path.GetFileName(path);
        ArchiveFormat? best = null;
        string? bestExtension = null;
        foreach (var format in All)
            foreach (var extension in format.Extensions)
                if (name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
                    && (bestExtension is null || extension.Length > bestExtension.Length))
                {
                    best = format;
                    bestExtension = extension;
                }
        return (best, bestExtension);
    }
}
