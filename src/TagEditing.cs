namespace ExplorerNative;

/// <summary>
/// One tag field as the editor shows it, and a record of whether the values it is editing
/// differ between files.
/// </summary>
public sealed record TagFieldState(string Value, bool Differs);

/// <summary>The outcome of writing one file's tags.</summary>
public sealed record TagResult(string Path, string? Error);

/// <summary>
/// Edits the tags of music files, and nothing else about them.
/// </summary>
public static class TagEditing
{
	/// <summary>What the editor says in a field whose files do not agree.</summary>
	public const string DiffersText = "different values, left unchanged";

	/// <summary>What it refuses to write to a file that is being played.</summary>
	public const string PlayingRefusal = "It is playing; stop it and try again.";

	/// <summary>What it says about a file that is not on the drive.</summary>
	public const string DriveRefusal = "It is on Google Drive, and tags cannot be edited there yet.";

	/// <summary>What it says about an Ogg or Opus file, whose tags it does not write.</summary>
	public const string OggRefusal = "Windows cannot write tags to Ogg or Opus files, and Explorer Native does not write them itself yet.";

	/// <summary>
	/// Whether the file is an Ogg container, decided from its extension before any tag is read.
	/// </summary>
	public static bool IsOggFamily(string path)
	{
		string extension = Path.GetExtension(path);
		return extension.Equals(".ogg", StringComparison.OrdinalIgnoreCase)
			|| extension.Equals(".opus", StringComparison.OrdinalIgnoreCase)
			|| extension.Equals(".oga", StringComparison.OrdinalIgnoreCase)
			|| extension.Equals(".spx", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Which of these paths is the one that is loaded, compared as Windows paths.
	/// </summary>
	public static string[] LoadedAmong(IReadOnlyList<string> paths, string? loadedPath)
	{
		if (string.IsNullOrEmpty(loadedPath)) return [];
		return paths.Where(p => string.Equals(p, loadedPath, StringComparison.OrdinalIgnoreCase)).ToArray();
	}

	/// <summary>
	/// What a file refuses, or null when it accepts. <paramref name="onDrive"/> and
	/// <paramref name="isPlaying"/> are the caller's, so this needs neither the shell nor the player.
	/// </summary>
	public static string? RefusalFor(string path, Func<string, bool>? onDrive, Func<string, bool>? isPlaying)
	{
		// The order of these checks decides which refusal a file reports when several apply: a
		// playing Ogg file on Drive says Drive.
		if (onDrive is not null && onDrive(path)) return DriveRefusal;
		if (IsOggFamily(path)) return OggRefusal;
		if (isPlaying is not null && isPlaying(path)) return PlayingRefusal;
		return null;
	}

	/// <summary>
	/// One state per field, over however many files it is editing.
	///
	/// A field is left as it is where the selection disagrees with itself, and said so, because
	/// writing one value over the top of several that differed would be a choice the listener never
	/// made.
	/// </summary>
	public static Dictionary<TagField, TagFieldState> Merge(
		IEnumerable<IReadOnlyDictionary<TagField, string>> files)
	{
		var all = files.Where(f => f is not null).ToList();
		var merged = new Dictionary<TagField, TagFieldState>();
		foreach (var field in TagFields.All)
		{
			string? first = null;
			bool differ = false;
			foreach (var tags in all)
			{
				// A missing field and a null value both count as blank, so a file without the tag
				// agrees with one whose tag is empty.
				string value = tags.TryGetValue(field, out string? v) ? v ?? "" : "";
				// The first file's value, even when it is blank, is what every later file is
				// compared against; comparison is ordinal, so "Rock" and "rock" differ.
				if (first is null) first = value;
				else if (!string.Equals(first, value, StringComparison.Ordinal)) { differ = true; break; }
			}
			// With no files at all, first stays null and every field comes out blank and agreeing.
			merged[field] = differ ? new("", true) : new(first ?? "", false);
		}
		return merged;
	}

	/// <summary>
	/// Writes the fields to every listed file, and lets one file fail without the others.
	///
	/// <paramref name="changes"/> is what the listener asked for; the matching
	/// <paramref name="onDrive"/> and <paramref name="isPlaying"/> are the shell's and the player's,
	/// so this needs neither.
	/// </summary>
	public static List<TagResult> Apply(
		IReadOnlyList<string> paths,
		IReadOnlyDictionary<TagField, string> changes,
		bool numberInOrder,
		Func<string, bool>? onDrive,
		Func<string, bool>? isPlaying)
	{
		var results = new List<TagResult>(paths.Count);
		for (int i = 0; i < paths.Count; i++)
		{
			string path = paths[i];
			string? refused = RefusalFor(path, onDrive, isPlaying);
			if (refused is not null)
			{
				results.Add(new(path, refused));
				continue;
			}
			// A copy per file, so the track number set for one file never leaks into the shared
			// changes or the next file.
			var fields = new Dictionary<TagField, string>(changes);
			if (numberInOrder)
			{
				// Only the track number is what the order says it is.
				fields[TagField.Track] = (i + 1).ToString();
			}
			string? error;
			// A throw is caught and kept as that file's error, so the remaining files are still
			// written.
			try { error = AudioTags.WriteFields(path, fields); }
			catch (Exception ex) { error = ex.Message; }
			results.Add(new(path, error));
		}
		return results;
	}

	/// <summary>What was written, and what was not, one file at a time.</summary>
	public static string Summary(IReadOnlyList<TagResult> results)
	{
		int ok = results.Count(r => r.Error is null);
		var failed = results.Where(r => r.Error is not null).ToList();
		if (failed.Count == 0)
			return results.Count == 1 ? "Tags saved" : $"Tags saved for {results.Count} files";
		string detail = string.Join(" ",
			failed.Take(3).Select(r => $"{SafeName(r.Path)}, {r.Error}"));
		if (failed.Count > 3) detail += $" And {failed.Count - 3} more.";
		if (results.Count == 1) return "Tags not saved: " + detail;
		if (ok == 0) return $"Tags not saved for any of the {results.Count} files: " + detail;
		// Reached only with a mix: for example 4 saved and 2 failed reads "Saved for 4 files, 2
		// failed".
		return $"Saved for {Files(ok)}, {failed.Count} failed: " + detail;
	}

	private static string Files(int count) => count == 1 ? "1 file" : $"{count} files";

	private static string SafeName(string path)
	{
		// GetFileName can throw on a malformed path; the whole path is shown then rather than
		// losing the message.
		try { return Path.GetFileName(path); }
		catch { return path; }
	}
}

/// <summary>
/// The editor for one file's tags, or for several at once: a small dialog with a field per tag.
/// </summary>
public sealed class TagEditorForm : Form
{
	private readonly Dictionary<TagField, TextBox> _boxes = new();
	private readonly Dictionary<TagField, string> _original = new();
	private readonly CheckBox? _numberInOrder;
	private readonly TableLayoutPanel _table;

	/// <summary>
	/// What was written, one tag at a time, of what the box held when it was closed. Nothing
	/// unchanged is here, so nothing unchanged is written again.
	/// </summary>
	public Dictionary<TagField, string> Changes { get; } = new();

	/// <summary>Whether the track numbers are being replaced with the numbers of the order.</summary>
	public bool NumberInListOrder => _numberInOrder?.Checked == true;

	public TagEditorForm(string title, IReadOnlyDictionary<TagField, TagFieldState> fields, int fileCount)
	{
		Text = title;
		StartPosition = FormStartPosition.CenterParent;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MinimizeBox = false;
		MaximizeBox = false;
		ShowInTaskbar = false;
		AutoScaleMode = AutoScaleMode.Font;
		ClientSize = new(520, 360);

		var table = _table = new()
		{
			ColumnCount = 2,
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			Location = new(12, 12),
			Padding = new(0),
		};
		table.ColumnStyles.Add(new(SizeType.AutoSize));
		table.ColumnStyles.Add(new(SizeType.Absolute, 320));

		int childOrder = 0;
		TextBox? firstBox = null;
		foreach (var field in TagFields.All)
		{
			var state = fields.TryGetValue(field, out var s) ? s : new TagFieldState("", false);
			string differs = state.Differs ? " (" + TagEditing.DiffersText + ")" : "";
			string label = TagFields.Label(field) + differs;

			var caption = new Label
			{
				Text = Mnemonic(field) + differs + ":",
				AutoSize = true,
				Anchor = AnchorStyles.Left,
				Margin = new(0, 6, 8, 6),
				TabIndex = childOrder++,
			};
			var box = new TextBox
			{
				Text = state.Value,
				Dock = DockStyle.Fill,
				Margin = new(0, 3, 0, 3),
				TabIndex = childOrder++,
				// &Label is an accelerator to a screen reader, not its name: the name is the words.
				AccessibleName = label,
			};
			if (TagFields.IsList(field))
				box.AccessibleDescription = "Separate several with semicolons.";
			_boxes[field] = box;
			_original[field] = state.Value;
			firstBox ??= box;

			table.Controls.Add(caption);
			table.Controls.Add(box);
		}

		if (fileCount > 1)
		{
			_numberInOrder = new SpokenCheckBox
			{
				Text = "&Number them in list order",
				AutoSize = true,
				Margin = new(0, 6, 0, 6),
				TabIndex = childOrder++,
				AccessibleDescription =
					$"Gives the {fileCount} files track numbers 1 to {fileCount}, in the order they are in the list.",
			};
			// The Track box is greyed while numbering is on, since Save skips it then and its text
			// would be ignored.
			_numberInOrder.CheckedChanged += (_, _) => _boxes[TagField.Track].Enabled = !_numberInOrder.Checked;
			// A blank first cell keeps the check box in the box column of the two-column table.
			table.Controls.Add(new Label { AutoSize = true, Text = "" });
			table.Controls.Add(_numberInOrder);
		}

		var buttons = new FlowLayoutPanel
		{
			FlowDirection = FlowDirection.LeftToRight,
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			Margin = new(0, 10, 0, 0),
			TabIndex = childOrder++,
		};
		// These TabIndex values are relative to the button panel, not the table.
		var save = new Button { Text = "&Save", AutoSize = true, TabIndex = 0 };
		var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true, TabIndex = 1 };
		save.Click += (_, _) => Save();
		buttons.Controls.Add(save);
		buttons.Controls.Add(cancel);
		// An empty cell before the buttons, because ColumnCount = 2 means every row is two cells.
		table.Controls.Add(new Label { AutoSize = true, Text = "" });
		table.Controls.Add(buttons);

		Controls.Add(table);
		AcceptButton = save;
		CancelButton = cancel;

		Shown += (_, _) =>
		{
			// Focus is given on Shown because the box cannot take focus before the form is
			// visible.
			firstBox?.Focus();
			firstBox?.SelectAll();
		};
	}

	protected override void OnLoad(EventArgs e)
	{
		base.OnLoad(e);
		// Sized to the layout the first time it can be measured.
		var size = _table.PreferredSize;
		// Width never shrinks below the 520 set in the constructor; height follows the table, plus
		// a 12-pixel margin matching its 12-pixel offset.
		ClientSize = new(
			Math.Max(ClientSize.Width, _table.Left + size.Width + 12),
			_table.Top + size.Height + 12);
	}

	private static string Mnemonic(TagField field) => field switch
	{
		TagField.Title => "&Title",
		TagField.Artist => "&Artist",
		TagField.AlbumArtist => "Album a&rtist",
		TagField.Album => "A&lbum",
		TagField.Composer => "&Composer",
		TagField.Genre => "&Genre",
		TagField.Year => "&Year",
		_ => "Trac&k number",
	};

	private void Save()
	{
		Changes.Clear();
		foreach (var field in TagFields.All)
		{
			var box = _boxes[field];
			if (field == TagField.Track && NumberInListOrder) continue;
			string value = box.Text.Trim();
			// Both sides are trimmed, so whitespace-only edits count as no change and are not
			// written; a field that differed starts blank, so leaving it blank writes nothing.
			if (string.Equals(value, _original[field].Trim(), StringComparison.Ordinal)) continue;
			// Checked here, where the listener can put it right, rather than after writing the
			// files.
			if (TagFields.IsNumber(field) && value.Length > 0 &&
			    (!TagFields.TryParseNumber(field, value, out uint n) || n == 0))
			{
				MessageBox.Show(this,
					field == TagField.Year
						? "The year must be a number from 1 to 9999, or blank."
						: "The track number must be a whole number from 1 to 99999, or blank.",
					Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				box.Focus();
				box.SelectAll();
				// Returning without setting DialogResult keeps the dialog open, and Changes holds
				// only the fields before this one until the next Save.
				return;
			}
			Changes[field] = value;
		}
		DialogResult = DialogResult.OK;
		Close();
	}
}
