/*
 * Tests the Preferences dialog and the settings rules beneath it. Tests that drive the window
 * queue a handler with Dialogs.When or Dialogs.WhenWindow before running the command that shows a
 * dialog, so the handler is ready when that dialog appears; they then read back the saved file
 * with Settings.Load or check Program.Current. Tests that save settings hold a KeptSettings, so
 * this account's settings.json is put back afterwards. The other tests call Settings,
 * SettingsReset, SettingCommands and Shortcut directly, with no window, to check reset, export and
 * import, merging, range clamping and shortcut parsing.
 */
using System.Security.Cryptography;
using System.Text;

namespace ExplorerNative.Tests;

/// <summary>Preferences, reset, export and import, the help windows, and the rules beneath them.</summary>
[TestClass]
public sealed class PreferencesTests
{
    /// <summary>
    /// The dialog names each control after its Settings property, so tests find a field with
    /// nameof. Single throws when there is no match or more than one, so a field that is lost or
    /// doubled fails the test.
    /// </summary>
    private static T Field<T>(Control root, string name) where T : Control =>
        StartTests.Controls(root).OfType<T>().Single(c => c.Name == name);

    /// <summary>
    /// Matches the button text exactly, including any &amp; mnemonic, as in "&amp;Reset to
    /// defaults".
    /// </summary>
    private static Button Button(Control root, string text) =>
        StartTests.Controls(root).OfType<Button>().Single(b => b.Text == text);

    /// <summary>
    /// Each call makes a new temporary folder, so no two tests open the window on the same place.
    /// </summary>
    private static string NewFolder(string name) => Directory.CreateTempSubdirectory(name).FullName;

    [STATestMethod]
    public void PreferencesSavesWhatItsPagesChanged()
    {
        // Declared before the form, so it is disposed after it, since using variables are disposed
        // in reverse order; the file is put back only once the window is gone.
        using var kept = new KeptSettings();
        using var form = StartTests.Open(NewFolder("prefs"));
        StartTests.ShownList(form);
        Dialogs.When<SettingsForm>(dialog =>
        {
            Field<CheckBox>(dialog, nameof(Settings.TwoTabs)).Checked = true;
            Field<NumericUpDown>(dialog, nameof(Settings.FontSize)).Value = 13;
            var delete = Field<ComboBox>(dialog, nameof(Settings.Delete));
            // FindIndex gives -1 if no item reads "Permanent"; that clears the selection, and the
            // assert on Delete below then fails.
            delete.SelectedIndex = delete.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == "Permanent");
            Button(dialog, "OK").PerformClick();
        });
        Commands.Find("preferences")!.Run([]);

