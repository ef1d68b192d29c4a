namespace ExplorerNative;

/// <summary>
/// Keeps each synced folder pair in step with Google Drive, in the pair's mode, and keeps what
/// each pair last saw outside the settings.
/// </summary>
internal sealed class DriveMonitor
{
    /// <summary>The running monitor; null while Google Drive is off.</summary>
    public static DriveMonitor? Current { get; set; }

    /// <summary>How a keep-on-Drive-only or put-back ended, in words for the user.</summary>
    public sealed record DriveOnlyOutcome(bool Done, string Message);

    /// <summary>Drops what is kept for pairs that are no longer in the list.</summary>
    public static void ForgetRemovedPairs(List<DriveSyncPair> kept) =>
        throw new NotImplementedException("Google Drive folder sync");

    /// <summary>The pair's name as the user knows it.</summary>
    public static string DisplayName(DriveSyncPair pair) =>
        throw new NotImplementedException("Google Drive folder sync");

    /// <summary>The pairs being kept in step.</summary>
    public IReadOnlyList<DriveSyncPair> Pairs => throw new NotImplementedException("Google Drive folder sync");

    /// <summary>Whether every pair is paused.</summary>
    public bool AllPaused => throw new NotImplementedException("Google Drive folder sync");

    /// <summary>Replaces the pairs, saving them and starting or stopping their syncing.</summary>
    public void SetPairs(List<DriveSyncPair> pairs) =>
        throw new NotImplementedException("Google Drive folder sync");

    /// <summary>Syncs every pair now; what was done, in words.</summary>
    public string SyncAllNow() => throw new NotImplementedException("Google Drive folder sync");

    /// <summary>Pauses or resumes every pair; what was done, in words.</summary>
    public string PauseAll(bool pause) => throw new NotImplementedException("Google Drive folder sync");

    /// <summary>Checks a folder of the pair against Drive, then keeps it on Drive only.</summary>
    public Task<DriveOnlyOutcome> KeepOnDriveOnlyAsync(string pairId, string relative) =>
        throw new NotImplementedException("Google Drive folder sync");

    /// <summary>Brings a Drive-only folder of the pair back onto the PC.</summary>
    public Task<DriveOnlyOutcome> PutBackOnPcAsync(string pairId, string relative) =>
        throw new NotImplementedException("Google Drive folder sync");
}
