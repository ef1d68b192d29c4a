namespace ExplorerNative;

/// <summary>
/// The full change history in a read-only list: arrow keys read line by line with no
/// close-and-reopen, Escape closes, Ctrl+C copies the selected line.
/// </summary>
internal sealed class ChangelogForm : Form
{
    private readonly ListBox _lines;

    public ChangelogForm()
    {
        Text = "Changelog";
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        Font = SystemFonts.MessageBoxFont!;

        var lines = Changelog.Lines(Changelog.Embedded(), Updater.CurrentText);
        // Without a placeholder line, setting SelectedIndex to 0 on an empty list would throw.
        if (lines.Count == 0)
        {
            lines.Add("This build has no changelog in it.");
        }
        _lines = new ListBox
        {
            Dock = DockStyle.Fill,
            HorizontalScrollbar = true,
            IntegralHeight = false,
            AccessibleName = "Changelog",
            TabIndex = 0,
        };
        _lines.Items.AddRange(lines.ToArray());
        _lines.SelectedIndex = 0;
        _lines.KeyDown += OnListKeyDown;

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true, TabIndex = 1 };
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Padding = new Padding(8),
        };
        buttons.Controls.Add(ok);
        // The list is added before the bottom panel, so the panel gets its strip first and the
        // list fills only the remaining area.
        Controls.Add(_lines);
        Controls.Add(buttons);
        // Enter and Escape both close the window through the OK button.
        AcceptButton = CancelButton = ok;

        // Wide and tall enough to read a good stretch of the lines at once, plus the button row.
        var charSized = TextRenderer.MeasureText("M", Font);
        // For example, if "M" measures 10×20, the size is max(640, 600) = 640 by max(420, 440) =
        // 440, plus the button row.
        ClientSize = new Size(
            Math.Max(640, charSized.Width * 60),
            Math.Max(420, charSized.Height * 22) + buttons.PreferredSize.Height);
        // Focus goes to the list so a screen reader starts on the first line.
        Shown += (_, _) => _lines.Focus();
    }

    /// <summary>
    /// The arrow keys read through the lines one at a time with no close, reopen, or tab stop
    /// needed, like reading a text file. Ctrl+Down and Ctrl+Up move to the next or previous
    /// version heading, stopping at both ends. Ctrl+C copies the selected line.
    /// </summary>
    private void OnListKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Control && e.KeyCode == Keys.C)
        {
            // The key is marked handled even with no selection, so the list never acts on it as
            // well.
            e.Handled = e.SuppressKeyPress = true;
            if (_lines.SelectedItem is string text)
            {
                try
                {
                    Clipboard.SetText(text);
                    Speak("Copied");
                }
                catch
                {
                    Speak("Could not copy, another application is holding the clipboard");
                }
            }
            return;
        }
        if (!e.Control || (e.KeyCode != Keys.Down && e.KeyCode != Keys.Up))
        {
            return;
        }
        e.Handled = e.SuppressKeyPress = true;
        var direction = e.KeyCode == Keys.Down ? 1 : -1;
        // Starting one step past the selection skips the current heading. The search stops at
        // either end and does not wrap.
        for (var i = _lines.SelectedIndex + direction; i >= 0 && i < _lines.Items.Count; i += direction)
        {
            if (Changelog.IsHeading((string)_lines.Items[i]!))
            {
                _lines.SelectedIndex = i;
                return;
            }
        }
        // Up finding nothing is reported as the newest version, because newer versions are
        // expected to come first in the list.
        Speak(direction > 0 ? "No more versions" : "This is the newest version");
    }

    /// Whether feedback is spoken aloud.
    internal bool MaySpeak { get; init; } = true;

    private void Speak(string text)
    {
        if (!MaySpeak)
        {
            return;
        }
        // A speech failure is ignored so that a key press never raises an error.
        try
        {
            Speech.Speak(text, true);
        }
        catch
        {
            // No speech output available.
        }
    }
}
