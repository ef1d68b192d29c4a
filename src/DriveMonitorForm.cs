using System.Windows.Forms;

namespace ExplorerNative;

/// <summary>The synced folder pairs: add, change, remove, pause, and what each has done.</summary>
internal sealed class DriveMonitorForm : Form
{
    public DriveMonitorForm(List<DriveSyncPair> pairs) =>
        throw new NotImplementedException("Google Drive folder sync");

    internal bool MaySpeak { get; init; } = true;

    /// <summary>Whether the configurator is offered on the File menu: only with Google Drive on.</summary>
    public static bool OnFileMenu(Settings settings) => settings.GoogleDriveEnabled;

    /// <summary>A list of lines that can be replaced while the user is reading it.</summary>
    internal sealed class LineList : ListBox
    {
        /// <summary>
        /// Shows these lines; followNewest keeps the newest in view as lines arrive.
        /// </summary>
        public void SetLines(IReadOnlyList<string> lines, bool followNewest) =>
            throw new NotImplementedException("Google Drive folder sync");
    }
}
