namespace ExplorerNative;

internal sealed partial class DriveSizeIndex
{
    /// <summary>
    /// Brings the list up to date: the saved copy first, a whole listing when there is nothing
    /// to follow on from, otherwise the changes since the bookmark.
    /// </summary>
    private Task RefreshCore(DriveClient client, CancellationToken token, bool justBuilt = false) =>
        throw new NotImplementedException("Google Drive");
}
