namespace ExplorerNative;

/// <summary>The small one-line question: a prompt, a box, OK and Cancel.</summary>
internal sealed class PromptForm : Form
{
    private readonly TextBox _box;

    private PromptForm(string title, string prompt, string initial, bool password)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;

        var label = new Label { Text = prompt, AutoSize = true, Location = new Point(12, 14) };
        // Prompt width plus 12 px margins on each side, kept between 460 and 900.
        int width = Math.Min(Math.Max(460, label.PreferredWidth + 24), 900);
        ClientSize = new Size(width, 128);
        _box = new TextBox
        {
            Text = initial,
            Location = new Point(12, 38),
            Width = width - 24,
            UseSystemPasswordChar = password,
            AccessibleName = prompt.TrimEnd(':'),
        };
        var ok = new Button { Text = "&OK", DialogResult = DialogResult.OK, Location = new Point(width - 176, 78), Width = 78 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(width - 90, 78), Width = 78 };
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.Add(label);
        Controls.Add(_box);
        Controls.Add(ok);
        Controls.Add(cancel);
        _box.TabIndex = 0;
        ok.TabIndex = 1;
        cancel.TabIndex = 2;
    }

    /// <summary>
    /// The text typed, or null when cancelled. With <paramref name="selectStem"/> only the name
    /// before its extension starts selected; otherwise all of it, or none with the caret at the end.
    /// </summary>
    public static string? Ask(IWin32Window owner, string title, string prompt, string? initial,
        bool selectStem = false, bool selectAll = true)
    {
        using var form = new PromptForm(title, prompt, initial ?? "", false);
        form.Shown += (_, _) =>
        {
            var box = form._box;
            box.Focus();
            int dot = box.Text.LastIndexOf('.');
            if (selectStem && dot > 0) box.Select(0, dot);
            else if (selectAll) box.SelectAll();
            else box.Select(box.TextLength, 0);
        };
        return form.ShowDialog(owner) == DialogResult.OK ? form._box.Text : null;
    }

    /// <summary>A password, hidden as it is typed, or null when cancelled.</summary>
    public static string? AskPassword(IWin32Window owner, string title, string prompt)
    {
        using var form = new PromptForm(title, prompt, "", true);
        form.Shown += (_, _) => form._box.Focus();
        return form.ShowDialog(owner) == DialogResult.OK ? form._box.Text : null;
    }
}
