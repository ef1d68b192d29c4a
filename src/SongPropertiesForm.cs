/*
 * Shows a song's properties as read-only "Name: Value" lines in a list, with buttons to copy them
 * and, when a tag callback is given, to edit its tags. The constructor builds the controls.
 * OnShown calls Fill, which runs the static Rows on a worker thread and refills the list on the UI
 * thread. Fill runs again after a tag edit reports a change. Ctrl+C copies the selected line, and
 * Copy all copies every line; if the clipboard cannot be taken, this is spoken when speech is
 * enabled.
 */
using System.Globalization;

namespace ExplorerNative;

/// <summary>
/// A song's properties, one row to a line (as SongProperty), with a way to its tags when
/// offerTags is given.
/// </summary>
internal sealed class SongPropertiesForm : Form
{
    private readonly string _path;
    /// <summary>
    /// This is called with this form as owner. A true result is taken to mean the tags changed, so
    /// the rows are read again.
    /// </summary>
    private readonly Func<IWin32Window, Task<bool>>? _offerTags;
    private readonly ListBox _rows;

    public SongPropertiesForm(string path, Func<IWin32Window, Task<bool>>? offerTags)
    {
        _path = path;
        _offerTags = offerTags;
        Text = "Song properties — " + Path.GetFileName(path);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = MaximizeBox = false;
        ClientSize = new Size(620, 360);
        KeyPreview = true;

        _rows = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, AccessibleName = "Song properties" };
        // This placeholder stays until Fill replaces it, so Copy all pressed before then copies
        // only this line.
        _rows.Items.Add("Reading " + Path.GetFileName(path));
        // With right-to-left flow, the first button added sits at the right edge. The order is
        // Close, Copy all, then Edit tags leftmost.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(6) };
        var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, AutoSize = true };
        var copy = new Button { Text = "&Copy all", AutoSize = true };
        copy.Click += (_, _) => CopyLines(_rows.Items.Cast<object>().Select(o => o.ToString() ?? ""));
        buttons.Controls.Add(close);
        buttons.Controls.Add(copy);
        if (offerTags is not null)
        {
            var tags = new Button { Text = "Edit &tags…", AutoSize = true };
            tags.Click += async (_, _) =>
            {
                // The form may be closed while the tag editor is awaited, so each step after the
                // await checks IsDisposed.
                if (await _offerTags!(this) && !IsDisposed) await Fill();
                if (!IsDisposed) _rows.Focus();
            };
            buttons.Controls.Add(tags);
        }
        Controls.Add(_rows);
        Controls.Add(buttons);
        // Escape presses Close, whose Cancel result closes the form.
        CancelButton = close;
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Focus goes to the list before the read, so the placeholder line is what has focus while
        // Rows runs.
        _rows.Focus();
        await Fill();
    }

    private async Task Fill()
    {
        var path = _path;
        var rows = await Task.Run(() => Rows(path));
        // The form may have closed while Rows ran on the worker thread.
        if (IsDisposed) return;
        int selected = Math.Max(0, _rows.SelectedIndex);
        _rows.BeginUpdate();
        _rows.Items.Clear();
        foreach (var row in rows) _rows.Items.Add(row.Name + ": " + row.Value);
        _rows.EndUpdate();
        if (_rows.Items.Count > 0) _rows.SelectedIndex = Math.Min(selected, _rows.Items.Count - 1);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // This applies only when the list has focus and a line is selected; otherwise the keys get
        // normal handling.
        if (keyData == (Keys.Control | Keys.C) && _rows.Focused && _rows.SelectedItem is { } line)
        {
            CopyLines([line.ToString() ?? ""]);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void CopyLines(IEnumerable<string> lines)
    {
        if (!ClipboardInterop.SetText(string.Join(Environment.NewLine, lines)) && Settings.Load().SpeakEnabled)
            Speech.Speak("Could not take the clipboard, another application is holding it");
    }

    /// <summary>What is shown about a song: the file, how its sound is made, and its tags.</summary>
    internal static List<SongProperty> Rows(string path)
    {
        // Name and Folder come first and appear even when the file itself cannot be read.
        var rows = new List<SongProperty>
        {
            new("Name", Path.GetFileName(path)),
            new("Folder", Path.GetDirectoryName(path) ?? ""),
        };
        // An I/O or access error leaves out only the Size and Modified rows.
        try
        {
            var info = new FileInfo(NameRules.ExactPath(path));
            rows.Add(new("Size", SizeFormatter.Format(info.Length, SizeUnitStyle.FullWords)));
            rows.Add(new("Modified", info.LastWriteTime.ToString("f", CultureInfo.CurrentCulture)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        var named = AudioTags.ReadNamed(path, [
            "System.Media.Duration", "System.Audio.Format", "System.Audio.EncodingBitrate", "System.Audio.SampleRate",
            "System.Audio.ChannelCount", "System.Audio.SampleSize"]);
        // Duration is read as 100-nanosecond ticks, so 2,000,000,000 becomes 200 seconds.
        if (named.TryGetValue("System.Media.Duration", out var ticks) && long.TryParse(ticks, out var t))
            rows.Add(new("Length", AudioPlayer.SpokenTime(TimeSpan.FromTicks(t).TotalSeconds)));
        if (named.TryGetValue("System.Audio.Format", out var format)) rows.Add(new("Format", format));
        // Integer division truncates, so 128,999 bits per second shows as 128.
        if (named.TryGetValue("System.Audio.EncodingBitrate", out var bitrate) && long.TryParse(bitrate, out var bits))
            rows.Add(new("Bitrate", $"{bits / 1000} kilobits per second"));
        if (named.TryGetValue("System.Audio.SampleRate", out var rate)) rows.Add(new("Sample rate", rate + " hertz"));
        if (named.TryGetValue("System.Audio.ChannelCount", out var channels))
            rows.Add(new("Channels", channels switch { "1" => "1, mono", "2" => "2, stereo", _ => channels }));
        if (named.TryGetValue("System.Audio.SampleSize", out var size)) rows.Add(new("Bits per sample", size));
        var fields = AudioTags.ReadFields(path);
        // A null result means the tags could not be read, which is shown apart from having none.
        if (fields is null) rows.Add(new("Tags", "none could be read"));
        else
        {
            // The count is compared to show "none" when no tag in TagFields.All has a non-empty
            // value.
            int before = rows.Count;
            foreach (var field in TagFields.All)
                if (fields.TryGetValue(field, out var value) && value.Length > 0) rows.Add(new(TagFields.Label(field), value));
            if (rows.Count == before) rows.Add(new("Tags", "none"));
        }
        return rows;
    }
}
