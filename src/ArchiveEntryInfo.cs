namespace ExplorerNative;

/// <summary>One entry as an archive's reader reports it, before its name is checked: the name
/// is the archive's own, with whatever separators and prefixes it was stored with.</summary>
internal readonly record struct ArchiveEntryInfo(string Name, bool IsDirectory, long Size, DateTime Modified);
