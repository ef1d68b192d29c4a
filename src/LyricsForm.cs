/*
 * Shows song lyrics in a resizable dialog centred on its parent: a list box with one row per line
 * fills it, and a panel of Copy and Close buttons sits below. Ctrl+C in the list and the Copy
 * button both put every line on the clipboard, joined by newlines, and report the outcome through
 * the given callback as a key and a message.
 */
namespace ExplorerNative;

/// <summary>
/// The lyrics of the Apple Music song playing, a line to a row, read with the arrow keys; a blank
/// row between one part of the song and the next. Copy puts them all on the clipboard; Escape
/// closes.
/// </summary>
internal sealed class LyricsForm : Form
{
    private readonly List<string> _lines;
    private readonly Action<string, string> _say;

    public LyricsForm(string songName, List<string> lines, Action<string, string> say)
    {
        _lines = lines;
        _say = say;
        Text = "Lyrics: " + songName;
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        Font = SystemFonts.MessageBoxFont!;

        var list = new ListBox
        {
            Dock = DockStyle.Fill,
            HorizontalScrollbar = true,
            IntegralHeight = false,
            AccessibleName = "Lyrics of " + songName,
            TabIndex = 0,
        };
        list.Items.AddRange(lines.Cast<object>().ToArray());
        // An empty list is given no selection.
        if (list.Items.Count > 0) list.SelectedIndex = 0;
        list.KeyDown += (_, e) =>
        {
            // Marking the key handled and suppressed keeps the list box from acting on Ctrl+C
            // itself.
            if (e.Control && e.KeyCode == Keys.C) { Copy(); e.Handled = e.SuppressKeyPress = true; }
        };

        var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, AutoSize = true, TabIndex = 2 };
        var copy = new Button { Text = "&Copy lyrics", AutoSize = true, TabIndex = 1 };
        copy.Click += (_, _) => Copy();
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Padding = new Padding(8),
        };
        // With right-to-left flow, the first control added sits at the right edge, so Close ends
        // up to the right of Copy.
        buttons.Controls.Add(close);
        buttons.Controls.Add(copy);
        // The list is added before the button panel so the panel docks to the bottom first and the
        // list fills the space left.
        Controls.Add(list);
        Controls.Add(buttons);
        CancelButton = close;

        var charSized = TextRenderer.MeasureText("M", Font);
        // The client area is at least 560 by 420 plus the button panel; if an M measures 12 pixels
        // wide, the width becomes 600.
        ClientSize = new Size(Math.Max(560, charSized.Width * 50), Math.Max(420, charSized.Height * 22) + buttons.PreferredSize.Height);
        // Focus goes to the list once the form is shown, so the arrow keys work at once.
        Shown += (_, _) => list.Focus();
    }

    private void Copy()
    {
        if (!ClipboardInterop.SetText(string.Join(Environment.NewLine, _lines)))
            _say("applemusic.failed", "Could not take the clipboard, another application is holding it");
        else _say("applemusic.lyrics", "Copied the lyrics");
    }
}
