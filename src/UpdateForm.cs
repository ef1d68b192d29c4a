namespace ExplorerNative;

/// <summary>Tells of a newer version and asks whether to install it.</summary>
internal sealed class UpdateForm : Form
{
    public UpdateForm(Updater.Release release)
    {
        Text = "Update available";
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        Font = SystemFonts.MessageBoxFont!;

        var heading = new Label
        {
            Text = $"Explorer Native {release.Version} is out. You have {Updater.CurrentText}. Install it now? Explorer Native restarts when it is done.",
            Dock = DockStyle.Top,
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            Padding = new Padding(8),
        };
        // The notes are a read-only box, so a screen reader can go through them line by line.
        var notes = new TextBox
        {
            Text = (release.Notes.Length > 0 ? release.Notes : "This release came with no notes.").ReplaceLineEndings("\r\n"),
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            AccessibleName = "What is new in " + release.Version,
            TabIndex = 0,
        };
        var install = new Button { Text = "&Install", DialogResult = DialogResult.OK, AutoSize = true, TabIndex = 1 };
        var later = new Button { Text = "&Not now", DialogResult = DialogResult.Cancel, AutoSize = true, TabIndex = 2 };
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Padding = new Padding(8),
        };
        buttons.Controls.Add(later);
        buttons.Controls.Add(install);
        // Fill first, then the edges, so the notes take only the room left.
        Controls.Add(notes);
        Controls.Add(heading);
        Controls.Add(buttons);
        AcceptButton = install;
        CancelButton = later;

        var m = TextRenderer.MeasureText("M", Font);
        ClientSize = new Size(Math.Max(560, m.Width * 50), Math.Max(360, m.Height * 18));
        Shown += (_, _) => notes.Focus();
    }
}
