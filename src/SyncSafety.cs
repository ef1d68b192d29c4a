namespace ExplorerNative;

/// <summary>Guards against a delete that would take a synced folder's other end with it.</summary>
internal static class SyncSafety
{
    /// <summary>
    /// The pairs whose folder is one of the paths or inside one of them. driveUs is true when the
    /// path hit the pair's Drive folder, false when it hit the folder on the PC.
    /// </summary>
    public static List<(DriveSyncPair pair, bool driveUs)> PairsTouchedBy(string[] paths,
        IReadOnlyList<DriveSyncPair> pairs, string? letter, Func<string, string?> idOf) =>
        throw new NotImplementedException("Google Drive folder sync");
}
