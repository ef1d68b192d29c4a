/*
 * Builds the Preferences dialog as a TabControl with one top-down FlowLayoutPanel per area. Each
 * page is filled first with fields generated by reflection from the properties SettingCommands
 * offers, then with that area's own controls from the other partial files. Every control writes
 * its change into Result as it happens. The caller reads the outcome from DialogResult: OK once
 * every key box parses, Yes with ImportPath set, Retry for a reset, or Cancel. Named and Starting
 * decide which properties go on which page, FieldFor chooses a control by property type, and Words
 * turns property names into labels.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace ExplorerNative;

/// <summary>Preferences: a page for each group of settings. OK saves, Yes imports, Retry resets.</summary>
/// <remarks>
/// The plain fields are not listed one by one: like <see cref="SettingCommands"/>, the form finds the
/// settings by reflection and puts each on the page its name belongs to (Audio…, GoogleDrive…,
/// Ai…), so a setting added to <see cref="Settings"/> shows up on its page by itself. A yes-or-no
/// is a check box, a number a number box, a choice a drop-down and a text a text box, hidden for
/// passwords and keys.
/// </remarks>
internal sealed partial class SettingsForm : Form
{
    /// <summary>
    /// When this is true, ShowStartPage opens the shortcuts page instead of _startCategory.
    /// </summary>
    public bool OpenShortcutsWhenShown { get; init; }
    /// <summary>
    /// The form does not export anything itself. It hands itself to the caller as the owner window
    /// and stays open.
    /// </summary>
    public Action<IWin32Window>? ExportRequested { get; set; }
    /// <summary>
    /// Set only by AskImport, just before the form closes with Yes.
    /// </summary>
    public string? ImportPath { get; private set; }
    /// <summary>The working copy every page edits; what OK hands back.</summary>
    public Settings Result { get; private set; }

    // The page names a caller may ask to start on.
    private const string ShortcutsPage = "Keyboard shortcuts";

    /// <summary>
    /// Each AddPage adds one tab here. Tabs are named after their titles, so
    /// TabPages[ShortcutsPage] can find the shortcuts tab by name.
    /// </summary>
    private readonly TabControl _pages;
    /// <summary>
    /// Compared with tab titles ignoring case; a name that matches no tab leaves the tab strip
    /// focused.
    /// </summary>
    private readonly string? _startCategory;
    // Key boxes checked on OK, with the setting each writes.
    private readonly List<(TextBox Box, string What)> _keyBoxes = [];

    // Offered by SettingCommands, in the order Settings declares them.
    private static readonly IReadOnlyList<PropertyInfo> Offered =
        SettingCommands.All.OrderBy(p => p.MetadataToken).ToList();

    // Remembered by the dialogs that choose them, not set here.
    private static readonly HashSet<string> ChosenElsewhere = new(StringComparer.Ordinal)
    {
        nameof(Settings.ArchiveFormatId), nameof(Settings.AudioConvertFormat),
        nameof(Settings.AudioConvertSubfolders), nameof(Settings.AudioOutputDeviceId),
    };

    /// <summary>
    /// The area controls are added after each page's AddFields call because some of them search the
    /// page for fields that AddFields creates.
    /// </summary>
    public SettingsForm(Settings settings, string? startCategory)
    {
        Result = settings.Clone();
        _startCategory = startCategory;

        Text = "Preferences";
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        // MessageBoxFont is nullable, and the ! asserts that it is present. Its height and width
        // also set the form size below.
        Font = SystemFonts.MessageBoxFont!;

        _pages = new TabControl { Dock = DockStyle.Fill, TabIndex = 0 };

        var general = AddPage("General");
        // Named keeps the order given here and drops any name that SettingCommands does not offer.
        AddFields(general, Named(nameof(Settings.StartPath), nameof(Settings.RememberLastFolder), nameof(Settings.TwoTabs),
            nameof(Settings.ShowHiddenFiles), nameof(Settings.ShowSystemFiles), nameof(Settings.ShowExtensions),
            nameof(Settings.FoldersFirst), nameof(Settings.SortBy), nameof(Settings.SortAscending),
            nameof(Settings.SizeUnits), nameof(Settings.VerboseModifiedInfo), nameof(Settings.SelectFirstItemOnNavigate),
            nameof(Settings.WrapArrowNavigation), nameof(Settings.TypeAheadMilliseconds), nameof(Settings.FontSize),
            nameof(Settings.WindowTitle), nameof(Settings.CloseToTray)));

        var speech = AddPage("Speech and notifications");
        AddFields(speech, Named(nameof(Settings.SpeakEnabled), nameof(Settings.InterruptSpeech)));
        AddNotificationChoices(speech);

        var files = AddPage("Files and transfers");
        // ConfirmDelete comes first, then every offered setting whose name begins with one of
        // these whole words.
        AddFields(files, Named(nameof(Settings.ConfirmDelete)).Concat(Starting("Delete", "Paste", "Copy", "Transfer", "Archive", "Extract")));

        var sizes = AddPage("Folder sizes");
        AddFields(sizes, Named(nameof(Settings.FolderSizes), nameof(Settings.FolderSizeTimeoutSeconds)));

        var audio = AddPage("Audio");
        // AudioConvertFormat, AudioConvertSubfolders and AudioOutputDeviceId are in
        // ChosenElsewhere, so Starting leaves them off this page.
        AddFields(audio, Named(nameof(Settings.PlayAudioInApp)).Concat(Starting("Audio")));

        var keys = AddPage(ShortcutsPage);
        // The order here is the check box, then the window hotkey box, then the hint, then the
        // other shortcuts.
        AddFields(keys, Named(nameof(Settings.GlobalHotkeyEnabled)));
        AddWindowHotkey(keys);
        keys.Controls.Add(new Label
        {
            Text = "Write a key with its modifiers, such as Ctrl+Alt+P or Win+Shift+Right. Leave it empty for none.",
            AutoSize = true,
            MaximumSize = new Size(520, 0),
            Margin = new Padding(0, 8, 0, 4),
        });
        // Starting keeps string Shortcut settings off every other page, so all of them appear
        // here. FieldFor adds each one's box to _keyBoxes.
        AddFields(keys, Offered.Where(p => p.PropertyType == typeof(string) && p.Name.EndsWith("Shortcut", StringComparison.Ordinal)));

        var drive = AddPage("Google Drive");
        AddFields(drive, Starting("GoogleDrive"));
        AddGoogleDriveControls(drive);

        var servers = AddPage("File servers");
        // The server prefixes take all three servers' settings, and FileServersUseTailscale is
        // added by name because it starts with none of them.
        AddFields(servers, Starting("SmbServer", "FtpServer", "SftpServer").Concat(Named(nameof(Settings.FileServersUseTailscale))));
        AddFileServerControls(servers);

        var ai = AddPage("AI image describer");
        // A prefix matches only a whole leading word: "Ai" takes AiClaudeKey because the next
        // letter, C, is uppercase, but would not take a name such as Aim… .
        AddFields(ai, Starting("Ai"));
        AddAiControls(ai);

        var apple = AddPage("Apple Music");
        AddFields(apple, Starting("AppleMusic"));
        AddAppleMusicControls(apple);

        var ok = new Button { Text = "OK", AutoSize = true };
        // The form stays open when a key box does not parse; KeysReadable has already shown which
        // box is wrong.
        ok.Click += (_, _) => { if (KeysReadable()) DialogResult = DialogResult.OK; };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var import = new Button { Text = "&Import…", AutoSize = true };
        import.Click += (_, _) => AskImport();
        var export = new Button { Text = "&Export…", AutoSize = true };
        // Nothing happens when the caller set no handler.
        export.Click += (_, _) => ExportRequested?.Invoke(this);
        var reset = new Button { Text = "&Reset to defaults", AutoSize = true };
        reset.Click += (_, _) =>
        {
            // Retry only tells the caller to reset; Result is not changed here.
            if (MessageBox.Show(this, "Put every preference back the way a new install has it? The folders you are in, your favourites and your synced folders stay.",
                    "Reset to defaults", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                DialogResult = DialogResult.Retry;
        };
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Padding = new Padding(8),
            TabIndex = 1,
        };
        // With right-to-left flow, the first control added sits furthest right: Cancel, then OK,
        // Reset, Export and Import going left.
        buttons.Controls.AddRange([cancel, ok, reset, export, import]);
        Controls.Add(_pages);
        Controls.Add(buttons);
        AcceptButton = ok;
        CancelButton = cancel;

        var m = TextRenderer.MeasureText("M", Font);
        // The size grows with the font. It is 56 "M" widths by 26 line heights, with a floor of
        // 640 by 480; for example, an M of 12 by 20 pixels gives 672 by 520.
        ClientSize = new Size(Math.Max(640, m.Width * 56), Math.Max(480, m.Height * 26));
        // The start page is chosen on Shown, once the form is visible and focus can be given.
        Shown += (_, _) => ShowStartPage();
    }

    // Each area's own controls, added after the plain fields of its page. A page is a top-down
    // FlowLayoutPanel; the controls read and write Result.
    partial void AddGoogleDriveControls(FlowLayoutPanel page);
    partial void AddFileServerControls(FlowLayoutPanel page);
    partial void AddAiControls(FlowLayoutPanel page);
    partial void AddAppleMusicControls(FlowLayoutPanel page);

    /// <summary>
    /// Returns the inner panel, which is what the pages fill. WrapContents off keeps one column,
    /// and AutoScroll scrolls a long page.
    /// </summary>
    private FlowLayoutPanel AddPage(string title)
    {
        var page = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(8),
        };
        // The tab's Name is set to its title so that KeysReadable can index TabPages by that
        // title.
        var tab = new TabPage(title) { Name = title };
        tab.Controls.Add(page);
        _pages.TabPages.Add(tab);
        return page;
    }

    /// <summary>The page asked for (or Keyboard shortcuts), with focus on its first field.</summary>
    private void ShowStartPage()
    {
        string? wanted = OpenShortcutsWhenShown ? ShortcutsPage : _startCategory;
        // When no title matches, whether because nothing was asked or the name is unknown, the tab
        // strip gets the focus.
        var tab = _pages.TabPages.Cast<TabPage>().FirstOrDefault(t => string.Equals(t.Text, wanted, StringComparison.OrdinalIgnoreCase));
        if (tab is null)
        {
            _pages.Focus();
            return;
        }
        _pages.SelectedTab = tab;
        // tab.Controls[0] is the panel from AddPage. Rows are opened one level, and labels are
        // skipped, so on General the focus lands on the first box inside the first row.
        var first = tab.Controls[0].Controls.Cast<Control>()
            .SelectMany(c => c is FlowLayoutPanel row ? row.Controls.Cast<Control>() : new[] { c })
            .FirstOrDefault(c => c.CanSelect && c is not Label);
        if (first is not null) first.Focus();
        else _pages.Focus();
    }

    // ---------------------------------------------------------------- which settings go where

    private static IEnumerable<PropertyInfo> Named(params string[] names) =>
        names.Select(n => Offered.FirstOrDefault(p => p.Name == n)).OfType<PropertyInfo>();

    /// <summary>The settings whose name begins with one of the words, key settings and remembered choices left out.</summary>
    private static IEnumerable<PropertyInfo> Starting(params string[] prefixes) =>
        Offered.Where(p => prefixes.Any(x => p.Name.StartsWith(x, StringComparison.Ordinal)
                && (p.Name.Length == x.Length || char.IsUpper(p.Name[x.Length])))
            && !ChosenElsewhere.Contains(p.Name)
            && !(p.PropertyType == typeof(string) && p.Name.EndsWith("Shortcut", StringComparison.Ordinal)));

    // ---------------------------------------------------------------- the plain fields

    private void AddFields(FlowLayoutPanel page, IEnumerable<PropertyInfo> settings)
    {
        foreach (var setting in settings)
            page.Controls.Add(FieldFor(setting));
    }

    private Control FieldFor(PropertyInfo setting)
    {
        // The label is made from the property name, for example AudioConvertFormat becoming "Audio
        // convert format".
        string label = Words(setting.Name);
        var type = setting.PropertyType;
        object? value = setting.GetValue(Result);
        if (type == typeof(bool))
        {
            // A check box carries its own text, so it is returned without a Row.
            var box = new SpokenCheckBox { Text = label, Checked = value is true, AutoSize = true, Name = setting.Name };
            box.CheckedChanged += (_, _) => setting.SetValue(Result, box.Checked);
            return box;
        }
        Control input;
        if (type == typeof(int) || type == typeof(long) || type == typeof(double))
        {
            var number = new NumericUpDown
            {
                Minimum = type == typeof(int) ? int.MinValue : type == typeof(long) ? long.MinValue : -1_000_000_000_000m,
                Maximum = type == typeof(int) ? int.MaxValue : type == typeof(long) ? long.MaxValue : 1_000_000_000_000m,
                DecimalPlaces = type == typeof(double) ? 3 : 0,
                Width = 140,
            };
            // A null value shows as 0. An int or long range holds every value of its type exactly,
            // while a double is held to ±1,000,000,000,000 with three decimals.
            number.Value = Convert.ToDecimal(value ?? 0);
            // ChangeType turns the decimal back into the property's type, so 2.5m becomes 2.5 for
            // a double and 30m becomes 30 for an int.
            number.ValueChanged += (_, _) => setting.SetValue(Result, Convert.ChangeType(number.Value, type));
            input = number;
        }
        else if (type.IsEnum)
        {
            var choices = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
            foreach (var choice in Enum.GetValues(type)) choices.Items.Add(new Choice(choice, Words(choice.ToString()!)));
            // FindIndex gives -1 when the current value is not among the listed ones, and Math.Max
            // then selects the first choice.
            choices.SelectedIndex = Math.Max(0, choices.Items.Cast<Choice>().ToList().FindIndex(c => Equals(c.Value, value)));
            // The handler is attached after SelectedIndex is set, as ValueChanged is attached
            // after Value above, so filling the control does not write Result.
            choices.SelectedIndexChanged += (_, _) => setting.SetValue(Result, ((Choice)choices.SelectedItem!).Value);
            input = choices;
        }
        else
        {
            var text = new TextBox
            {
                Text = value as string ?? "",
                Width = 360,
                UseSystemPasswordChar = SettingCommands.IsSecret(setting.Name),
            };
            // Every keystroke writes Result; a shortcut's text is checked only on OK.
            text.TextChanged += (_, _) => setting.SetValue(Result, text.Text);
            // The label goes with the box so that KeysReadable can name the setting in its
            // warning.
            if (setting.Name.EndsWith("Shortcut", StringComparison.Ordinal)) _keyBoxes.Add((text, label));
            input = text;
        }
        // The input is named after its setting. AddAiControls finds fields by this name through
        // typeof(Settings), and the Apple Music page does the same.
        input.Name = setting.Name;
        return Row(label, input);
    }

    private static FlowLayoutPanel Row(string label, Control input)
    {
        // The label doubles as the input's AccessibleName.
        input.AccessibleName = label;
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
        // The label comes first, so a screen reader reads it with the box.
        row.Controls.Add(new Label { Text = label + ":", AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
        row.Controls.Add(input);
        return row;
    }

    /// <summary>
    /// ToString supplies the text that the ComboBox and the CheckedListBox show, while Value keeps
    /// the enum member or notification id.
    /// </summary>
    private sealed record Choice(object Value, string Text)
    {
        public override string ToString() => Text;
    }

    // Words of a name, for a label: SftpServerReadOnly is "SFTP server read only".
    private static readonly Regex WordBreak = new("(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", RegexOptions.Compiled);
    /// <summary>
    /// Looked up ignoring case, so a piece such as "Sftp" or "Ai" comes out as "SFTP" or "AI".
    /// </summary>
    private static readonly Dictionary<string, string> Spelled = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ai"] = "AI", ["smb"] = "SMB", ["ftp"] = "FTP", ["sftp"] = "SFTP", ["id"] = "ID",
        ["google"] = "Google", ["apple"] = "Apple", ["windows"] = "Windows", ["tailscale"] = "Tailscale",
        ["claude"] = "Claude", ["gemini"] = "Gemini", ["open"] = "Open",
    };

    internal static string Words(string name)
    {
        var words = WordBreak.Split(name)
            .Select(w => Spelled.TryGetValue(w, out var s) ? s : w.All(char.IsUpper) && w.Length > 1 ? w : w.ToLowerInvariant())
            .ToArray();
        if (words.Length == 0) return name;
        // Only the first word's first letter is raised.
        words[0] = char.ToUpperInvariant(words[0][0]) + words[0][1..];
        // Tracing AiOpenAIModel: the split gives Ai, Open, AI, Model, which become AI, Open, AI,
        // model. That joins to "AI Open AI model", and the Replace turns it into "AI OpenAI
        // model".
        return string.Join(' ', words).Replace("Google drive", "Google Drive").Replace("Apple music", "Apple Music")
            .Replace("Open router", "OpenRouter").Replace("Open AI", "OpenAI");
    }

    // ---------------------------------------------------------------- the special fields

    /// <summary>The notification centre, by kind of sentence: Settings.WindowsNotifications.</summary>
    private void AddNotificationChoices(FlowLayoutPanel page)
    {
        const string said = "Also show in the Windows notification centre";
        var list = new CheckedListBox
        {
            CheckOnClick = true,
            IntegralHeight = false,
            Width = 520,
            Height = 300,
            AccessibleName = said,
            Name = nameof(Settings.WindowsNotifications),
        };
        // The set of ids that are switched on now, read from the stored string, sets each item's
        // starting check.
        var on = WindowsToasts.Parse(Result.WindowsNotifications);
        foreach (var kind in Notifications.All)
            list.Items.Add(new Choice(kind.Id, kind.About), on.Contains(kind.Id));
        list.ItemCheck += (_, e) =>
        {
            // ItemCheck comes before the box changes, so the new state is taken from the event.
            var ids = list.CheckedIndices.Cast<int>().Where(i => i != e.Index)
                .Select(i => (string)((Choice)list.Items[i]).Value).ToList();
            // For example, with a and c checked and c being unchecked, ids starts as [a] and
            // nothing is added, so Result holds only a.
            if (e.NewValue == CheckState.Checked) ids.Add((string)((Choice)list.Items[e.Index]).Value);
            Result.WindowsNotifications = WindowsToasts.Format(ids);
        };
        page.Controls.Add(new Label { Text = said + ":", AutoSize = true, Margin = new Padding(0, 10, 0, 2) });
        page.Controls.Add(list);
    }

    /// <summary>The key that brings the window forward from anywhere: HotkeyModifiers and HotkeyKey.</summary>
    private void AddWindowHotkey(FlowLayoutPanel page)
    {
        const string said = "Key that brings Explorer Native forward";
        // This one box edits two settings, shown as a single shortcut. Its Name is not a Settings
        // property, so searches by property name pass over it.
        var box = new TextBox { Text = new Shortcut(Result.HotkeyModifiers, Result.HotkeyKey).ToString(), Width = 240, Name = "Hotkey" };
        box.TextChanged += (_, _) =>
        {
            // Whatever Parse makes of the text is written at once; whether it is a real key is
            // judged by KeysReadable on OK.
            var key = Shortcut.Parse(box.Text);
            Result.HotkeyModifiers = key.Modifiers;
            Result.HotkeyKey = key.Key;
        };
        _keyBoxes.Add((box, said));
        page.Controls.Add(Row(said, box));
    }

    /// <summary>False, with the box shown and said, when a key box holds something that is not a key.</summary>
    private bool KeysReadable()
    {
        foreach (var (box, what) in _keyBoxes)
        {
            // An empty box means no key and passes. The first box that holds text but no assigned
            // key stops the loop.
            if (box.Text.Trim().Length == 0 || Shortcut.Parse(box.Text).IsAssigned) continue;
            // Every key box lives on the shortcuts page, so that tab is brought forward before the
            // box gets focus.
            _pages.SelectedTab = _pages.TabPages[ShortcutsPage];
            MessageBox.Show(this, $"{what}: \"{box.Text.Trim()}\" is not a key. Write it like Ctrl+Alt+P, or leave it empty.",
                "Preferences", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            box.Focus();
            box.SelectAll();
            return false;
        }
        return true;
    }

    private void AskImport()
    {
        using var open = new OpenFileDialog
        {
            Title = "Import settings",
            Filter = "Settings files (*.json)|*.json|All files (*.*)|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            CheckFileExists = true,
        };
        if (open.ShowDialog(this) != DialogResult.OK) return;
        // The file is not read here. The caller reads ImportPath after the dialog closes with Yes.
        ImportPath = open.FileName;
        DialogResult = DialogResult.Yes;
    }
}
