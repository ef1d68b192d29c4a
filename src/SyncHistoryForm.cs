/*
 * Builds a fixed-size dialog that shows the given history lines in a read-only list with the first
 * entry selected, plus a Close button that Escape also triggers.
 */
namespace ExplorerNative;

using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Lists the most recent reconcile history lines (newest first) in a copyable, readable format.
/// </summary>
internal sealed class SyncHistoryForm : Form
{
    public SyncHistoryForm(string title, IReadOnlyList<string> lines)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(640, 420);
        Font = SystemFonts.MessageBoxFont;

        // The ampersand makes W the Alt access key shown on this label.
        Label heading = new()
        {
            Text = "&What happened, newest first:",
            AutoSize = true,
            Location = new Point(12, 12),
        };

        DriveMonitorForm.LineList list = new()
        {
            Location = new Point(12, 32),
            Size = new Size(616, 340),
            AccessibleName = "What happened, newest first",
            TabIndex = 0,
        };
        list.SetLines(lines, followNewest: false);
        // Index 0 is set only when lines exist, so an empty history leaves nothing selected
        // instead of an out-of-range index.
        if (lines.Count > 0) list.SelectedIndex = 0;

        Button close = new()
        {
            Text = "Close",
            DialogResult = DialogResult.Cancel,
            Location = new Point(548, 382),
            Size = new Size(80, 28),
            TabIndex = 1,
        };

        Controls.AddRange(new Control[] { heading, list, close });
        // Escape now clicks Close, whose DialogResult.Cancel ends the dialog.
        CancelButton = close;
    }
}
