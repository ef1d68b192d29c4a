namespace ExplorerNative;

/// <summary>Reads an archive through without writing anything, to say whether it is intact.</summary>
internal static class ArchiveTester
{
    /// <summary>Whether the file's name is of a format that can be read through.</summary>
    public static bool CanTest(string path) => ArchiveFormats.FromName(path) is { CanExtract: true };

    public static ArchiveTestResult Test(string archivePath, IProgress<TransferProgress> progress, CancellationToken token) =>
        throw new NotImplementedException("Archives");
}
