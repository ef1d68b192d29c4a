namespace ExplorerNative;

/// <summary>What the compress dialog was told: the archive to write, its format and how hard to
/// compress.</summary>
internal sealed record ArchiveRequest(string Path, ArchiveFormat Format, ArchiveLevel Level);
