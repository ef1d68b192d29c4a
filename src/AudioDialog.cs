/*
 * Builds a settings dialog as one top-down column. A subclass's constructor adds labelled fields,
 * and each field writes its changes into Result through the setter it was given. OnLoad then
 * appends OK and Cancel below those fields and raises MainForm.AudioDialogOpen. OnFormClosed
 * lowers that flag again. Before is taken by its own Clone call, so the opening state stays apart
 * from the edits made to Result.
 */
namespace ExplorerNative;

/// <summary>
/// What the player's settings dialogs (speed, pitch, device, limiter, equaliser, silences) share:
/// a column of labelled fields that edit a copy of the settings, OK and Cancel, and the flag that
/// keeps Preferences closed while one is open.
/// </summary>
internal abstract class AudioDialog : Form
{
    /// <summary>
    /// The one column that every Add helper and OnLoad append to, so controls appear, top to
    /// bottom, in the order they are added.
    /// </summary>
    private readonly FlowLayoutPanel _fields;

    protected AudioDialog(string title, Settings settings)
    {
        Before = settings.Clone();
        Result = settings.Clone();
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        // With GrowAndShrink on both the form and the column, the dialog takes the size of
        // whatever fields a subclass adds.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _fields = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill,
            Padding = new Padding(8),
        };
        Controls.Add(_fields);
    }

    /// <summary>The settings as they were when the dialog opened.</summary>
    public Settings Before { get; }

    /// <summary>The settings as the dialog leaves them; what OK keeps.</summary>
    public Settings Result { get; }

    /// <summary>What to say once the dialog's settings are kept.</summary>
    public abstract string Said { get; }

    protected NumericUpDown AddNumber(string label, int value, int least, int most, Action<int> set)
    {
        // The ampersand marks a mnemonic in the label text, so the box's accessible name drops it:
        // "&Pitch" becomes "Pitch".
        var name = label.Replace("&", "");
        _fields.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(3, 6, 3, 0) });
        var box = new NumericUpDown
        {
            Minimum = least,
            Maximum = most,
            Value = Math.Clamp(value, least, most),
            AccessibleName = name,
            Width = 120,
        };
        // The box holds a decimal; with its default of no decimal places, the cast gives the whole
        // number shown.
        box.ValueChanged += (_, _) => set((int)box.Value);
        _fields.Controls.Add(box);
        return box;
    }

    protected CheckBox AddCheck(string label, bool value, Action<bool> set)
    {
        var box = new CheckBox { Text = label, Checked = value, AutoSize = true, Margin = new Padding(3, 6, 3, 3) };
        // Attached after Checked is set, so opening the dialog calls no setter.
        box.CheckedChanged += (_, _) => set(box.Checked);
        _fields.Controls.Add(box);
        return box;
    }

    protected ComboBox AddChoice(string label, IReadOnlyList<string> choices, int chosen, Action<int> set)
    {
        _fields.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(3, 6, 3, 0) });
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320, AccessibleName = label.Replace("&", "") };
        foreach (var choice in choices) box.Items.Add(choice);
        // An index out of range selects the nearest end. choices must not be empty, because
        // Math.Clamp throws when its maximum (-1 here) is below its minimum.
        box.SelectedIndex = Math.Clamp(chosen, 0, choices.Count - 1);
        box.SelectedIndexChanged += (_, _) => set(box.SelectedIndex);
        _fields.Controls.Add(box);
        return box;
    }

    protected Button AddButton(string label, Action click)
    {
        var button = new Button { Text = label, AutoSize = true };
        button.Click += (_, _) => click();
        _fields.Controls.Add(button);
        return button;
    }

    protected override void OnLoad(EventArgs e)
    {
        // Added here, not in the constructor, so the buttons come after every field the subclass
        // constructor has already added.
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);
        _fields.Controls.Add(buttons);
        // Enter presses OK and Escape presses Cancel; each button's DialogResult closes a modal
        // dialog with that result.
        AcceptButton = ok;
        CancelButton = cancel;
        MainForm.AudioDialogOpen = true;
        base.OnLoad(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        MainForm.AudioDialogOpen = false;
        base.OnFormClosed(e);
    }
}
