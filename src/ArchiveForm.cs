/*
 * Builds and runs the modal compress dialog: Ask creates the form, shows it, and hands back Result
 * only when the dialog closed with OK. The constructor lays out the rows from the prompt's
 * measured height and offers only formats that can be created. It fills the name from Suggested,
 * which depends on the chosen format through the Format property. Accept cleans and checks the
 * typed name and confirms replacing an existing file or folder. Only then does it set Result and
 * close the dialog.
 */
namespace ExplorerNative;

/// <summary>The compress dialog: the archive's name and folder, its format and how hard to compress.</summary>
internal sealed class ArchiveForm : Form
{
    private readonly string _destination;
    private readonly TextBox _name;
    private readonly ComboBox _format;
    private readonly ComboBox _level;
    private readonly List<ArchiveFormat> _formats;

    private ArchiveForm(string destination, string[] paths, ArchiveFormat start, ArchiveLevel level, bool singleFile)
    {
        _destination = destination;
        Text = "Compress";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;

        // Single-file formats are left out unless one file is being compressed. The combo box gets
        // its items in this list's order, so a selected index maps straight back into it.
        _formats = ArchiveFormats.All.Where(f => f.CanCreate && (!f.SingleFile || singleFile)).ToList();
        var what = paths.Length == 1
            ? $"Compressing \"{Path.GetFileName(Path.TrimEndingDirectorySeparator(paths[0]))}\" into {FolderName(destination)}"
            : $"Compressing {NameRules.Items(paths.Length, "item")} into {FolderName(destination)}";
        var prompt = new Label { Text = what, AutoSize = true, MaximumSize = new Size(440, 0), Location = new Point(12, 12) };
        // Rows start below the prompt's wrapped height, because a long name wraps within the
        // 440-pixel maximum width.
        var top = 12 + prompt.PreferredHeight + 12;
        var nameLabel = new Label { Text = "Archive &name:", AutoSize = true, Location = new Point(12, top + 3) };
        _name = new TextBox { Location = new Point(140, top), Width = 312, AccessibleName = "Archive name", TabIndex = 0 };
        top += 32;
        var formatLabel = new Label { Text = "&Format:", AutoSize = true, Location = new Point(12, top + 3) };
        _format = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(140, top), Width = 312, AccessibleName = "Format", TabIndex = 1 };
        foreach (var f in _formats) _format.Items.Add(f.Name + " (" + f.Extension + ")");
        top += 32;
        var levelLabel = new Label { Text = "&Compression:", AutoSize = true, Location = new Point(12, top + 3) };
        _level = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(140, top), Width = 312, AccessibleName = "Compression", TabIndex = 2 };
        _level.Items.AddRange(["Fastest", "Balanced", "Smallest"]);
        // The list has exactly three entries, so a level outside them is clamped to the nearest
        // end.
        _level.SelectedIndex = Math.Clamp((int)level, 0, 2);
        top += 44;
        var ok = new Button { Text = "C&ompress", Location = new Point(286, top), Width = 80, TabIndex = 3 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(372, top), Width = 80, TabIndex = 4 };
        ok.Click += (_, _) => Accept();
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.AddRange([prompt, nameLabel, _name, formatLabel, _format, levelLabel, _level, ok, cancel]);
        ClientSize = new Size(464, top + 40);

        var index = _formats.FindIndex(f => f.Id == start.Id);
        // A starting format that is not offered here falls back to Zip, for example a single-file
        // format when several items are chosen.
        _format.SelectedIndex = index >= 0 ? index : _formats.FindIndex(f => f.Id == ArchiveFormats.Zip.Id);
        // A single item names the archive; several are named after the folder they are in. The
        // name follows the format while it is still the one offered.
        _name.Text = Suggested(paths);
        // The last suggestion is remembered, so a format change rewrites the name only while it is
        // untouched. Once the user types their own name, switching formats leaves it alone.
        var offered = _name.Text;
        _format.SelectedIndexChanged += (_, _) =>
        {
            if (_name.Text == offered) _name.Text = offered = Suggested(paths);
        };
        // Focus and selection wait until the form is shown, so typing replaces the suggested name
        // at once.
        Shown += (_, _) => { _name.Focus(); _name.SelectAll(); };
    }

    public ArchiveRequest? Result { get; private set; }

    // The name offered for the archive, without its extension, and not yet taken in the folder.
    private string Suggested(string[] paths)
    {
        string stem;
        if (paths.Length != 1) stem = FolderName(_destination);
        else
        {
            var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(paths[0]));
            // A compressed single file keeps its whole name: "notes.txt.gz".
            stem = Format.SingleFile || Directory.Exists(paths[0]) ? name : Path.GetFileNameWithoutExtension(name);
            // A name that is all extension, such as ".config", has an empty stem without it, so it
            // keeps its full name.
            if (stem.Length == 0) stem = name;
        }
        // UniqueName picks a free path in the destination. Its extension is cut off again because
        // the box shows the name without it.
        var free = Path.GetFileName(FileOperations.UniqueName(Path.Combine(_destination, stem + Format.Extension)));
        return free[..^Format.Extension.Length];
    }

    /// <summary>
    /// Clamped so an index of -1, meaning nothing is selected, reads as the first format.
    /// </summary>
    private ArchiveFormat Format => _formats[Math.Clamp(_format.SelectedIndex, 0, _formats.Count - 1)];

    private void Accept()
    {
        var name = _name.Text.Trim();
        // The extension is the format's, typed or not.
        if (name.EndsWith(Format.Extension, StringComparison.OrdinalIgnoreCase)) name = name[..^Format.Extension.Length];
        if (NameRules.DescribeBadName(name) is { } problem)
        {
            MessageBox.Show(this, problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            _name.Focus();
            return;
        }
        var path = Path.Combine(_destination, name + Format.Extension);
        // An existing folder of that name is asked about as well as a file. Answering No keeps the
        // dialog open for another name.
        if ((File.Exists(path) || Directory.Exists(path))
            && MessageBox.Show(this, Path.GetFileName(path) + " is already there. Replace it?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            _name.Focus();
            return;
        }
        // Result is set before DialogResult closes the modal dialog, so Ask finds it.
        Result = new ArchiveRequest(path, Format, (ArchiveLevel)Math.Clamp(_level.SelectedIndex, 0, 2));
        DialogResult = DialogResult.OK;
    }

    private static string FolderName(string folder)
    {
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
        // A drive root such as "C:\" has no file name, so the whole path is shown instead.
        return string.IsNullOrEmpty(name) ? folder : name;
    }

    /// <summary>
    /// Asks what archive to make of the paths; null when cancelled. Formats that hold one file
    /// only are offered when <paramref name="singleFile"/> says a single file is being compressed.
    /// </summary>
    public static ArchiveRequest? Ask(IWin32Window owner, string destination, string[] paths,
        ArchiveFormat start, ArchiveLevel level, bool singleFile)
    {
        using var form = new ArchiveForm(destination, paths, start, level, singleFile);
        // Result is read before the form is disposed. Any other way of closing, Cancel included,
        // gives null.
        return form.ShowDialog(owner) == DialogResult.OK ? form.Result : null;
    }
}
