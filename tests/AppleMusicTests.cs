/*
 * Tests the Apple Music features end to end against a local Python music service and the WebView2
 * build the tests are compiled with. Class setup starts the service on a fresh copy of its data
 * file, with extra songs added, then points the settings at the service's address and starts Apple
 * Music. Each UI test opens a window through Window, goes to folders with Go, runs menu commands
 * with On, and polls for playback or spoken sentences. Some tests read the data file back to see
 * what the service stored. Class cleanup stops the player, signs out and deletes both files.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using static ExplorerNative.Tests.StartTests;

namespace ExplorerNative.Tests;

/// <summary>
/// Apple Music against its two stand-ins: the web service in stubs/applemusic, which these tests
/// start on a data file of their own, and the WebView2 stand-in in stubs/webview2, which the tests
/// are built with (-p:WebView2StandIn=true) and whose page plays the songs the service describes.
/// </summary>
[TestClass]
public sealed class AppleMusicTests
{
    /// <summary>
    /// The sign-in the service accepts. The preferences test loads it from a cookies file and
    /// expects it back unchanged.
    /// </summary>
    private const string Token = "standin-media-user-token-7f3a9c2e5b8d4f1a6c0e9b2d7a4f8c1e";
    private const string Root = AppleMusic.Root;
    // The stand-in writes its address here and stops once the file is gone.
    private static string? _addressFile;
    /// <summary>
    /// The path of this run's data file. The service writes its changes there, and Data reads them
    /// back.
    /// </summary>
    private static string _data = "";
    /// <summary>
    /// Created before the class applies its own settings and disposed at cleanup.
    /// </summary>
    private static KeptSettings? _kept;

    /// <summary>
    /// Checks the WebView2 build first, then climbs from the output folder until the service script
    /// is found, throwing if it runs out of parents. The service starts on port 0 and reports its
    /// address through a file. Setup waits for that file, then gives the address to the page
    /// through an environment variable and to the settings as both web service and web player.
    /// </summary>
    [ClassInitialize]
    public static void StartStandIns(TestContext _)
    {
        Assert.IsTrue(WebView2Setup.IsInstalled(), "these tests are built with the WebView2 stand-in: publish them with -p:WebView2StandIn=true");
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "applemusic", "apple_standin.py")))
            root = Path.GetDirectoryName(root.TrimEnd('\\', '/')) ?? throw new InvalidOperationException("stubs/applemusic is not above the tests");
        // Beside the tests, on Z:, where the stand-in (a Linux program) finds it by its Linux path.
        _data = Path.Combine(AppContext.BaseDirectory, "apple-music-" + Guid.NewGuid().ToString("N") + ".json");
        // The file name carries a new GUID, so runs never share library changes.
        File.WriteAllText(_data, TestMusic(File.ReadAllText(Path.Combine(root, "stubs", "applemusic", "music.json"))));
        _addressFile = Path.Combine(AppContext.BaseDirectory, "apple-standin-" + Guid.NewGuid().ToString("N") + ".address");
        // Turns a Z:\ path into the same path from root, so Z:\tmp\a.json becomes /tmp/a.json.
        // Other paths pass through unchanged.
        static string Linux(string path) => path.StartsWith(@"Z:\", StringComparison.OrdinalIgnoreCase) ? path[2..].Replace('\\', '/') : path;
        // Takes the first interpreter path that exists. First throws if neither does.
        string python = new[] { @"Z:\usr\bin\python3", @"Z:\usr\local\bin\python3" }.First(File.Exists);
        Process.Start(new ProcessStartInfo(python)
        {
            ArgumentList = { Linux(Path.Combine(root, "stubs", "applemusic", "apple_standin.py")), "--port", "0", "--quiet",
                "--data", Linux(_data), "--address-file", Linux(_addressFile) },
            UseShellExecute = false,
        })?.Dispose();
        Assert.IsTrue(WaitFor(() => File.Exists(_addressFile), 20), "the Apple Music stand-in didn't start");
        string address = File.ReadAllText(_addressFile).Trim();
        Environment.SetEnvironmentVariable("WEBVIEW2_STANDIN_MUSIC_API", address);
        _kept = new KeptSettings();
        var settings = new Settings().Validated();
        settings.AppleMusicWebService = address;
        settings.AppleMusicWebPlayer = address;
        settings.AppleMusicToken = Token;
        Program.ApplySettings(settings);
        Program.StartAppleMusic();
    }

    [ClassCleanup]
    public static void StopStandIns()
    {
        // The player is stopped before the settings are reset, and the files are deleted last.
        AppleMusicPlayer.Stop();
        // Signed out again, so the other tests' drives list has no Apple Music in it.
        Program.ApplySettings(new Settings().Validated());
        _kept?.Dispose();
        if (_addressFile is not null) File.Delete(_addressFile);
        File.Delete(_data);
    }

    /// <summary>
    /// The stand-in's own library, with songs of three seconds (so that ends come quickly), two of
    /// ten minutes to work the transport on, and an album of 230 more in the library, so that the
    /// library's songs come in pages.
    /// </summary>
    private static string TestMusic(string seed)
    {
        var data = JsonNode.Parse(seed)!.AsObject();
        // Every song is set to 3 seconds except s301 and s302, which get 600 seconds, ten minutes
        // each.
        foreach (var song in data["songs"]!.AsArray())
            song!["seconds"] = (string?)song["id"] is "s301" or "s302" ? 600 : 3;
        data["artists"]!.AsArray().Add(new JsonObject { ["id"] = "ar9", ["name"] = "Test Pattern" });
        data["albums"]!.AsArray().Add(new JsonObject { ["id"] = "al9", ["name"] = "Every Song", ["artistId"] = "ar9", ["releaseDate"] = "2001-01-01" });
        // Adds 230 tracks, t001 to t230, on album al9, each with a library entry i.tNNN. The time
        // in dateAdded is n split into minutes and seconds (n = 75 gives 01:15), so later tracks
        // count as added more recently.
        for (int n = 1; n <= 230; n++)
        {
            data["songs"]!.AsArray().Add(new JsonObject { ["id"] = $"t{n:000}", ["name"] = $"Tone {n:000}", ["albumId"] = "al9", ["trackNumber"] = n, ["seconds"] = 3 });
            data["library"]!["songs"]!.AsArray().Add(new JsonObject { ["id"] = $"i.t{n:000}", ["song"] = $"t{n:000}", ["dateAdded"] = $"2001-01-01T00:{n / 60:00}:{n % 60:00}Z" });
        }
        return data.ToJsonString();
    }

    /// <summary>
    /// Reads the file again on every call, so assertions see what the service has written since.
    /// </summary>
    private static JsonObject Data() => JsonNode.Parse(File.ReadAllText(_data))!.AsObject();

    /// <summary>A window, and the player joined to this test's thread as the start joins it to the window's.</summary>
    private static MainForm Window()
    {
        // Each test gets a window on a new temp folder. The player is bound to the current thread
        // and speaks through the form's AnnounceOperation, which is what Said watches. Shuffle and
        // repeat are reset so one test's modes do not carry into the next.
        var form = Open(Directory.CreateTempSubdirectory("apple").FullName);
        AppleMusicPlayer.BindUiThread();
        AppleMusicPlayer.Say = form.AnnounceOperation;
        AppleMusicPlayer.SetModes(false, AppleMusicPlayer.RepeatMode.Off);
        // A player made on an earlier test's thread is closed; the next song makes one on this.
        AppleMusicPlayer.SignInChanged();
        return form;
    }

    /// <summary>Goes to the folder and waits for the window to show its rows.</summary>
    private static List<string> Go(MainForm form, string folder, int rows = 1)
    {
        // An album is there to go to once the albums are listed, as a person reaches it.
        string parent = Path.GetDirectoryName(folder)!;
        // An album the cache does not know yet is reached through the Albums list first, by a
        // recursive Go that expects at least 5 rows.
        if (parent.EndsWith("\\Library\\Albums", StringComparison.Ordinal) && AppleMusic.ItemAt(folder) is null) Go(form, parent, 5);
        Commands.Find("go")!.Run([folder]);
        var list = ShownList(form);
        string shown = AppleMusic.DisplayPath(folder);
        // Waits until a label shows the folder's display path, its contents are cached and the
        // list has at least rows rows. rows is a lower bound, so a library grown by other tests
        // still passes.
        Assert.IsTrue(WaitFor(() => Controls(form).OfType<Label>().Any(l => l.Text == shown) && AppleMusic.HasCached(folder)
            && list.VirtualListSize >= rows, 30), "the rows of " + folder + " never came");
        return Rows(list);
    }

    /// <summary>Selects the row and runs the command on it, as the context menu does.</summary>
    private static void On(MainForm form, string command, string path) =>
        form.RunCommandFromOutside(Commands.Find(command)!, [path]);

    /// <summary>
    /// A song counts only when the state is playing under the expected name and the duration is
    /// known, so a song that is named but not yet loaded does not count.
    /// </summary>
    private static bool Playing(string name) => Program.AudioState is { Playing: true } state && state.Name == name
        && AppleMusicPlayer.Times.Duration > 0;

    /// <summary>
    /// Stops only an active player, then resets the modes so the next test starts with shuffle and
    /// repeat off.
    /// </summary>
    private static void Stop()
    {
        if (AppleMusicPlayer.IsActive) Program.RunAudioAction(AudioAction.Stop);
        AppleMusicPlayer.SetModes(false, AppleMusicPlayer.RepeatMode.Off);
    }

    /// <summary>
    /// since is a mark from TestSetup.SaidSoFar, and only sentences spoken after it count.
    /// </summary>
    private static bool Said(int since, string sentence) => WaitFor(() => TestSetup.SaidSince(since).Contains(sentence), 20);

    // ---------------------------------------------------------------- the jobs

    [STATestMethod]
    public void PreferencesTakeTheSignInFromCookiesTxtAndCheckItWithTheService()
    {
        UseFormsContext();
        var cookies = Path.Combine(Directory.CreateTempSubdirectory("cookies").FullName, "cookies.txt");
        // The cookies file is in Netscape format with tab-separated fields. The token sits on a
        // line with the #HttpOnly_ prefix and must still be read.
        File.WriteAllText(cookies, "# Netscape HTTP Cookie File\n.music.apple.com\tTRUE\t/\tTRUE\t0\tmyacinfo\tabc\n"
            + "#HttpOnly_.music.apple.com\tTRUE\t/\tTRUE\t0\tmedia-user-token\t" + Token + "\n");
        using var form = new SettingsForm(new Settings().Validated(), "Apple Music");
        form.Show();
        var buttons = Controls(form).OfType<Button>().ToList();
        var state = Controls(form).OfType<TextBox>().First(t => t.AccessibleName == "Apple Music sign-in");
        var box = Controls(form).OfType<TextBox>().First(t => t.Name == nameof(Settings.AppleMusicToken));
        var load = buttons.First(b => b.Text == "&Load cookies.txt…");
        Assert.IsTrue(WaitFor(() => load.CanSelect), "Preferences did not open on Apple Music");
        // The handler for the open-file dialog is registered before the click that opens it.
        Dialogs.WhenWindow("Load music.apple.com's cookies", d => Dialogs.OpenFile(d, cookies));
        load.PerformClick();
        Assert.AreEqual(Token, form.Result.AppleMusicToken, state.Text);
        Assert.AreEqual(Token, box.Text);
        var check = buttons.First(b => b.Text == "C&heck the sign-in");
        check.PerformClick();
        Assert.IsTrue(WaitFor(() => state.Text == "Signed in to Apple Music (US store)."), state.Text);
        // A token the service does not know is refused, as Apple refuses one.
        box.Text = "standin-media-user-token-of-somebody-the-service-does-not-know";
        check.PerformClick();
        Assert.IsTrue(WaitFor(() => state.Text.StartsWith("Apple Music didn't accept your sign-in", StringComparison.Ordinal)), state.Text);
    }

    /// <summary>The rows hold these, in this order (other tests may have added to the library).</summary>
    private static void InOrder(string[] expected, List<string> rows)
    {
        // Each expected row is looked up, and all must be found at rising positions. Positions 2,
        // 5, 9 pass while 5, 2 fail, and other rows may sit in between.
        var found = expected.Select(e => rows.IndexOf(e)).ToList();
        Assert.IsTrue(found.All(i => i >= 0) && found.SequenceEqual(found.Order()), string.Join(" | ", rows));
    }

    [STATestMethod]
    public void TheLibraryRecentlyPlayedAndStationsAreFoldersOfWhatTheServiceHas()
    {
        using var form = Window();
        CollectionAssert.AreEqual(new[] { "Search", "Library", "Recently played", "Stations" }, Go(form, Root, 4));
        CollectionAssert.AreEqual(new[] { "Recently added", "Playlists", "Albums", "Artists", "Songs" }, Go(form, Root + "\\Library", 5));
        InOrder(["Friends' Mix", "Dex & The Tidewater, Saltwater Shuffle", "Mira Okafor, Glasshouse", "Quiet Evenings", "Test Pattern, Every Song"],
            Go(form, Root + "\\Library\\Recently added", 8));
        InOrder(["Friends' Mix", "Quiet Evenings", "Road Trip"], Go(form, Root + "\\Library\\Playlists", 3));
        InOrder(["Dex & The Tidewater, Saltwater Shuffle", "Mira Okafor, Glasshouse", "Northbound Static, Signal Fires",
            "Test Pattern, Every Song", "The Lantern Keepers, Lights Along the Canal"], Go(form, Root + "\\Library\\Albums", 5));
        InOrder(["Dex & The Tidewater", "Mira Okafor", "Northbound Static", "Test Pattern", "The Lantern Keepers"], Go(form, Root + "\\Library\\Artists", 5));
        // At least 243 rows, the 230 added tones among them, before the order is checked.
        var songs = Go(form, Root + "\\Library\\Songs", 243);
        InOrder(["Mira Okafor, Glasshouse, favorited", "Mira Okafor, Tender Weather", "Test Pattern, Tone 001", "Test Pattern, Tone 230"], songs);
        CollectionAssert.AreEqual(new[] { "Glasshouse, favorited", "Tender Weather", "Copper Wire" }, Go(form, Root + "\\Library\\Albums\\Glasshouse", 3));
        CollectionAssert.AreEqual(new[] { "Mira Okafor, Glasshouse", "Harbour Lights", "Road Trip", "Folk Station", "Dex & The Tidewater, Saltwater Shuffle" },
            Go(form, Root + "\\Recently played", 5));
        CollectionAssert.AreEqual(new[] { "Your Station", "Folk Station", "Blues Station", "Harbour Radio Live, live" }, Go(form, Root + "\\Stations", 4));
    }

    [STATestMethod]
    public void SearchListsTheKindsThatMatchAndAFolderSortsAsAsked()
    {
        using var form = Window();
        CollectionAssert.AreEqual(new[] { "Songs", "Albums" }, Go(form, AppleMusic.SearchPath("low tide"), 2));
        CollectionAssert.AreEqual(new[] { "Quiet Harbour Ensemble, Low Tide I", "Quiet Harbour Ensemble, Low Tide II", "Quiet Harbour Ensemble, Low Tide III" },
            Go(form, AppleMusic.SearchPath("low tide") + "\\Songs", 3));
        CollectionAssert.AreEqual(new[] { "low tide" }, Go(form, AppleMusic.SearchFolder, 1), "the search is kept in Search");

        string folder = Root + "\\Library\\Albums\\Lights Along the Canal";
        Go(form, folder, 5);
        var rows = AppleMusic.ListAsync(folder, false, CancellationToken.None).Result;
        // Sorting by name descending puts Towpath first, since T comes after L and C. SongsShown
        // then lists the songs in that same order.
        Assert.AreEqual("Towpath", AppleMusic.Ordered(folder, rows, AppleMusic.Sort.Name, false)[0].Name);
        // What the folder shows is the order songs play in.
        CollectionAssert.AreEqual(new[] { "Towpath", "Lock Keeper's Daughter", "Last Barge Home", "Lamplighter", "Canal Street Morning" },
            AppleMusic.SongsShown(folder)!.Select(Path.GetFileName).ToList());
    }

    [STATestMethod]
    public void ASongPlaysAndTheAudioMenuWorksOnIt()
    {
        // Guards the settings this test changes, since the rate, shuffle and repeat are saved.
        using var kept = new KeptSettings();
        using var form = Window();
        try
        {
            Go(form, Root + "\\Library\\Albums\\Glasshouse", 3);
            int said = TestSetup.SaidSoFar();
            Program.PlayAppleMusic(Root + "\\Library\\Albums\\Glasshouse\\Glasshouse");
            Assert.IsTrue(WaitFor(() => Playing("Glasshouse by Mira Okafor"), 20), "the song never played");
            Assert.IsTrue(Said(said, "Playing Glasshouse by Mira Okafor"));
            Assert.AreEqual(600, AppleMusicPlayer.Times.Duration, "the length is the service's");

            Program.RunAudioAction(AudioAction.PlayPause);
            Assert.IsTrue(WaitFor(() => Program.AudioState is { Playing: false }));
            // While paused, one long seek forward moves the song 30 seconds, as DescribeElapsed
            // reports. Playing on must then pass 31 seconds.
            Program.RunAudioAction(AudioAction.SeekForwardLong);
            Assert.AreEqual("30 seconds played", AppleMusicPlayer.DescribeElapsed());
            Program.RunAudioAction(AudioAction.PlayPause);
            Assert.IsTrue(WaitFor(() => Program.AudioState is { Playing: true } && AppleMusicPlayer.Times.Position >= 31, 10), "it did not go on from where it was");
            // The rate is set to 390 percent and then raised one more step. The position must gain
            // 6 seconds within the short wait, which only a faster rate can do.
            Program.Current.AudioPlaybackRatePercent = 390;
            Program.RunAudioAction(AudioAction.SpeedUp);
            double from = AppleMusicPlayer.Times.Position;
            Assert.IsTrue(WaitFor(() => AppleMusicPlayer.Times.Position >= from + 6, 3), "the page did not take the speed");
            Program.RunAudioAction(AudioAction.VolumeDown);
            Assert.AreEqual(90, AppleMusicPlayer.VolumePercent);
            Program.RunAudioAction(AudioAction.Mute);
            Assert.IsTrue(Program.AudioState!.Muted);
            // Mute is switched back off so the steps that follow play normally.
            Program.RunAudioAction(AudioAction.Mute);

            Program.RunAudioAction(AudioAction.NextTrack);
            Assert.IsTrue(WaitFor(() => Playing("Tender Weather by Mira Okafor"), 20));
            Program.RunAudioAction(AudioAction.PreviousTrack);
            Assert.IsTrue(WaitFor(() => Playing("Glasshouse by Mira Okafor"), 20));

            Program.RunAudioAction(AudioAction.ToggleShuffle);
            // Repeat goes from Off to All here, and CycleAppleRepeat moves it to One.
            // Settings.Load shows that the value was written to disk.
            Program.RunAudioAction(AudioAction.ToggleRepeat);
            Assert.IsTrue(Program.Current.AppleMusicShuffle, "shuffle is kept for the next start");
            Assert.AreEqual("All", Program.Current.AppleMusicRepeat);
            Program.CycleAppleRepeat();
            Assert.AreEqual("One", Program.Current.AppleMusicRepeat);
            Assert.AreEqual("One", Settings.Load().AppleMusicRepeat);
        }
        finally
        {
            // The rate and effects are put back so later tests play at normal speed.
            Program.Current.AudioPlaybackRatePercent = 100;
            AppleMusicPlayer.SetEffects(AudioPlayer.EffectsFrom(Program.Current));
            Stop();
        }
        Assert.IsFalse(AppleMusicPlayer.IsActive);
    }

    [STATestMethod]
    public void PlayAllShuffleAllPlayAllNextPlayNextAndAStation()
    {
        using var form = Window();
        try
        {
            string albums = Root + "\\Library\\Albums";
            Go(form, albums, 5);
            int said = TestSetup.SaidSoFar();
            On(form, "play-all", albums + "\\Glasshouse");
            Assert.IsTrue(Said(said, "Playing Glasshouse, 3 songs"));
            Assert.IsTrue(WaitFor(() => Playing("Glasshouse by Mira Okafor"), 20));
            // Play all starts the album's first song and queues the rest after it.
            CollectionAssert.AreEqual(new[] { "Tender Weather by Mira Okafor", "Copper Wire by Mira Okafor" }, AppleMusicPlayer.UpNext().Select(s => s.Name).ToList());

            On(form, "play-all-next", albums + "\\Saltwater Shuffle");
            Assert.IsTrue(Said(said, "Saltwater Shuffle plays next, 2 songs"));
            Go(form, albums + "\\Lights Along the Canal", 5);
            On(form, "play-next", albums + "\\Lights Along the Canal\\Towpath");
            Assert.IsTrue(Said(said, "Towpath by The Lantern Keepers plays next"));
            // Play next goes before the songs from play-all-next, and those go before what is left
            // of the first album.
            CollectionAssert.AreEqual(new[] { "Towpath by The Lantern Keepers", "Saltwater Shuffle by Dex & The Tidewater", "Tidewater Blues by Dex & The Tidewater",
                "Tender Weather by Mira Okafor", "Copper Wire by Mira Okafor" }, AppleMusicPlayer.UpNext().Select(s => s.Name).ToList());

            // Shuffle-all needs the album's row, so the Albums list is shown again first.
            Go(form, albums, 5);
            On(form, "shuffle-all", albums + "\\Lights Along the Canal");
            Assert.IsTrue(Said(said, "Shuffling Lights Along the Canal, 5 songs"));
            Assert.IsTrue(WaitFor(() => AppleMusicPlayer.CurrentName.EndsWith("by The Lantern Keepers", StringComparison.Ordinal)));

            Go(form, albums + "\\Signal Fires", 4);
            On(form, "start-station", albums + "\\Signal Fires\\Signal Fires");
            Assert.IsTrue(Said(said, "Playing a station from Signal Fires"));
            Assert.IsTrue(WaitFor(() => AppleMusicPlayer.CurrentPath.StartsWith(AppleMusic.SongStationFolder + "\\", StringComparison.Ordinal)));
            Assert.AreEqual("Static", Path.GetFileName(AppleMusic.SongsShown(AppleMusic.SongStationFolder)![0]), "a song's station starts with its artist's other songs");
        }
        finally { Stop(); }
    }

    [STATestMethod]
    public void UpNextPlaysMovesTakesOutAndClearsWhatComesNext()
    {
        using var form = Window();
        try
        {
            string album = Root + "\\Library\\Albums\\Glasshouse";
            Go(form, album, 3);
            Program.PlayAppleMusic(album + "\\Glasshouse");
            Assert.IsTrue(WaitFor(() => Playing("Glasshouse by Mira Okafor"), 20));
            var said = new List<string>();
            using var dialog = new UpNextForm((_, sentence) => said.Add(sentence));
            dialog.Show();
            var list = Controls(dialog).OfType<ListBox>().Single();
            Button Button(string text) => Controls(dialog).OfType<Button>().First(b => b.Text == text);
            // The dialog numbers its rows from 1, while UpNext returns bare names.
            CollectionAssert.AreEqual(new[] { "1. Tender Weather by Mira Okafor", "2. Copper Wire by Mira Okafor" }, list.Items.Cast<string>().ToList());

            Button("Move &down").PerformClick();
            CollectionAssert.AreEqual(new[] { "Copper Wire by Mira Okafor", "Tender Weather by Mira Okafor" }, AppleMusicPlayer.UpNext().Select(s => s.Name).ToList());
            Assert.AreEqual("Moved to 2", said[^1]);
            Button("&Remove").PerformClick();
            CollectionAssert.AreEqual(new[] { "Copper Wire by Mira Okafor" }, AppleMusicPlayer.UpNext().Select(s => s.Name).ToList());
            Assert.AreEqual("1. Copper Wire by Mira Okafor", list.Items[0]);

            list.SelectedIndex = 0;
            // Play now plays the selected row and closes the dialog with OK.
            Button("&Play now").PerformClick();
            Assert.AreEqual(DialogResult.OK, dialog.DialogResult);
            Assert.IsTrue(WaitFor(() => Playing("Copper Wire by Mira Okafor"), 20));

            // Glasshouse is started again before a second dialog clears the queue. An empty queue
            // shows one placeholder row.
            Program.PlayAppleMusic(album + "\\Glasshouse");
            Assert.IsTrue(WaitFor(() => Playing("Glasshouse by Mira Okafor"), 20));
            using var again = new UpNextForm((_, sentence) => said.Add(sentence));
            again.Show();
            Controls(again).OfType<Button>().First(b => b.Text == "C&lear").PerformClick();
            Assert.AreEqual(0, AppleMusicPlayer.UpNext().Count);
            Assert.AreEqual("Nothing is up next", Controls(again).OfType<ListBox>().Single().Items[0]);
        }
        finally { Stop(); }
    }

    [STATestMethod]
    public void LyricsComeLineByLineAndCopyLyricsPutsThemOnTheClipboard()
    {
        using var form = Window();
        string album = Root + "\\Library\\Albums\\Glasshouse";
        Go(form, album, 3);
        var lines = AppleMusic.LyricsAsync(album + "\\Glasshouse", CancellationToken.None).Result;
        // An empty string is a blank line between verses.
        CollectionAssert.AreEqual(new[] { "Everybody sees me in the glasshouse", "but nobody hears me sing", "", "So I sing a little louder", "and the panes begin to ring" }, lines);
        Assert.IsNull(AppleMusic.LyricsAsync(album + "\\Tender Weather", CancellationToken.None).Result, "a song without lyrics has none");

        int said = TestSetup.SaidSoFar();
        On(form, "copy-lyrics", album + "\\Glasshouse");
        Assert.IsTrue(Said(said, "Copied the lyrics"));
        // Copying joins the lines with the platform newline, blank line included.
        Assert.AreEqual(string.Join(Environment.NewLine, lines!), Clipboard.GetText());

        using var dialog = new LyricsForm("Glasshouse by Mira Okafor", lines!, (_, _) => { });
        dialog.Show();
        Assert.AreEqual(5, Controls(dialog).OfType<ListBox>().Single().Items.Count);
    }

    [STATestMethod]
    public void FavouritesPlaylistsTheLibraryGoToAndSongLinksChangeWhatTheServiceKeeps()
    {
        using var form = Window();
        string album = Root + "\\Library\\Albums\\Lights Along the Canal";
        Go(form, album, 5);
        int said = TestSetup.SaidSoFar();

        // Toggling does nothing until the favourite state is known, so the test waits for
        // IsFavorite to stop returning null.
        Assert.IsTrue(WaitFor(() => AppleMusic.IsFavorite(album + "\\Towpath") is not null), "the favourites were never asked");
        On(form, "favorite", album + "\\Towpath");
        Assert.IsTrue(Said(said, "Favorited Towpath"));
        // Favoriting stores rating 1 under the song's id in the service's file. Unfavoriting
        // removes the entry.
        Assert.AreEqual(1, (int)Data()["ratings"]!["s103"]!);
        Assert.IsTrue(WaitFor(() => Rows(ShownList(form)).Contains("Towpath, favorited")));
        On(form, "favorite", album + "\\Towpath");
        Assert.IsTrue(Said(said, "Unfavorited Towpath"));
        Assert.IsNull(Data()["ratings"]!["s103"]);

        Assert.IsTrue(WaitFor(() => AppleMusic.EditablePlaylists is { Count: >= 2 }), "the playlists that can be added to never came");
        // add-to-playlist acts on the selected row. "road trip" finds Road Trip, so the name is
        // matched ignoring case.
        form.RunCommandFromOutside(Commands.Find("select")!, [album + "\\Last Barge Home"]);
        Assert.IsTrue(WaitFor(() => Rows(ShownList(form)).Count == 5));
        Commands.Find("add-to-playlist")!.Run(["road trip"]);
        Assert.IsTrue(Said(said, "Added Last Barge Home to Road Trip"));
        // The song's library id is appended as the last track of the first playlist.
        Assert.AreEqual("i.s105", (string?)Data()["library"]!["playlists"]![0]!["tracks"]!.AsArray()[^1]);
        Commands.Find("add-to-playlist")!.Run(["Road Trip"]);
        Assert.IsTrue(Said(said, "Last Barge Home is already in Road Trip"));
        Assert.AreEqual("Made the playlist Night Drive with Last Barge Home in it",
            AppleMusic.CreatePlaylistAsync(album + "\\Last Barge Home", "Night Drive", CancellationToken.None).Result);
        Assert.IsTrue(Data()["library"]!["playlists"]!.AsArray().Any(p => (string?)p!["name"] == "Night Drive"));

        string search = AppleMusic.SearchPath("low tide") + "\\Songs";
        Go(form, search, 3);
        // The Yes answer is registered before the command that asks for it. add-to-library on a
        // song already in the library removes it.
        Dialogs.WhenWindow("Remove from library", d => Dialogs.Press(d, Dialogs.IdYes));
        Go(form, album, 5);
        On(form, "add-to-library", album + "\\Canal Street Morning");
        Assert.IsTrue(Said(said, "Removed Canal Street Morning from your library"));
        Assert.IsFalse(Data()["library"]!["songs"]!.AsArray().Any(s => (string?)s!["song"] == "s102"));
        Assert.IsTrue(WaitFor(() => !Rows(ShownList(form)).Contains("Canal Street Morning")));
        // Back in, from the catalogue.
        string found = AppleMusic.SearchPath("canal street") + "\\Songs";
        Go(form, found, 1);
        On(form, "add-to-library", found + "\\Canal Street Morning");
        Assert.IsTrue(Said(said, "Added Canal Street Morning to your library"));
        Assert.IsTrue(Data()["library"]!["songs"]!.AsArray().Any(s => (string?)s!["song"] == "s102"));

        On(form, "copy-song-link", search + "\\Low Tide II");
        Assert.IsTrue(Said(said, "Copied the song link"));
        Assert.AreEqual("https://music.apple.com/us/song/s502", Clipboard.GetText());
        On(form, "go-to-album", search + "\\Low Tide II");
        Assert.IsTrue(WaitFor(() => AppleMusic.SongsShown(search + "\\Low Tide Studies") is { Count: 3 }), "the album never opened");
        On(form, "go-to-artist", search + "\\Low Tide I");
        Assert.IsTrue(WaitFor(() => Rows(ShownList(form)).SequenceEqual(["Low Tide Studies"])), "the artist never opened");
    }

    [STATestMethod]
    public void HomeShowsTheSongPlayingAndWhetherItIsPaused()
    {
        using var form = Window();
        try
        {
            Go(form, Root + "\\Library\\Albums\\Glasshouse", 3);
            Program.PlayAppleMusic(Root + "\\Library\\Albums\\Glasshouse\\Glasshouse");
            Assert.IsTrue(WaitFor(() => Playing("Glasshouse by Mira Okafor"), 20));
            // Five rows here rather than the four the root had earlier, because the now-playing
            // row is added while a song plays.
            Go(form, Root, 5);
            var list = ShownList(form);
            // The row gives the song, its album, its length (600 seconds shown as 10:00) and the
            // favourite mark. It turns to Paused after PlayPause.
            Assert.IsTrue(WaitFor(() => Rows(list)[0] == "Now playing, Glasshouse by Mira Okafor, from Glasshouse, 10:00, favorited"), Rows(list)[0]);
            Program.RunAudioAction(AudioAction.PlayPause);
            Assert.IsTrue(WaitFor(() => Rows(list)[0].StartsWith("Paused, Glasshouse by Mira Okafor", StringComparison.Ordinal), 10), Rows(list)[0]);
        }
        finally { Stop(); }
    }

    // ---------------------------------------------------------------- the rules

    [STATestMethod]
    public void ALongListComesInPagesAndTheQueueGrowsWithTheRest()
    {
        using var form = Window();
        try
        {
            // Signed in afresh, so nothing of the library is known yet.
            AppleMusic.Configure("");
            Program.ApplySettings(Program.Current);
            string folder = Root + "\\Library\\Songs";
            // firstPageFirst returns the first page on its own, 100 rows.
            var rows = AppleMusic.ListAsync(folder, false, CancellationToken.None, firstPageFirst: true).Result;
            Assert.AreEqual(100, rows.Count, "the first page comes first");
            Program.PlayAppleMusic(rows[0].Path);
            // Playing from that page must bring in the remaining pages: the folder reaches 244
            // songs and the queue more than 200.
            Assert.IsTrue(WaitFor(() => AppleMusic.SongsShown(folder)!.Count == 244 && AppleMusicPlayer.UpNext().Count > 200, 30),
                "the rest of the library never joined the queue");
            // After the first 14 rows come the tones, newest first, Tone 230 down to Tone 001,
            // because dateAdded grows with n.
            CollectionAssert.AreEqual(Enumerable.Range(1, 230).Reverse().Select(n => $"Tone {n:000}").ToList(),
                AppleMusic.SongsShown(folder)!.Skip(14).Select(Path.GetFileName).ToList(), "the pages are put together in order, newest first");
        }
        finally { Stop(); }
    }

    [TestMethod]
    public void ItemsAreReadFromTheServicesShapes()
    {
        // A library song takes its catalogue id from catalogId, or from purchasedId when catalogId
        // is absent. A catalogue song keeps its own id. Unknown types, empty names and empty ids
        // give null.
        static AppleMusicItem? Parse(string json) => AppleMusicClient.Parse(JsonDocument.Parse(json).RootElement);
        var library = Parse("""{"id":"i.1","type":"library-songs","attributes":{"name":"A","artistName":"B","albumName":"C","durationInMillis":61000,"trackNumber":2,"discNumber":1,"playParams":{"catalogId":"9"}}}""")!;
        Assert.IsTrue(library is { IsSong: true, IsLibrary: true, CatalogId: "9", Subtitle: "B", DurationMs: 61000, TrackNumber: 2 });
        Assert.AreEqual("7", Parse("""{"id":"i.2","type":"library-songs","attributes":{"name":"A","playParams":{"purchasedId":"7"}}}""")!.CatalogId);
        Assert.AreEqual("5", Parse("""{"id":"5","type":"songs","attributes":{"name":"A","playParams":{"catalogId":"other"}}}""")!.CatalogId,
            "a catalogue song is played by its own id");
        Assert.IsTrue(Parse("""{"id":"p.1","type":"library-playlists","attributes":{"name":"Mine","canEdit":true}}""") is { Kind: "playlist", CanEdit: true });
        Assert.IsTrue(Parse("""{"id":"ra.1","type":"stations","attributes":{"name":"Live","isLive":true}}""") is { Kind: "station", IsLive: true });
        Assert.IsNull(Parse("""{"id":"x","type":"music-videos","attributes":{"name":"A"}}"""), "an unknown kind is left out");
        Assert.IsNull(Parse("""{"id":"x","type":"songs","attributes":{"name":""}}"""), "a nameless item is left out");
        Assert.IsNull(Parse("""{"id":"","type":"songs","attributes":{"name":"A"}}"""), "an item without an id is left out");
    }

    [TestMethod]
    public void SortsFollowTheKindOfFolderAndPutDiscsAndTracksInOrder()
    {
        AppleMusic.ConfigureForTests("sort-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            string folder = Root + "\\Sorted";
            var rows = AppleMusic.SeedForTests(folder, [
                new() { Kind = "song", Id = "1", Name = "Beta", Subtitle = "Y", AlbumName = "Q", DiscNumber = 2, TrackNumber = 1, DurationMs = 3000, AddedRank = 0 },
                new() { Kind = "song", Id = "2", Name = "Alpha", Subtitle = "Y", AlbumName = "Q", DiscNumber = 1, TrackNumber = 12, DurationMs = 1000, AddedRank = 1 },
                new() { Kind = "song", Id = "3", Name = "Gamma", Subtitle = "X", AlbumName = "Z", DiscNumber = 1, TrackNumber = 1, DurationMs = 2000, AddedRank = 2 },
            ]);
            string[] Names(AppleMusic.Sort by, bool ascending) => AppleMusic.Ordered(folder, rows, by, ascending).Select(r => Path.GetFileName(r.Path)).ToArray();
            // By artist ascending, X comes before Y, and within Y disc is compared before track,
            // so Alpha (disc 1, track 12) precedes Beta (disc 2, track 1).
            CollectionAssert.AreEqual(new[] { "Gamma", "Alpha", "Beta" }, Names(AppleMusic.Sort.Artist, true), "disc 1 track 12 comes before disc 2 track 1");
            // By length descending: 3000, 2000 then 1000 ms.
            CollectionAssert.AreEqual(new[] { "Beta", "Gamma", "Alpha" }, Names(AppleMusic.Sort.Length, false));
            // Gamma, with the highest AddedRank, comes first as the oldest added.
            CollectionAssert.AreEqual(new[] { "Gamma", "Alpha", "Beta" }, Names(AppleMusic.Sort.RecentlyAdded, true), "oldest added first");
            // SongsShown follows the last ordering made.
            CollectionAssert.AreEqual(new[] { "Gamma", "Alpha", "Beta" }, AppleMusic.SongsShown(folder)!.Select(Path.GetFileName).ToArray(), "what is shown is what plays");

            var sorts = AppleMusic.SortsFor(folder);
            CollectionAssert.IsSubsetOf(new[] { AppleMusic.Sort.Name, AppleMusic.Sort.Artist, AppleMusic.Sort.Album, AppleMusic.Sort.Length }, sorts);
            // Once the folder is an album's contents, the Artist and Album sorts are dropped and
            // the default becomes Apple order, ascending.
            AppleMusic.SetContainerForTests(folder, new AppleMusicItem { Kind = "album", Id = "a", Name = "An album" });
            sorts = AppleMusic.SortsFor(folder);
            Assert.IsFalse(sorts.Contains(AppleMusic.Sort.Artist) || sorts.Contains(AppleMusic.Sort.Album), "an album's songs share both");
            Assert.AreEqual((AppleMusic.Sort.Apple, true), AppleMusic.DefaultSort(folder), "an album plays in track order");
        }
        finally { Program.ApplySettings(Program.Current); }
    }

    [STATestMethod]
    public void RepeatOneReplaysTheSongAndRepeatAllGoesBackToTheListsStart()
    {
        using var kept = new KeptSettings();
        using var form = Window();
        try
        {
            string album = Root + "\\Library\\Albums\\Lights Along the Canal";
            Go(form, album, 5);
            AppleMusicPlayer.SetModes(false, AppleMusicPlayer.RepeatMode.One);
            Program.PlayAppleMusic(album + "\\Towpath");
            // Songs last 3 seconds. With Repeat One, the position passes 2 and then falls back
            // under 1.5 while the same song plays.
            Assert.IsTrue(WaitFor(() => Playing("Towpath by The Lantern Keepers") && AppleMusicPlayer.Times.Position >= 2, 20));
            Assert.IsTrue(WaitFor(() => AppleMusicPlayer.Times.Position < 1.5 && AppleMusicPlayer.CurrentName == "Towpath by The Lantern Keepers", 10),
                "the song was not played again");

            AppleMusicPlayer.SetModes(false, AppleMusicPlayer.RepeatMode.All);
            Program.PlayAppleMusic(album + "\\Last Barge Home");
            Assert.IsTrue(WaitFor(() => Playing("Last Barge Home by The Lantern Keepers"), 20));
            // With Repeat All, reaching the end of the list must go on to Lamplighter, which the
            // test takes as the list's start.
            Assert.IsTrue(WaitFor(() => Playing("Lamplighter by The Lantern Keepers"), 20), "the list did not start again");

            // Shuffled, the rest of the list is still every other song, once each.
            Program.RunAudioAction(AudioAction.ToggleShuffle);
            // Compared without order: shuffled, the queue holds the four other songs once each.
            CollectionAssert.AreEquivalent(new[] { "Canal Street Morning", "Towpath", "Lock Keeper's Daughter", "Last Barge Home" },
                AppleMusicPlayer.UpNext().Select(s => s.Name.Replace(" by The Lantern Keepers", "")).ToList());
            var last = new List<string> { "a", "b", "c" };
            // NotFirst reorders the list so it does not begin with the given song. Given a, b, c
            // and a, the first entry must become something other than a.
            AppleMusicPlayer.NotFirst(last, "a");
            Assert.AreNotEqual("a", last[0], "a shuffled list never starts again with the song that just ended");
        }
        finally { Stop(); }
    }

    [STATestMethod]
    public void AnUnavailableSongIsSkippedOnTheWayAndRefusedWhenChosen()
    {
        using var form = Window();
        try
        {
            string album = Root + "\\Library\\Albums\\Signal Fires";
            Go(form, album, 4);
            int said = TestSetup.SaidSoFar();
            // Northbound is unavailable in the service's data. Reached on the way from Static, it
            // is skipped with a spoken note and Radio Silence follows. Chosen directly, it is
            // refused and the player stays inactive.
            Program.PlayAppleMusic(album + "\\Static");
            Assert.IsTrue(WaitFor(() => Playing("Static by Northbound Static"), 20));
            Assert.IsTrue(Said(said, "Northbound by Northbound Static isn't available, so it was skipped"));
            Assert.IsTrue(WaitFor(() => Playing("Radio Silence by Northbound Static"), 20));
            Assert.IsFalse(TestSetup.SaidSince(said).Contains("Static by Northbound Static isn't available, so it was skipped"),
                "the song that played is not the one that was skipped");

            said = TestSetup.SaidSoFar();
            Program.PlayAppleMusic(album + "\\Northbound");
            Assert.IsTrue(Said(said, "That song isn't available to play on Apple Music."));
            Assert.IsFalse(AppleMusicPlayer.IsActive);
        }
        finally { Stop(); }
    }
}
