namespace ExplorerNative;

/// <summary>
/// Writes and extracts archives, each format through the engine its record names: Zip in
/// process, Tar in process with its compression, and the rest through the system's tar.
/// </summary>
internal static class ArchiveEngine
{
    /// <summary>How many entries are compressed or extracted at once: compressing keeps a
    /// processor busy, so one each.</summary>
    public static int RecommendedThreads => Math.Max(1, Environment.ProcessorCount);

    /// <summary>
    /// Where an inner path lands under root, or null when it lands outside root or nowhere.
    /// <paramref name="target"/> is where it would land, and null when it names nothing at all.
    /// </summary>
    public static string? SafeTarget(string root, string inner, out string? target) =>
        throw new NotImplementedException("Archives");

    public static Task<ArchiveResult> CompressAsync(string[] paths, string archivePath, ArchiveFormat format,
        ArchiveLevel level, int threads, IProgress<TransferProgress> progress, CancellationToken token) =>
        throw new NotImplementedException("Archives");

    /// <summary>Extracts the whole archive into destination. Under <see cref="PasteConflictPolicy.Ask"/>
    /// the clashing names are handed to <paramref name="ask"/>, from a worker thread.</summary>
    public static Task<ArchiveResult> ExtractAsync(string archivePath, string destination, PasteConflictPolicy policy,
        Func<IReadOnlyList<string>, FileOperations.ConflictChoice> ask, int threads,
        IProgress<TransferProgress> progress, CancellationToken token) =>
        throw new NotImplementedException("Archives");
}
