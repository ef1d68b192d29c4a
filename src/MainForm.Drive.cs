namespace ExplorerNative;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// A folder's rows: Drive lists its own folders first, then the folder is read, offering rows
    /// to <paramref name="partial"/> as they come.
    /// </summary>
    private List<Entry> ReadFolder(GoogleDrive? drive, string path, ProgressiveLoad partial, CancellationToken token) =>
        new DriveLoad
        {
            drive = drive,
            load = new LoadState { form = this, path = path, partial = partial, token = token },
        }.Enumerate();

    /// <summary>The names in a Drive folder now, listed afresh; null when it cannot be listed.</summary>
    private HashSet<string>? ChildrenOf(string destination) =>
        Drive is { } drive ? new DriveNames { drive = drive, destination = destination }.RefreshNames() : null;

    /// <summary>Files and bytes under the Drive paths, counted by listing them.</summary>
    private Task<(int Files, long Bytes)> AccurateDriveSize(GoogleDrive drive, string[] paths) =>
        new Measurement
        {
            drive = drive,
            // Nothing here shows the folders as they are counted, and the count is not cancelled.
            transfer = new TransferState { paths = paths, cts = new CancellationTokenSource(), countingHandler = static _ => { } },
        }.Measure();
}
