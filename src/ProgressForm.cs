namespace ExplorerNative;

/// <summary>
/// The window a transfer shows while it runs: a bar, or a moving bar while the total is not
/// known, the line that says where it has got to, pause (P) and cancel. It does not block the
/// main window, and every one that is open is listed in <see cref="Running"/>.
/// </summary>
internal sealed class ProgressForm : Form
{
    private static readonly List<ProgressForm> _running = [];

    private readonly Settings _settings;
    private readonly CancellationTokenSource _cts;
    private readonly Label _line;
    private readonly Label _item;
    private readonly ProgressBar _bar;
    private readonly Button _pauseButton;
    private readonly Button _cancelButton;
    private readonly Font? _ownedFont;
    private TransferPause? _pause;
    private bool _finished;

    /// <param name="showReplace">Whether the window offers to change the conflict choice while
    /// the transfer runs.</param>
    public ProgressForm(string title, Settings settings, CancellationTokenSource cts, bool showReplace)
    {
        _settings = settings;
        _cts = cts;
        Title = title;
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = true;
        MaximizeBox = false;
        ShowInTaskbar = true;
        KeyPreview = true;
        var size = Math.Clamp(settings.FontSize, 7, 24);
        if (Math.Abs(Font.SizeInPoints - size) > 0.01f) Font = _ownedFont = new Font(Font.FontFamily, size, Font.Style);

        _line = new Label { AutoSize = false, Location = new Point(12, 12), Size = new Size(520, 40), Text = TransferText.Line(title, null, false) };
        _bar = new ProgressBar { Location = new Point(12, 58), Size = new Size(520, 22), Minimum = 0, Maximum = 1000, Style = ProgressBarStyle.Marquee, AccessibleName = title };
        _item = new Label { AutoSize = false, Location = new Point(12, 88), Size = new Size(520, 40), UseMnemonic = false };
        _pauseButton = new Button { Text = "&Pause", Location = new Point(336, 136), Width = 94, Visible = false, TabIndex = 0 };
        _cancelButton = new Button { Text = "Cancel", Location = new Point(438, 136), Width = 94, TabIndex = 1 };
        _pauseButton.Click += (_, _) => TogglePause();
        _cancelButton.Click += (_, _) => CancelTransfer();
        CancelButton = _cancelButton;
        Controls.Add(_line);
        Controls.Add(_bar);
        Controls.Add(_item);
        Controls.Add(_pauseButton);
        Controls.Add(_cancelButton);
        ClientSize = new Size(544, 172);

        lock (_running) _running.Add(this);
    }

    /// <summary>The transfer windows open now, oldest first.</summary>
    public static IReadOnlyList<ProgressForm> Running
    {
        get { lock (_running) return _running.ToArray(); }
    }

    /// <summary>What the transfer is, as its window is titled.</summary>
    public string Title { get; private set; } = "";

    /// <summary>The last report, or null before the first.</summary>
    public TransferProgress? Last { get; private set; }

    /// <summary>The transfer's pause switch; null for a transfer that cannot pause.</summary>
    public TransferPause? Pause
    {
        get => _pause;
        set
        {
            if (_pause is not null) _pause.Changed -= OnPauseChanged;
            _pause = value;
            if (value is not null) value.Changed += OnPauseChanged;
            _pauseButton.Visible = value is not null;
            ShowState();
        }
    }

    /// <summary>Shows a report; called on the window's thread.</summary>
    public void Update(TransferProgress progress)
    {
        if (_finished || IsDisposed) return;
        Last = progress;
        ShowState();
    }

    /// <summary>The transfer is over, however it ended: the window closes and leaves the list.</summary>
    public void Finish()
    {
        lock (_running) _running.Remove(this);
        if (_finished) return;
        _finished = true;
        if (_pause is not null) _pause.Changed -= OnPauseChanged;
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(new Action(Close)); } catch (InvalidOperationException) { }
            return;
        }
        Close();
    }

    /// <summary>Cancels the transfer as the Cancel button does, without asking.</summary>
    public void CancelTransfer()
    {
        try { _cts.Cancel(); }
        catch (ObjectDisposedException) { }
        // A paused transfer has to run again to see that it was cancelled.
        _pause?.Resume();
        if (!_finished && !IsDisposed && !InvokeRequired)
        {
            _cancelButton.Enabled = false;
            _pauseButton.Enabled = false;
            _line.Text = Title + ", cancelling";
        }
    }

    private void TogglePause()
    {
        if (_pause is null || _cts.IsCancellationRequested) return;
        _pause.Toggle();
    }

    private void OnPauseChanged(bool paused)
    {
        if (_finished || IsDisposed) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(new Action(ShowState)); } catch (InvalidOperationException) { }
            return;
        }
        ShowState();
    }

    private void ShowState()
    {
        if (_finished || IsDisposed) return;
        var paused = _pause?.IsPaused ?? false;
        _pauseButton.Text = paused ? "&Resume" : "&Pause";
        if (_cts.IsCancellationRequested) return;
        var p = Last;
        var line = TransferText.Line(Title, p, paused);
        if (_line.Text != line) _line.Text = line;
        if (p is not null && p.TotalKnown)
        {
            if (_bar.Style != ProgressBarStyle.Continuous) _bar.Style = ProgressBarStyle.Continuous;
            _bar.Value = Math.Clamp((int)Math.Round(p.Percent * 10), 0, 1000);
        }
        else if (_bar.Style != ProgressBarStyle.Marquee)
        {
            _bar.Style = ProgressBarStyle.Marquee;
        }
        if (p is null) return;
        var parts = new List<string>(3);
        if (!string.IsNullOrEmpty(p.CurrentItem))
            parts.Add(p.ItemIsStatus ? p.CurrentItem : Path.GetFileName(p.CurrentItem.TrimEnd('\\')) is { Length: > 0 } name ? name : p.CurrentItem);
        if (p.Tally is { Length: > 0 } tally) parts.Add(tally);
        else if (p.BytesTotal > 0)
            parts.Add(SizeFormatter.Format(Math.Min(p.BytesDone, p.BytesTotal), _settings.SizeUnits) + " of "
                + SizeFormatter.Format(p.BytesTotal, _settings.SizeUnits) + (p.FromGoogle ? " from Google Drive" : ""));
        if (p.Detail is { Length: > 0 } detail) parts.Add(detail);
        var text = string.Join(Environment.NewLine, parts);
        if (_item.Text != text) _item.Text = text;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.P && _pause is not null)
        {
            TogglePause();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing the window by hand stops the transfer; the window goes once the transfer has
        // noticed and finished.
        if (!_finished && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            CancelTransfer();
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            lock (_running) _running.Remove(this);
            if (_pause is not null) _pause.Changed -= OnPauseChanged;
            _ownedFont?.Dispose();
        }
        base.Dispose(disposing);
    }
}