        var saved = Settings.Load();
        Assert.IsTrue(saved.TwoTabs);
        Assert.AreEqual(13, saved.FontSize);
        Assert.AreEqual(DeleteMode.Permanent, saved.Delete);
        // The saved file is not enough: the settings the running program uses must also have been
        // replaced.
        Assert.AreEqual(13, Program.Current.FontSize, "the settings in force were not replaced");
    }

    [STATestMethod]
    public void ResetToDefaultsKeepsWhereYouAreAndPutsTheRestBack()
    {
        using var kept = new KeptSettings();
        var folder = NewFolder("reset");
        // The favourite is the folder the window opens on, so the assert below can show that reset
        // kept both.
        using var form = StartTests.Open(folder, s => { s.FontSize = 14; s.TwoTabs = true; s.FavouriteFolders = [folder]; });
        StartTests.ShownList(form);
        Dialogs.When<SettingsForm>(dialog => Button(dialog, "&Reset to defaults").PerformClick());
        // A second handler answers Yes to the confirmation that follows the click on Reset.
        Dialogs.WhenWindow("Reset to defaults", box => Dialogs.Press(box, Dialogs.IdYes));
        Commands.Find("preferences")!.Run([]);

        var now = Settings.Load();
        Assert.AreEqual(10, now.FontSize);
        Assert.IsFalse(now.TwoTabs);
        // Compared ignoring case (the third argument) and a trailing backslash, since either form
        // may be stored.
        Assert.AreEqual(folder.TrimEnd('\\'), now.LastFolder.TrimEnd('\\'), true);
        CollectionAssert.AreEqual(new[] { folder }, now.FavouriteFolders);
    }

    [STATestMethod]
    public void ExportWritesTheSettingsWhereAsked()
    {
        var file = Path.Combine(NewFolder("export"), "mine.json");
        using var form = StartTests.Open(NewFolder("exporting"), s => s.FontSize = 13);
        StartTests.ShownList(form);
        Dialogs.WhenWindow("Export settings", picker => Dialogs.OpenFile(picker, file));
        Dialogs.CarryOnHere();
        Commands.Find("export-settings")!.Run([]);
        Assert.IsTrue(StartTests.WaitFor(() => File.Exists(file)), "nothing was exported");
        // FromExportJson gives null until the file holds readable settings, so the ?. check keeps
        // waiting instead of failing on a half-written file.
        Assert.IsTrue(StartTests.WaitFor(() => Settings.FromExportJson(File.ReadAllText(file), out _)?.FontSize == 13));
    }

    [STATestMethod]
    public void ImportFromPreferencesReplacesTheSettingsOnceAsked()
    {
        using var kept = new KeptSettings();
        var file = Path.Combine(NewFolder("import"), "exported.json");
        // Validated brings every other number into range first; null writes the export with no
        // client pair, as the export test further down shows.
        File.WriteAllText(file, new Settings { FontSize = 15, ShowHiddenFiles = true }.Validated().ToExportJson(null));
        using var form = StartTests.Open(NewFolder("importing"));
        StartTests.ShownList(form);
        Dialogs.When<SettingsForm>(dialog => Button(dialog, "&Import…").PerformClick());
        Dialogs.WhenWindow("Import settings", picker => Dialogs.OpenFile(picker, file));
        Dialogs.CarryOnHere();
        Commands.Find("preferences")!.Run([]);

        string? asked = null;
        // This handler is set only after Run has returned, so the question about replacing the
        // settings is answered here, after Preferences has closed.
        Dialogs.WhenWindow("Import settings", box => { asked = Dialogs.Text(box); Dialogs.Press(box, Dialogs.IdYes); });
        // The failure message is the text of the box if one was shown; otherwise it says the
        // import never asked.
        Assert.IsTrue(StartTests.WaitFor(() => Program.Current.FontSize == 15), asked ?? "the import never asked");
        StringAssert.Contains(asked, "exported.json");
        Assert.IsTrue(Settings.Load().ShowHiddenFiles);
    }

    [STATestMethod]
    public void EachPageHoldsTheSettingsNamedForIt()
    {
        // The key is set so the test can check that its field is filled but masked.
        var settings = new Settings { AiClaudeKey = "sk-1" }.Validated();
        // The second argument chooses the page the dialog opens on.
        using (var dialog = new SettingsForm(settings, "Audio"))
        {
            dialog.Show();
            var pages = StartTests.Controls(dialog).OfType<TabControl>().Single();
            Assert.IsTrue(StartTests.WaitFor(() => pages.SelectedTab?.Text == "Audio"), "Audio preferences opened elsewhere");
            var audio = pages.SelectedTab!;
            Assert.IsNotNull(Field<NumericUpDown>(audio, nameof(Settings.AudioVolumePercent)));
            Assert.IsNotNull(Field<CheckBox>(audio, nameof(Settings.PlayAudioInApp)));
            // These settings are made elsewhere, so no page may have a control of that name.
            Assert.IsFalse(StartTests.Controls(dialog).Any(c => c.Name == nameof(Settings.AudioOutputDeviceId)), "a choice made in its own dialog is on a page");
            Assert.IsFalse(StartTests.Controls(dialog).Any(c => c.Name == nameof(Settings.SftpServerHostKey)), "a key the program makes is on a page");
            Assert.IsNotNull(Field<TextBox>(pages.TabPages["Keyboard shortcuts"]!, nameof(Settings.AudioLimiterDialogShortcut)));
            Assert.IsNotNull(Field<NumericUpDown>(pages.TabPages["File servers"]!, nameof(Settings.SmbServerPort)));
            Assert.IsNotNull(Field<ComboBox>(pages.TabPages["General"]!, nameof(Settings.SortBy)));

            var key = Field<TextBox>(pages.TabPages["AI image describer"]!, nameof(Settings.AiClaudeKey));
            Assert.IsTrue(key.UseSystemPasswordChar, "a key is shown");
            Assert.AreEqual("sk-1", key.Text);
            Assert.IsFalse(Field<TextBox>(dialog, nameof(Settings.AiClaudeModel)).UseSystemPasswordChar);

            Field<NumericUpDown>(dialog, nameof(Settings.FontSize)).Value = 12;
            Field<TextBox>(dialog, "Hotkey").Text = "Ctrl+Alt+F12";
            var toasts = Field<CheckedListBox>(dialog, nameof(Settings.WindowsNotifications));
            toasts.SetItemChecked(toasts.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == "Settings: saved"), true);
            // Result is built from the fields as they stand: 12 for the font, the parsed hotkey
            // split into modifiers and virtual-key code, and the notification item "Settings:
            // saved" stored as "settings.saved".
            Assert.AreEqual(12, dialog.Result.FontSize);
            Assert.AreEqual(Shortcut.Control | Shortcut.Alt, dialog.Result.HotkeyModifiers);
            Assert.AreEqual((uint)Keys.F12, dialog.Result.HotkeyKey);
            Assert.AreEqual("settings.saved", dialog.Result.WindowsNotifications);
            // Result is separate from the settings passed in, which keep their FontSize of 10.
            Assert.AreEqual(10, settings.FontSize, "the page changed the live settings");

            // A key that can't be read keeps the dialog open, and says so.
            Field<TextBox>(dialog, "Hotkey").Text = "Ctrl+Nope";
            string? said = null;
            // Answers the error box titled "Preferences" with OK and keeps its text.
            Dialogs.WhenWindow("Preferences", box => { said = Dialogs.Text(box); Dialogs.Press(box, Dialogs.IdOk); });
            Button(dialog, "OK").PerformClick();
            // DialogResult stays None, so the dialog did not close.
            Assert.AreEqual(DialogResult.None, dialog.DialogResult);
            StringAssert.Contains(said, "\"Ctrl+Nope\" is not a key");
        }
        // With no page named, OpenShortcutsWhenShown makes the dialog open on the shortcuts page.
        using (var keys = new SettingsForm(settings, null) { OpenShortcutsWhenShown = true })
        {
            keys.Show();
            var pages = StartTests.Controls(keys).OfType<TabControl>().Single();
            Assert.IsTrue(StartTests.WaitFor(() => pages.SelectedTab?.Text == "Keyboard shortcuts"));
        }
    }

    [TestMethod]
    public void ResetWaitsForSyncingAndKeepsWhatIsThisPcs()
    {
        var live = new Settings
        {
            TwoTabs = true, FontSize = 15, WindowX = 40, WindowWidth = 900, FavouriteFolders = [@"C:\a"],
            GoogleDriveEnabled = true, GoogleDriveLetter = "G:", SftpServerHostKey = "host key",
            DriveSyncPairs = [new DriveSyncPair { LocalFolder = @"C:\synced" }],
        }.Validated();
        // Drive is on and one pair is still syncing, so reset is refused. Pausing the pair, or
        // switching Drive off, lifts the refusal.
        StringAssert.Contains(SettingsReset.Refusal(live), "Pause syncing first");
        live.DriveSyncPairs[0].Paused = true;
        Assert.IsNull(SettingsReset.Refusal(live));
        live.DriveSyncPairs[0].Paused = false;
        live.GoogleDriveEnabled = false;
        Assert.IsNull(SettingsReset.Refusal(live), "with Drive off there is nothing to switch off");

        // The two folders become where each tab now is. Window place and size, favourites, the
        // Drive letter, the server host key and the synced folders come from live; TwoTabs and
        // FontSize go back to their defaults.
        var reset = SettingsReset.Defaults(live, @"C:\one", @"C:\two");
        Assert.IsFalse(reset.TwoTabs);
        Assert.AreEqual(10, reset.FontSize);
        Assert.AreEqual(@"C:\one", reset.LastFolder);
        Assert.AreEqual(@"C:\two", reset.LastFolderTab2);
        Assert.AreEqual(40, reset.WindowX);
        Assert.AreEqual(900, reset.WindowWidth);
        CollectionAssert.AreEqual(live.FavouriteFolders, reset.FavouriteFolders);
        Assert.AreEqual("G:", reset.GoogleDriveLetter);
        Assert.AreEqual("host key", reset.SftpServerHostKey);
        Assert.AreEqual(@"C:\synced", reset.DriveSyncPairs.Single().LocalFolder);
        // Pausing the copy must leave live untouched, so the reset holds its own pair objects.
        reset.DriveSyncPairs[0].Paused = true;
        Assert.IsFalse(live.DriveSyncPairs[0].Paused, "the reset shares its synced folders with the live settings");
    }

    [TestMethod]
    public void AnExportComesBackWholeAndOtherFilesAreRefused()
    {
        var live = new Settings
        {
            FontSize = 14, AiClaudeKey = "secret", RegisteredExePath = @"C:\here\Program.exe",
            AudioOutputDeviceId = "speakers here", GoogleDriveLetter = "G:",
        }.Validated();
        // The client pair is written into the export and read back from it. An export written with
        // null holds no pair.
        string json = live.ToExportJson(("client id", "client secret"));
        Assert.AreEqual(("client id", "client secret"), Settings.GoogleClientInExport(json));
        Assert.IsNull(Settings.GoogleClientInExport(live.ToExportJson(null)));
        var back = Settings.FromExportJson(json, out var problem);
        Assert.IsNull(problem);
        Assert.AreEqual(14, back!.FontSize);
        Assert.AreEqual("secret", back.AiClaudeKey);

        // JSON that is not settings gives null with no problem; broken JSON gives null and a
        // message saying it could not be read.
        Assert.IsNull(Settings.FromExportJson("{\"name\": \"not settings\"}", out problem));
        Assert.IsNull(problem, "other JSON is not a broken settings file");
        Assert.IsNull(Settings.FromExportJson("{\"FontSize\": [", out problem));
        StringAssert.Contains(problem, "could not be read");

        // An export is read as it is, this account's own locked file is opened, and another's is refused.
        Assert.AreEqual(json, Settings.ExportFileText([.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(json)]));
        // Bytes protected with DPAPI for the current user are unprotected back to the same text.
        Assert.AreEqual(json, Settings.ExportFileText(ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser)));
        var foreign = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
        // Flipping one byte near the end makes the blob fail to unprotect, as a file from another
        // account would, so a CryptographicException comes out.
        foreign[^20] ^= 0xFF;
        Assert.ThrowsExactly<CryptographicException>(() => Settings.ExportFileText(foreign));

        var elsewhere = new Settings
        {
            RegisteredExePath = @"D:\there\Program.exe", AudioOutputDeviceId = "speakers there", GoogleDriveLetter = "H:",
            DriveSyncPairs = [new() { LocalFolder = @"C:\on this pc" }, new() { LocalFolder = @"C:\not here" }, new() { LocalFolder = @"C:\gone", Paused = true }],
        };
        // The export comes from elsewhere, and the callback says which local folders exist on this
        // PC.
        var imported = Settings.FromExportJson(elsewhere.ToExportJson(null), out _)!;
        // The machine-bound values, exe path, audio device and Drive letter, are taken from live.
        // For the pairs: "on this pc" exists and stays running, "not here" is paused, and "gone"
        // was already paused, giving false, true, true.
        Assert.AreEqual(1, Settings.PrepareImport(live, imported, folder => folder == @"C:\on this pc"));
        Assert.AreEqual(live.RegisteredExePath, imported.RegisteredExePath);
        Assert.AreEqual("speakers here", imported.AudioOutputDeviceId);
        Assert.AreEqual("G:", imported.GoogleDriveLetter);
        CollectionAssert.AreEqual(new[] { false, true, true }, imported.DriveSyncPairs.Select(p => p.Paused).ToArray());

        // What changed while a dialog was open elsewhere survives what the dialog changed.
        var before = live.Clone();
        var after = live.Clone();
        after.FontSize = 20;
        var meanwhile = live.Clone();
        meanwhile.TwoTabs = true;
        // A three-way merge: what the dialog changed between before and after (FontSize to 20) is
        // laid over meanwhile, which keeps its own change (TwoTabs).
        var merged = Settings.WithChanges(meanwhile, before, after);
        Assert.AreEqual(20, merged.FontSize);
        Assert.IsTrue(merged.TwoTabs);
    }

    [TestMethod]
    public void NumbersArePutBackIntoTheirRange()
    {
        // Each number is out of range, and Validated pulls it back: FontSize 0 to 10, type-ahead
        // 10 to 250 ms, timeout 0 to 1, buffer 1 to 64 KB, ActiveTab 5 to 1, width 10 to 520, SMB
        // port 70000 to 65535, FTP port 0 to 1. FolderSizes 0 becomes OnDemand.
        var s = new Settings
        {
            FontSize = 0, TypeAheadMilliseconds = 10, FolderSizes = 0, FolderSizeTimeoutSeconds = 0, CopyBufferKilobytes = 1,
            ActiveTab = 5, WindowWidth = 10, SmbServerPort = 70000, FtpServerPort = 0,
        }.Validated();
        Assert.AreEqual(10, s.FontSize);
        Assert.AreEqual(250, s.TypeAheadMilliseconds);
        Assert.AreEqual(FolderSizeMode.OnDemand, s.FolderSizes);
        Assert.AreEqual(1, s.FolderSizeTimeoutSeconds);
        Assert.AreEqual(64, s.CopyBufferKilobytes);
        Assert.AreEqual(1, s.ActiveTab);
        Assert.AreEqual(520, s.WindowWidth);
        Assert.AreEqual(65535, s.SmbServerPort);
        Assert.AreEqual(1, s.FtpServerPort);

        // "99" is above the top font size, so it is set to 24, and the message says the nearest
        // allowed value was used.
        var changed = SettingCommands.Change(s, "font size", "99", out _, out var said);
        Assert.AreEqual(24, changed!.FontSize);
        StringAssert.Contains(said, "the nearest value allowed");
        // A yes/no setting given any other word returns null and explains why.
        Assert.IsNull(SettingCommands.Change(s, "two-tabs", "maybe", out var refusal, out _));
        StringAssert.Contains(refusal, "yes or no");
        s.AiClaudeKey = "sk-1";
        // Reading a key only says whether it is set, never its value.
        Assert.AreEqual("ai-claude-key is set", SettingCommands.Read(s, "ai-claude-key"));
    }

    [TestMethod]
    public void ShortcutsAreReadAndWrittenAsTheSettingsHoldThem()
    {
        // A shortcut is modifier flags plus one virtual-key code, and ToString writes it back in
        // the same form.
        var key = Shortcut.Parse("Ctrl+Alt+P");
        Assert.AreEqual(Shortcut.Control | Shortcut.Alt, key.Modifiers);
        Assert.AreEqual((uint)'P', key.Key);
        Assert.AreEqual("Ctrl+Alt+P", key.ToString());
        // Names are read case-insensitively, with spaces around + allowed, and the result survives
        // a round trip through ToString.
        var chord = Shortcut.Parse("win + shift + right");
        Assert.AreEqual(Shortcut.Win | Shortcut.Shift, chord.Modifiers);
        Assert.AreEqual((uint)Keys.Right, chord.Key);
        Assert.AreEqual(chord, Shortcut.Parse(chord.ToString()));
        Assert.AreEqual("Ctrl+1", Shortcut.Parse("ctrl+1").ToString());
        // A single key with no modifier counts as assigned.
        Assert.IsTrue(Shortcut.Parse("F5") is { IsAssigned: true, Modifiers: 0 });
        // Not assigned: no text, a modifier alone, a trailing +, two plain keys, an unknown key
        // name, or only modifiers.
        foreach (var nothing in new[] { null, "", "Ctrl", "Ctrl+", "P+Q", "Ctrl+Nope", "Ctrl+Shift" })
            Assert.IsFalse(Shortcut.Parse(nothing).IsAssigned, nothing);
    }

    [STATestMethod]
    public void TheHelpWindowsShowTheirLines()
    {
        using var form = StartTests.Open(NewFolder("help"));
        StartTests.ShownList(form);
        List<string>? shortcuts = null, changes = null;
        string? about = null;
        // Each handler copies the lines of the window's one list box and then closes the window,
        // so the next command can run.
        Dialogs.When<KeyboardShortcutsForm>(f => { shortcuts = Lines(f); f.Close(); });
        Commands.Find("keyboard-shortcuts")!.Run([]);
        Dialogs.When<ChangelogForm>(f => { changes = Lines(f); f.Close(); });
        Commands.Find("changelog")!.Run([]);
        Dialogs.WhenWindow("About Explorer Native", box => { about = Dialogs.Text(box); Dialogs.Press(box, Dialogs.IdOk); });
        Commands.Find("about-explorer-native")!.Run([]);

        Assert.IsTrue(BuiltInShortcuts.IsHeading(shortcuts![0]));
        Assert.IsTrue(shortcuts.Any(l => l.StartsWith("Ctrl+P", StringComparison.Ordinal)));
        // The changelog opens with this build's version, marked as this one, followed by at least
        // one line about it.
        Assert.AreEqual("Version " + Updater.CurrentText + ", this one", changes![0]);
        Assert.IsTrue(changes.Count > 1, "the changelog tells nothing of this build");
        StringAssert.Contains(about, "Explorer Native version " + Updater.CurrentText);

        static List<string> Lines(Form f) => StartTests.Controls(f).OfType<ListBox>().Single().Items.Cast<string>().ToList();
    }
}
