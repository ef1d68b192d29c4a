namespace ExplorerNative;

/// <summary>The digest remembered against a file's size and modified time at that moment.</summary>
public sealed record SyncHashEntry(long Size, DateTime ModifiedUtc, string Md5);

public static class SyncHashes
{
    /// <summary>
    /// Which of the wanted files still have a digest that belongs to them, and which have to be
    /// read again. There is no digest without the size and time it was computed for, so a
    /// replaced file is found rather than believed.
    /// </summary>
    public static (Dictionary<string, string> have, List<string> toRead) Split(
        IEnumerable<string> wanted,
        IReadOnlyDictionary<string, SyncFile> local,
        IReadOnlyDictionary<string, SyncHashEntry> cache)
    {
        // Paths that differ only in case share one entry here, and the later one wins.
        var have = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var toRead = new List<string>();
        foreach (var path in wanted)
        {
            // A digest counts only while the file is still here with exactly the size and time it
            // was computed for. Anything else is read again.
            if (cache.TryGetValue(path, out var stored) && local.TryGetValue(path, out var there)
                && stored.Size == there.Size && stored.ModifiedUtc == there.ModifiedUtc)
                have[path] = stored.Md5;
            else
                toRead.Add(path);
        }
        return (have, toRead);
    }
}
