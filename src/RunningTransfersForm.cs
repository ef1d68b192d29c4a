namespace ExplorerNative;

/// <summary>The list of transfers running now, each with where it has got to.</summary>
internal sealed class RunningTransfersForm : Form
{
    private readonly ListBox _list;
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 1000 };
    /// <summary>
    /// A snapshot taken with the rows, so a row's index matches its window even if the running list
    /// changes before the next tick.
    /// </summary>
    private List<ProgressForm> _shown = [];

    private RunningTransfersForm()
    {
        Text = "Running transfers";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;

        _list = new ListBox { Location = new Point(12, 12), Size = new Size(560, 160), AccessibleName = "Running transfers", TabIndex = 0 };
        var show = new Button { Text = "&Show", Location = new Point(390, 180), Width = 88, TabIndex = 1 };
        var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, Location = new Point(484, 180), Width = 88, TabIndex = 2 };
        show.Click += (_, _) => ShowChosen();
        _list.DoubleClick += (_, _) => ShowChosen();
        _list.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; ShowChosen(); } };
        CancelButton = close;
        Controls.Add(_list);
        Controls.Add(show);
        Controls.Add(close);
        ClientSize = new Size(584, 216);

        Fill();
        _refresh.Tick += (_, _) => Fill();
        // Refreshing only starts once the dialog is on screen.
        Shown += (_, _) => { _list.Focus(); _refresh.Start(); };
    }

    /// <summary>Shows the list; false, and nothing shown, when nothing is running.</summary>
    public static bool ShowFor(IWin32Window owner)
    {
        if (ProgressForm.Running.Count == 0) return false;
        using var form = new RunningTransfersForm();
        form.ShowDialog(owner);
        return true;
    }

    /// <summary>One sentence for everything running.</summary>
    public static string Overall() =>
        TransferText.Overall(ProgressForm.Running
            .Select(f => (f.Title, f.Last, f.Pause?.IsPaused ?? false))
            .ToList());

    // Rewrites the lines in place, so the row the person is on stays where it is.
    private void Fill()
    {
        _shown = ProgressForm.Running.ToList();
        var lines = _shown.Select(f => TransferText.Line(f.Title, f.Last, f.Pause?.IsPaused ?? false)).ToList();
        // The placeholder row has no window behind it, and ShowChosen ignores it because _shown is
        // empty.
        if (lines.Count == 0) lines.Add(TransferText.NothingRunning);
        var at = _list.SelectedIndex;
        _list.BeginUpdate();
        while (_list.Items.Count > lines.Count) _list.Items.RemoveAt(_list.Items.Count - 1);
        for (int i = 0; i < lines.Count; i++)
        {
            // Only rows whose text changed are replaced, so an unchanged row isn't read out again.
            if (i < _list.Items.Count) { if (!Equals(_list.Items[i], lines[i])) _list.Items[i] = lines[i]; }
            else _list.Items.Add(lines[i]);
        }
        _list.EndUpdate();
        // The list always holds at least one row, so this is never out of range. No selection
        // becomes the first row.
        _list.SelectedIndex = Math.Clamp(at, 0, _list.Items.Count - 1);
    }

    // Brings the chosen transfer's own window forward, where it can be paused or cancelled.
    private void ShowChosen()
    {
        var at = _list.SelectedIndex;
        // A transfer that ended since the last refresh may have had its window disposed.
        if (at < 0 || at >= _shown.Count || _shown[at].IsDisposed) return;
        var window = _shown[at];
        // This dialog closes first, so the transfer's window is what is left in front.
        Close();
        if (!window.Visible) window.Show();
        window.Activate();
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is disposed with the form, so no tick fires on a disposed list.
        if (disposing) _refresh.Dispose();
        base.Dispose(disposing);
    }
}
