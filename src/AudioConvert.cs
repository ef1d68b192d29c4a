/*
 * Builds a modal WinForms dialog for choosing an audio output format and quality, plus optional
 * "include subfolders" and "delete originals" boxes, and returns the choices as a ConvertRequest.
 * The constructor lists every kind from AudioFormats.Kinds and marks each kind whose entry in the
 * unavailable map has a non-null reason. Changing the format refills the quality list through
 * FillQualities. Accept refuses an unavailable format with a message; otherwise it stores Result
 * and closes with OK. Ask creates the form, shows it and returns Result only when the dialog ends
 * with OK.
 */
namespace ExplorerNative;

internal sealed record ConvertRequest(AudioFormatChoice Choice, bool Subfolders, bool DeleteOriginals = false);

internal sealed class AudioConvertForm : Form
{
	private readonly ComboBox _format, _quality;
	private readonly CheckBox? _subfolders;
	private readonly CheckBox? _delete;
	private readonly IReadOnlyDictionary<AudioFormatKind, string> _unavailable;
	/// <summary>
	/// Holds the same entries in the same order as _quality.Items, so the combo's SelectedIndex
	/// indexes straight into this list.
	/// </summary>
	private List<AudioFormatChoice> _qualities = [];
	public ConvertRequest? Result { get; private set; }

