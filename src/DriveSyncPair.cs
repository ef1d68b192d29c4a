using System.Text.Json.Serialization;

namespace ExplorerNative;

/// <summary>
/// One synced folder pair — a local folder and the matching folder on Google
/// Drive, in one of the three modes: UploadOnly (one-way up), DownloadOnly
/// (one-way down), TwoWay (both ways).
/// </summary>
public sealed class DriveSyncPair
{
    /// <summary>
    /// A fresh 32-hex-digit id per new pair; a deserialized pair gets the stored value in its
    /// place.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string LocalFolder { get; set; } = "";
    public string DriveFolderId { get; set; } = "";
    public string DriveFolderPath { get; set; } = "";
    public SyncMode Mode { get; set; } = SyncMode.TwoWay;
    public bool CopyDeletes { get; set; }
    public bool IncludeSubfolders { get; set; } = true;
    public string SkipExtensions { get; set; } = "";
    /// <summary>
    /// Not serialized, so every loaded pair comes back with one minute.
    /// </summary>
    [JsonIgnore] public int CheckMinutes { get; set; } = 1;

    /// <summary>Remove the local file once it has been uploaded.</summary>
    public bool DeleteAfterUpload { get; set; }

    /// <summary>
    /// True for the pair design where removing a local file frees disk space:
    /// one-way up, delete after a successful upload, and no delete propagation
    /// that would turn that local removal into a remote deletion.
    /// </summary>
    [JsonIgnore]
    public bool FreesUpSpace => DeleteAfterUpload && Mode == SyncMode.UploadOnly && !CopyDeletes;

    /// <summary>
    /// Copied by Copy, so a task holding a copy keeps the paused state it was handed.
    /// </summary>
    public bool Paused { get; set; }

    /// <summary>
    /// Drive-only subfolder paths, relative to the pair root. Those folders and
    /// everything under them stay on Drive and are not synced.
    /// </summary>
    public List<string> DriveOnlyFolders { get; set; } = [];

    /// <summary>Skip files bigger than this many megabytes. 0 means no limit.</summary>
    public int MaxFileMegabytes { get; set; }

    /// <summary>What to do when a file changed on both sides — pinned to one
    /// side per pair instead of asking each time.</summary>
    public ConflictChoice WhenBothChanged { get; set; }

    /// <summary>A guaranteed-independent copy. Callers mutate pairs in-place
    /// then Save(); handing a background sync task the live instance would race.
    /// (Strings are immutable so ref copy is fine; the only mutable field is the list.)</summary>
    public DriveSyncPair Copy()
    {
        // MemberwiseClone shares the list reference, so the list is replaced below; a null list
        // becomes an empty one.
        var c = (DriveSyncPair)MemberwiseClone();
        c.DriveOnlyFolders = new List<string>(this.DriveOnlyFolders ?? new List<string>());
        return c;
    }
}
