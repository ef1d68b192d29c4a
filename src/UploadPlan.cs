namespace ExplorerNative;

/// <summary>One local file to upload, with the folder it sits in relative
/// to what was chosen.</summary>
public sealed record UploadFile(string LocalPath, string RelativeFolder, long Size);

/// <summary>What one upload intake resolved to: the files, the folders to
/// create, the source folders they came from and the total size.</summary>
public sealed record UploadWork(
    IReadOnlyList<UploadFile> Files,
    IReadOnlyList<string> Folders,
    IReadOnlyList<string> SourceFolders,
    long TotalBytes)
{
    /// <summary>Names of the chosen source items.</summary>
    public IReadOnlyList<string> SourceNames { get; init; }

    /// <summary>Entries that could not be read.</summary>
    public IReadOnlyList<string> Unreadable { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Folders alone still count as work, since empty folders are created on the remote side.
    /// </summary>
    public bool IsEmpty => Files.Count == 0 && Folders.Count == 0;
}

/// <summary>What an upload has managed so far, in one place.</summary>
public sealed record UploadTally(
    long BytesDone, long BytesTotal,
    int FilesDone, int FilesTotal,
    string CurrentItem);
