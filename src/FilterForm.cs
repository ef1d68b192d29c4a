/*
 * Shows a fixed-size dialog with one text box and OK and Clear buttons. Each edit restarts a
 * timer, and when it fires the text goes to the callback only if it differs from the last text
 * sent. Closing with OK sends any pending text at once, while Clear or Escape only stops the
 * timer.
 */
namespace ExplorerNative;

/// <summary>The small "Filter this folder" dialog: one box of search terms, applied live after a short pause.</summary>
internal sealed class FilterForm : Form
{
    public const int PauseMs = 300;

    private readonly TextBox _box;
    private readonly Action<string> _onChange;
    private readonly System.Windows.Forms.Timer _pause = new() { Interval = PauseMs };
    /// <summary>
    /// Starts as the initial text, so an unchanged box never calls the handler.
    /// </summary>
    private string _applied;

    public FilterForm(string folderName, string initial, Action<string> onChange)
    {
        _onChange = onChange;
        _applied = initial;

        Text = "Filter this folder";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;

        string question = "Show only items in " + folderName + " matching:";
        var prompt = new Label { Text = question, AutoSize = true, Location = new Point(12, 14) };
        // The prompt's preferred width plus margins, clamped to 460–900; for example, 300 gives
        // 460 and 1000 gives 900.
        int width = Math.Min(Math.Max(460, prompt.PreferredWidth + 24), 900);
        ClientSize = new Size(width, 128);

        _box = new TextBox
        {
            Text = initial,
            Location = new Point(12, 38),
            Width = width - 24,
            AccessibleName = question.TrimEnd(':'),
            AccessibleDescription = "Words, size, modified and kind work as in Search. Enter keeps the filter, Escape clears it",
        };

        var ok = new Button { Text = "&OK", DialogResult = DialogResult.OK, Location = new Point(width - 176, 78), Width = 78 };
        var clear = new Button { Text = "C&lear", DialogResult = DialogResult.Cancel, Location = new Point(width - 90, 78), Width = 78 };
        AcceptButton = ok;
        CancelButton = clear;
        Controls.Add(prompt);
        Controls.Add(_box);
        Controls.Add(ok);
        Controls.Add(clear);
        _box.TabIndex = 0;
        ok.TabIndex = 1;
        clear.TabIndex = 2;

        // Restarting means only a PauseMs gap after the last keystroke reaches Flush.
        _box.TextChanged += (_, _) => { _pause.Stop(); _pause.Start(); };
        _pause.Tick += (_, _) => Flush();
        Shown += (_, _) => { _box.Focus(); _box.SelectAll(); };
        // Stopping first prevents a late Tick after closing.
        FormClosing += (_, _) => { _pause.Stop(); if (DialogResult == DialogResult.OK) Flush(); };
    }

    public string Value => _box.Text;

    private void Flush()
    {
        // Stopping here makes each countdown fire once.
        _pause.Stop();
        string value = _box.Text;
        if (string.Equals(value, _applied, StringComparison.Ordinal)) return;
        _applied = value;
        // _applied is already updated, so text whose handler threw is not retried.
        try { _onChange(value); } catch { /* a failing handler must not break the dialog */ }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _pause.Dispose();
        base.Dispose(disposing);
    }
}
