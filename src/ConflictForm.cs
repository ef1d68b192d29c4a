namespace ExplorerNative;

/// <summary>The question asked when items being brought in have names already taken where they go.</summary>
internal sealed class ConflictForm : Form
{
    /// <summary>
    /// Starts as Cancel, so closing the window without pressing a button gives Cancel.
    /// </summary>
    private FileOperations.ConflictChoice _choice = FileOperations.ConflictChoice.Cancel;

    private ConflictForm(IReadOnlyList<string> names, string where, bool filesOnly)
    {
        Text = "Already there";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;

        string question = names.Count == 1
            ? $"\"{names[0]}\" is already in {where}. What should happen to it?"
            : $"{NameRules.Items(names.Count, "item")} with these names {(names.Count == 1 ? "is" : "are")} already in {where}. What should happen to them?";
        // MaximumSize with height 0 wraps the question at 560 pixels with no height limit, so the
        // list is placed below its PreferredHeight: 12 of margin, then the text, then 8 of gap.
        var prompt = new Label { Text = question, AutoSize = true, MaximumSize = new Size(560, 0), Location = new Point(12, 12) };
        Controls.Add(prompt);
        int top = 12 + prompt.PreferredHeight + 8;

        // The buttons take TabIndex 0 to at most 4, so with TabIndex 5 the list comes after them
        // in tab order.
        var list = new ListBox
        {
            Location = new Point(12, top),
            Size = new Size(560, 120),
            AccessibleName = "Names already there",
            TabIndex = 5,
        };
        list.Items.AddRange(names.Cast<object>().ToArray());
        if (list.Items.Count > 0) list.SelectedIndex = 0;
        Controls.Add(list);
        // The list's 120 pixels plus 8 of gap.
        top += 128;

        var choices = new List<(string Text, FileOperations.ConflictChoice Choice)>
        {
            ("&Replace", FileOperations.ConflictChoice.Overwrite),
            ("&Skip", FileOperations.ConflictChoice.Skip),
            ("&Keep both", FileOperations.ConflictChoice.Rename),
        };
        // Filling gaps merges folders, so a question about files alone leaves it out.
        if (!filesOnly) choices.Add(("&Fill gaps", FileOperations.ConflictChoice.FillGaps));
        choices.Add(("Cancel", FileOperations.ConflictChoice.Cancel));

        int left = 12;
        Button? first = null;
        for (int i = 0; i < choices.Count; i++)
        {
            var (text, choice) = choices[i];
            var button = new Button { Text = text, Location = new Point(left, top), Width = 100, TabIndex = i };
            // Every button records its choice and closes the dialog. Cancel records Cancel, which
            // is the same as the default.
            button.Click += (_, _) => { _choice = choice; DialogResult = DialogResult.OK; };
            if (choice == FileOperations.ConflictChoice.Cancel)
            {
                button.DialogResult = DialogResult.Cancel;
                CancelButton = button;
            }
            // The first button, Replace, takes the focus when the dialog is shown.
            first ??= button;
            Controls.Add(button);
            left += 108;
        }
        // At least 584 wide, the 560 list plus 12 on each side. Five buttons end at 12 + 5 × 108 =
        // 552, so the minimum width holds. The height leaves 40 for the button row.
        ClientSize = new Size(Math.Max(584, left + 4), top + 40);
        Shown += (_, _) => first?.Focus();
    }

    /// <summary>
    /// Names the clashing items and where, and asks: replace, skip, keep both, fill gaps or
    /// cancel. <paramref name="filesOnly"/> leaves out fill gaps, which only means something
    /// for folders.
    /// </summary>
    public static FileOperations.ConflictChoice Ask(IWin32Window owner, IReadOnlyList<string> names, string where,
        bool filesOnly = false)
    {
        using var form = new ConflictForm(names, where, filesOnly);
        // Any result other than OK counts as Cancel.
        return form.ShowDialog(owner) == DialogResult.OK ? form._choice : FileOperations.ConflictChoice.Cancel;
    }
}
