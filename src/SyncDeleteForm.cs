using System.Windows.Forms;

namespace ExplorerNative;

/// <summary>
/// Asked before deleting a synced folder: whether its other end goes too, or only this one, or
/// nothing.
/// </summary>
internal sealed class SyncDeleteForm : Form
{
    public SyncDeleteForm(List<DriveSyncPair> pairs, bool onDrive)
    {
        Text = "Delete a synced folder";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        Font = SystemFonts.MessageBoxFont;
        ClientSize = new Size(560, 230);

        string names = string.Join(", ", pairs.Select(DriveMonitor.DisplayName));
        string here = onDrive ? "on Google Drive" : "on this PC";
        string there = onDrive ? "on this PC" : "on Google Drive";
        // The second button and the question about the other side appear only when at least one
        // pair copies deletions.
        bool copies = pairs.Any(p => p.CopyDeletes);
        var question = new Label
        {
            Text = (pairs.Count == 1 ? $"{names} is synced." : $"These are synced: {names}.")
                + $" Deleting it {here} stops the syncing." + (copies
                    ? $" Delete its copy {there} as well?"
                    : $" Its copy {there} is kept."),
            AutoSize = false,
            Location = new Point(12, 12),
            Size = new Size(536, 80),
        };
        var onlyHere = new Button
        {
            Text = "Stop syncing and delete it &only " + here,
            Location = new Point(12, 100), Size = new Size(536, 30), TabIndex = 0,
        };
        // Only a pair that copies deletions has another side to delete.
        var both = new Button
        {
            Text = "Delete it on &both sides",
            Location = new Point(12, 138), Size = new Size(536, 30), TabIndex = 1, Visible = copies,
        };
        var cancel = new Button
        {
            Text = "Cancel", DialogResult = DialogResult.Cancel,
            Location = new Point(468, 186), Size = new Size(80, 30), TabIndex = 2,
        };
        // Choice is set only by these two buttons. Cancel, Escape or closing the window leave it
        // at Cancel.
        onlyHere.Click += (_, _) => { Choice = SyncDeleteChoice.RemoveSyncThenDelete; DialogResult = DialogResult.OK; };
        both.Click += (_, _) => { Choice = SyncDeleteChoice.DeleteAnyway; DialogResult = DialogResult.OK; };
        Controls.AddRange([question, onlyHere, both, cancel]);
        CancelButton = cancel;
        // Enter picks deleting only on this side, which never touches the other copy.
        AcceptButton = onlyHere;
        // The question is given as the window's description so that it is read out with the
        // dialog.
        AccessibleDescription = question.Text;
    }

    /// <summary>What the user chose; Cancel when the window was closed.</summary>
    public SyncDeleteChoice Choice { get; private set; } = SyncDeleteChoice.Cancel;
}