	public AudioConvertForm(string title, string what, AudioFormatChoice start, IReadOnlyDictionary<AudioFormatKind, string> unavailable, bool offerSubfolders, bool subfolders, string acceptText = "C&onvert", bool offerDelete = false)
	{
		_unavailable = unavailable;
		Text = title;
		StartPosition = FormStartPosition.CenterScreen;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MinimizeBox = false;
		MaximizeBox = false;
		ShowInTaskbar = false;
		AutoScaleMode = AutoScaleMode.Dpi;

		TableLayoutPanel panel = new() { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(12), Location = new Point(0, 0) };
		panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 380));

		Label label = new() { Text = what, AutoSize = true, MaximumSize = new Size(500, 0), Margin = new Padding(3, 3, 3, 10) };
		panel.Controls.Add(label);
		panel.SetColumnSpan(label, 2);

		panel.Controls.Add(new Label { Text = "&Format:", AutoSize = true, Anchor = AnchorStyles.Left });
		_format = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
		_format.AccessibleName = "Format";
		foreach (AudioFormatKind kind in AudioFormats.Kinds)
		{
			string choice = AudioFormats.NameOf(kind) + " (" + AudioFormats.ExtensionOf(kind) + ")";
			// The map can hold null values, and a kind whose reason is null is treated as
			// available.
			if (unavailable.TryGetValue(kind, out string? why) && why != null)
				choice += ", not available on this PC";
			_format.Items.Add(choice);
		}
		panel.Controls.Add(_format);

		panel.Controls.Add(new Label { Text = "&Quality:", AutoSize = true, Anchor = AnchorStyles.Left });
		_quality = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
		_quality.AccessibleName = "Quality";
		panel.Controls.Add(_quality);

		if (offerSubfolders)
		{
			_subfolders = new SpokenCheckBox { Text = "Include &subfolders", Checked = subfolders, AutoSize = true, Margin = new Padding(3, 8, 3, 3) };
			panel.Controls.Add(_subfolders);
			panel.SetColumnSpan(_subfolders, 2);
		}

		if (offerDelete)
		{
			// Unchecked by default: deleting is the risky option, opting in is a conscious click.
			_delete = new SpokenCheckBox { Text = "&Delete original files after converting", Checked = false, AutoSize = true, Margin = new Padding(3, 8, 3, 3) };
			panel.Controls.Add(_delete);
			panel.SetColumnSpan(_delete, 2);
		}

		FlowLayoutPanel buttons = new() { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 0) };
		Button cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
		Button accept = new() { Text = acceptText, AutoSize = true };
		// The accept button has no DialogResult of its own, so a click does not close the form;
		// only Accept sets OK, after its check passes.
		accept.Click += (_, _) => Accept();
		accept.TabIndex = 0;
		cancel.TabIndex = 1;
		buttons.Controls.Add(cancel);
		buttons.Controls.Add(accept);
		panel.Controls.Add(buttons);
		panel.SetColumnSpan(buttons, 2);

		AcceptButton = accept;
		CancelButton = cancel;
		Controls.Add(panel);

		// The handler is attached before SelectedIndex is set, so the next line fires
		// FillQualities(null) once with default qualities. The explicit FillQualities(start) call
		// then replaces that list and keeps the starting quality.
		_format.SelectedIndexChanged += (_, _) => FillQualities(null);
		// IndexOf gives -1 when start.Kind is not listed, and Math.Max turns that into the first
		// format.
		_format.SelectedIndex = Math.Max(0, AudioFormats.Kinds.ToList().IndexOf(start.Kind));
		FillQualities(start);
		Shown += (_, _) => _format.Focus();
	}

	protected override void OnLoad(EventArgs e)
	{
		base.OnLoad(e);
		Control panel = Controls[0];
		// The panel is the only control on the form, so it is Controls[0]. The client area is
		// fitted to the panel's auto-sized preferred size.
		ClientSize = new Size(panel.PreferredSize.Width, panel.PreferredSize.Height);
	}

	/// <summary>
	/// Clamping keeps the lookup in range while the combo has no selection (-1).
	/// </summary>
	private AudioFormatKind SelectedKind => AudioFormats.Kinds[Math.Clamp(_format.SelectedIndex, 0, AudioFormats.Kinds.Count - 1)];

	/// <summary>Refills the quality list for the selected format, keeping the given quality when it still applies.</summary>
	private void FillQualities(AudioFormatChoice? keep)
	{
		_qualities = [.. AudioFormats.QualitiesOf(SelectedKind)];
		_quality.Items.Clear();
		foreach (AudioFormatChoice choice in _qualities)
			_quality.Items.Add(choice.QualityName);
		int pick = keep != null ? _qualities.FindIndex(q => q.Id == keep.Id) : -1;
		if (pick < 0)
		{
			// This fallback applies when there is no quality to keep. With three or more qualities
			// it picks the second, for example index 1 of 4. MP3 instead looks for 192 kbps; if
			// none exists, FindIndex gives -1 and Math.Max below falls back to index 0.
			pick = _qualities.Count >= 3 ? 1 : 0;
			if (SelectedKind == AudioFormatKind.Mp3)
				pick = _qualities.FindIndex(q => q.Kbps == 192);
		}
		_quality.SelectedIndex = Math.Max(0, pick);
		// A format with only one quality leaves nothing to choose, so the list is disabled.
		_quality.Enabled = _qualities.Count > 1;
	}

	private void Accept()
	{
		if (_unavailable.TryGetValue(SelectedKind, out string? why) && why != null)
		{
			MessageBox.Show(this, why + ". Choose another format.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
			_format.Focus();
			return;
		}
		AudioFormatChoice choice = _qualities[Math.Clamp(_quality.SelectedIndex, 0, _qualities.Count - 1)];
		// A checkbox that was not offered is null, and the request then gets false for that
		// option.
		Result = new ConvertRequest(choice, _subfolders?.Checked == true, _delete?.Checked == true);
		DialogResult = DialogResult.OK;
	}

	// Shows the dialog and returns the chosen request, or null when cancelled.
	public static ConvertRequest? Ask(IWin32Window owner, string title, string what, AudioFormatChoice start, IReadOnlyDictionary<AudioFormatKind, string> unavailable, bool offerSubfolders, bool subfolders, string acceptText = "C&onvert", bool offerDelete = false)
	{
		using AudioConvertForm form = new(title, what, start, unavailable, offerSubfolders, subfolders, acceptText, offerDelete);
		// Result is read before the using statement disposes the form.
		return form.ShowDialog(owner) == DialogResult.OK ? form.Result : null;
	}

	/// <summary>For every format, why it cannot be encoded on this PC, or null when it can.</summary>
	public static Dictionary<AudioFormatKind, string?> Availability() =>
		AudioFormats.Kinds.ToDictionary(k => k, AudioEncoders.WhyUnavailable);
}
