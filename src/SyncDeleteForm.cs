using System.Windows.Forms;

namespace ExplorerNative;

/// <summary>
/// Asked before deleting a synced folder: whether its other end goes too, or only this one, or
/// nothing.
/// </summary>
internal sealed class SyncDeleteForm : Form
{
    public SyncDeleteForm(List<DriveSyncPair> pairs, bool onDrive) =>
        throw new NotImplementedException("Google Drive folder sync");

    /// <summary>What the user chose; Cancel when the window was closed.</summary>
    public SyncDeleteChoice Choice { get; private set; } = SyncDeleteChoice.Cancel;
}
