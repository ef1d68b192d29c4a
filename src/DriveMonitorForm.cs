using System.Windows.Forms;

namespace ExplorerNative;

/// <summary>The synced folder pairs: add, change, remove, pause, and what each has done.</summary>
internal sealed class DriveMonitorForm : Form
{
    private readonly List<DriveSyncPair> _pairs;
    private readonly List<DriveSyncPair> _given;
    private readonly ListBox _list = new() { AccessibleName = "Synced folders", IntegralHeight = false };
    private readonly TextBox _name = new() { AccessibleName = "Name" };
    private readonly TextBox _local = new() { AccessibleName = "Folder on this PC" };
    private readonly TextBox _drive = new() { AccessibleName = "Folder on Google Drive" };
    private readonly ComboBox _mode = new() { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "How it syncs" };
    private readonly ComboBox _conflict = new() { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "When a file changed on both sides" };
    private readonly CheckBox _deletes = new() { Text = "Copy &deletions to the other side", AutoSize = true };
    private readonly CheckBox _paused = new() { Text = "Pa&used", AutoSize = true };
    private readonly LineList _status = new() { AccessibleName = "What it did last", IntegralHeight = false };
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 2000 };
    /// <summary>
    /// True while the code itself fills the list or fields, so their change events neither write
    /// back into a pair nor show the fields again.
    /// </summary>
    private bool _showing;

    private static readonly (SyncMode Mode, string Text)[] Modes =
    [
        (SyncMode.TwoWay, "Two-way: changes on either side go to the other"),
        (SyncMode.UploadOnly, "Upload only: this PC to Google Drive"),
        (SyncMode.DownloadOnly, "Download only: Google Drive to this PC"),
    ];

    private static readonly (ConflictChoice Choice, string Text)[] Conflicts =
    [
        (ConflictChoice.KeepBoth, "Keep both copies"),
        (ConflictChoice.PcWins, "This PC's copy wins"),
        (ConflictChoice.DriveWins, "Google Drive's copy wins"),
    ];

    public DriveMonitorForm(List<DriveSyncPair> pairs)
    {
        // Kept so that Keep can write into this same list when no monitor is running.
        _given = pairs;
        // A working copy of the running monitor's pairs, or of the given ones when no monitor
        // runs, so edits reach nothing until Keep and Cancel drops them.
        _pairs = (DriveMonitor.Current?.Pairs ?? pairs).Select(p => p.Copy()).ToList();
        Text = "Google Drive sync";
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = SystemFonts.MessageBoxFont;
        ClientSize = new Size(760, 520);

        foreach (var (_, text) in Modes) _mode.Items.Add(text);
        foreach (var (_, text) in Conflicts) _conflict.Items.Add(text);

        var listLabel = new Label { Text = "&Synced folders:", AutoSize = true, Location = new Point(12, 12) };
        _list.SetBounds(12, 32, 300, 300);
        var add = new Button { Text = "&Add", Location = new Point(12, 340), Size = new Size(90, 28) };
        var remove = new Button { Text = "&Remove", Location = new Point(110, 340), Size = new Size(90, 28) };
        var syncNow = new Button { Text = "Sync &now", Location = new Point(208, 340), Size = new Size(104, 28) };

        int x = 330, w = 418;
        // Each field's label comes just before it in the tab order, so its Alt key lands on the field.
        var fields = new List<Control>();
        Control Field(string caption, Control field, int y)
        {
            var label = new Label { Text = caption, AutoSize = true, Location = new Point(x, y) };
            Controls.Add(label);
            field.SetBounds(x, y + 18, w, 24);
            Controls.Add(field);
            fields.Add(label);
            fields.Add(field);
            return field;
        }
        Field("Na&me:", _name, 12);
        Field("Folder on this &PC:", _local, 58);
        Field("Folder on &Google Drive, such as My Drive/Backup:", _drive, 104);
        Field("How it s&yncs:", _mode, 150);
        Field("When a file changed on &both sides:", _conflict, 196);
        _deletes.Location = new Point(x, 246);
        _paused.Location = new Point(x, 272);
        var history = new Button { Text = "&History…", Location = new Point(x, 304), Size = new Size(100, 28) };

        var statusLabel = new Label { Text = "What it did &last:", AutoSize = true, Location = new Point(12, 378) };
        _status.SetBounds(12, 398, 736, 76);
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(576, 484), Size = new Size(80, 28) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(668, 484), Size = new Size(80, 28) };
        AcceptButton = ok;
        CancelButton = cancel;

        Controls.AddRange([listLabel, _list, add, remove, syncNow, _deletes, _paused, history, statusLabel, _status, ok, cancel]);
        TabIndexes([listLabel, _list, add, remove, syncNow, .. fields, _deletes, _paused, history, statusLabel, _status, ok, cancel]);

        _list.SelectedIndexChanged += (_, _) => { if (!_showing) ShowSelected(); };
        _name.TextChanged += (_, _) => Edit(p => p.Name = _name.Text.Trim());
        _local.TextChanged += (_, _) => Edit(p => p.LocalFolder = _local.Text.Trim());
        _drive.TextChanged += (_, _) => Edit(p => p.DriveFolderPath = _drive.Text.Trim());
        // Math.Max turns an index of -1 into the first entry instead of reading outside the array.
        _mode.SelectedIndexChanged += (_, _) => Edit(p => p.Mode = Modes[Math.Max(0, _mode.SelectedIndex)].Mode);
        _conflict.SelectedIndexChanged += (_, _) => Edit(p => p.WhenBothChanged = Conflicts[Math.Max(0, _conflict.SelectedIndex)].Choice);
        _deletes.CheckedChanged += (_, _) => Edit(p => p.CopyDeletes = _deletes.Checked);
        _paused.CheckedChanged += (_, _) => Edit(p => p.Paused = _paused.Checked);
        add.Click += (_, _) =>
        {
            _pairs.Add(new DriveSyncPair { Name = "New synced folder" });
            Fill(_pairs.Count - 1);
            _local.Focus();
            Say("Added a synced folder. Fill in its folder on this PC and on Google Drive");
        };
        remove.Click += (_, _) =>
        {
            if (_list.SelectedIndex < 0) return;
            var gone = _pairs[_list.SelectedIndex];
            _pairs.RemoveAt(_list.SelectedIndex);
            // SelectedIndex still holds the removed row here, so the row that moved into its place
            // is picked, or the new last one. With 3 pairs and the last removed, this is Min(2, 1)
            // = 1. With none left it is -1, and nothing is picked.
            Fill(Math.Min(_list.SelectedIndex, _pairs.Count - 1));
            Say("Removed " + DriveMonitor.DisplayName(gone) + ". Its folders stay as they are");
        };
        syncNow.Click += (_, _) =>
        {
            if (DriveMonitor.Current is not { } monitor) { Say("Google Drive is not switched on"); return; }
            // The edits so far go to the monitor first, so the sync works on them.
            Keep();
            Say(monitor.SyncAllNow());
        };
        history.Click += (_, _) =>
        {
            if (Selected is not { } pair) return;
            // History has its newest lines last, so reversing it puts them first.
            var lines = (DriveMonitor.Current?.History(pair.Id) ?? []).Reverse().ToList();
            using var shown = new SyncHistoryForm("What " + DriveMonitor.DisplayName(pair) + " did", lines);
            shown.ShowDialog(this);
        };
        ok.Click += (_, _) => Keep();
        _refresh.Tick += (_, _) => ShowStatus();
        Shown += (_, _) => { _refresh.Start(); _list.Focus(); };
        // Stops the two-second refresh once the form is gone.
        FormClosed += (_, _) => _refresh.Dispose();
        // With no pairs, -1 leaves nothing picked and the fields disabled.
        Fill(_pairs.Count > 0 ? 0 : -1);
    }

    /// <summary>
    /// When false, Say stays silent.
    /// </summary>
    internal bool MaySpeak { get; init; } = true;

    /// <summary>Whether the configurator is offered on the File menu: only with Google Drive on.</summary>
    public static bool OnFileMenu(Settings settings) => settings.GoogleDriveEnabled;

    /// <summary>
    /// Checked against the count because the list's index can point past _pairs right after a
    /// removal.
    /// </summary>
    private DriveSyncPair? Selected => _list.SelectedIndex >= 0 && _list.SelectedIndex < _pairs.Count ? _pairs[_list.SelectedIndex] : null;

    private void Say(string sentence)
    {
        if (MaySpeak) Speech.Speak(sentence);
    }

    private static void TabIndexes(Control[] order)
    {
        for (int i = 0; i < order.Length; i++) order[i].TabIndex = i;
    }

    /// <summary>The list again, with the row at index picked.</summary>
    private void Fill(int index)
    {
        _showing = true;
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var pair in _pairs) _list.Items.Add(Describe(pair));
        _list.EndUpdate();
        _showing = false;
        // Picked after _showing is cleared, so the pick's event shows the fields. The call after
        // it covers -1 and an unchanged index, where no event comes.
        if (index >= 0 && index < _pairs.Count) _list.SelectedIndex = index;
        ShowSelected();
    }

    private static string Describe(DriveSyncPair pair) =>
        DriveMonitor.DisplayName(pair) + ", " + Modes.First(m => m.Mode == pair.Mode).Text.Split(':')[0].ToLowerInvariant()
            + (pair.Paused ? ", paused" : "");

    private void ShowSelected()
    {
        var pair = Selected;
        _showing = true;
        // The fields can only be used while a pair is picked.
        foreach (Control c in new Control[] { _name, _local, _drive, _mode, _conflict, _deletes, _paused }) c.Enabled = pair is not null;
        _name.Text = pair?.Name ?? "";
        _local.Text = pair?.LocalFolder ?? "";
        _drive.Text = pair?.DriveFolderPath ?? "";
        // FindIndex gives -1 for a value not in the table, which leaves the box empty.
        _mode.SelectedIndex = pair is null ? -1 : Array.FindIndex(Modes, m => m.Mode == pair.Mode);
        _conflict.SelectedIndex = pair is null ? -1 : Array.FindIndex(Conflicts, c => c.Choice == pair.WhenBothChanged);
        _deletes.Checked = pair?.CopyDeletes ?? false;
        _paused.Checked = pair?.Paused ?? false;
        _showing = false;
        ShowStatus();
    }

    /// <summary>Changes the picked pair as a field was changed, and its row with it.</summary>
    private void Edit(Action<DriveSyncPair> change)
    {
        // While the fields are being filled, or nothing is picked, the change is not written to
        // any pair.
        if (_showing || Selected is not { } pair) return;
        change(pair);
        int at = _list.SelectedIndex;
        _showing = true;
        // Replacing the row's text drops the pick, so it is put back without showing the fields again.
        _list.Items[at] = Describe(pair);
        _list.SelectedIndex = at;
        _showing = false;
    }

    /// <summary>The picked pair's state and its latest lines.</summary>
    private void ShowStatus()
    {
        var lines = new List<string>();
        if (Selected is { } pair && DriveMonitor.Current is { } monitor)
        {
            lines.Add(monitor.StatusOf(pair.Id));
            foreach (var moving in monitor.LiveOf(pair.Id).Files)
                lines.Add((moving.Up ? "Uploading " : "Downloading ") + moving.Path
                    + (moving.Size > 0 ? $", {moving.Done * 100 / moving.Size}%" : ""));
            // Only the latest 20 history lines, after the state and the live transfers.
            lines.AddRange(monitor.History(pair.Id).TakeLast(20));
        }
        _status.SetLines(lines, followNewest: true);
    }

    /// <summary>Saves the pairs: through the running monitor, which starts or stops their syncing, or into the settings.</summary>
    private void Keep()
    {
        // Copied, so that editing after OK or Sync now does not change what was handed over.
        var kept = _pairs.Select(p => p.Copy()).ToList();
        if (DriveMonitor.Current is { } monitor) monitor.SetPairs(kept);
        else
        {
            // Without a monitor the settings' own list is changed, and saved with the settings.
            _given.Clear();
            _given.AddRange(kept);
        }
        DriveMonitor.ForgetRemovedPairs(kept);
    }

    /// <summary>A list of lines that can be replaced while the user is reading it.</summary>
    internal sealed class LineList : ListBox
    {
        /// <summary>
        /// Shows these lines; followNewest keeps the newest in view as lines arrive.
        /// </summary>
        /// <remarks>The line the user is on stays picked when it is still there, and nothing
        /// changes at all when the lines are the same.</remarks>
        public void SetLines(IReadOnlyList<string> lines, bool followNewest)
        {
            if (Items.Count == lines.Count && Items.Cast<string>().SequenceEqual(lines)) return;
            string? picked = SelectedItem as string;
            // An empty list, or one with nothing picked, counts as being at the end, so following
            // the newest moves to the last line.
            bool atEnd = Items.Count == 0 || SelectedIndex == Items.Count - 1 || SelectedIndex < 0;
            int top = TopIndex;
            BeginUpdate();
            Items.Clear();
            foreach (var line in lines) Items.Add(line);
            // A pick on the last line is let go when following the newest, so the view moves with
            // arriving lines.
            bool keep = picked is not null && lines.Contains(picked) && !(followNewest && atEnd);
            // With duplicate lines, the latest copy is picked.
            if (keep) SelectedIndex = lines.ToList().LastIndexOf(picked!);
            EndUpdate();
            // Where the list shows is set once it draws again.
            if (keep) TopIndex = Math.Min(top, Math.Max(0, Items.Count - 1));
            else if (followNewest && Items.Count > 0) TopIndex = Items.Count - 1;
        }
    }
}
