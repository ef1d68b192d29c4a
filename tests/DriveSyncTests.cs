namespace ExplorerNative.Tests;

/// <summary>Folder sync: DriveMonitor as the program makes it, against the stand-in, and the rules it rests on.</summary>
[TestClass]
public sealed class DriveSyncTests
{
    private static DriveStandIn StandIn => DriveStandIn.Shared;

    /// <summary>A pair between a new local folder and a new Drive folder, paused so only the test runs its passes.</summary>
    private static (DriveMonitor Monitor, DriveSyncPair Pair, string Local, string Remote, GoogleDrive Drive) Pair(
        string name, SyncMode mode, Action<DriveSyncPair>? change = null, DriveStandIn? on = null)
    {
        on ??= StandIn;
        // A new GoogleDrive per pair, on Q: by default; the caller owns it and must dispose it.
        var drive = on.Drive();
        string local = Directory.CreateTempSubdirectory("sync-" + name).FullName;
        string remote = Path.Combine(on.Folder, "sync-" + name);
        // Paused keeps the monitor's own schedule from running passes, so only Sync below moves
        // files.
        var pair = new DriveSyncPair
        {
            Name = name, LocalFolder = local, DriveFolderPath = "My Drive/sync-" + name, Mode = mode, Paused = true,
        };
        // Runs before the monitor is built, so the monitor is given the changed settings, such as
        // CopyDeletes or Paused = false.
        change?.Invoke(pair);
        // The save callback throws the saved pairs away; tests that check saving build their own
        // monitor with saved.Add.
        var monitor = new DriveMonitor(drive, [pair], _ => { });
        return (monitor, pair, local, remote, drive);
    }

    /// <summary>
    /// Blocks until the pass for this pair's Id ends, so the lines after it see its outcome.
    /// </summary>
    private static void Sync(DriveMonitor monitor, DriveSyncPair pair) => monitor.SyncNowAsync(pair.Id).GetAwaiter().GetResult();

    private static void Write(string path, string text, DateTime? when = null)
    {
        // Makes missing parent folders, so nested paths such as docs\plan.txt or Photos\2020\a.jpg
        // can be written in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        // By default the write time is put ten minutes back; the conflict tests pass -2 and -1
        // minutes so which side is newer is fixed.
        File.SetLastWriteTimeUtc(path, when ?? DateTime.UtcNow.AddMinutes(-10));
    }

    // ---------------------------------------------------------------- the jobs

    [TestMethod]
    public void TwoWayCarriesChangesBothWaysAndMovesAsMoves()
    {
        var (monitor, pair, local, remote, drive) = Pair("twoway", SyncMode.TwoWay);
        using var _ = drive;
        Write(Path.Combine(local, "here.txt"), "from the PC");
        Write(Path.Combine(local, "docs", "plan.txt"), "plan");
        // The first pass uploads the top file and the one inside docs, making the folder on Drive
        // as well.
        Sync(monitor, pair);
        Assert.AreEqual("from the PC", File.ReadAllText(Path.Combine(remote, "here.txt")));
        Assert.AreEqual("plan", File.ReadAllText(Path.Combine(remote, "docs", "plan.txt")));

        // One change on each side before the same pass: a new file on Drive and a rename on the
        // PC.
        Write(Path.Combine(remote, "there.txt"), "from Drive");
        File.Move(Path.Combine(local, "here.txt"), Path.Combine(local, "renamed.txt"));
        Sync(monitor, pair);
        Assert.AreEqual("from Drive", File.ReadAllText(Path.Combine(local, "there.txt")));
        Assert.IsTrue(File.Exists(Path.Combine(remote, "renamed.txt")));
        Assert.IsFalse(File.Exists(Path.Combine(remote, "here.txt")));
        // The history line proves the rename went up as one move, not as a delete plus an upload.
        Assert.IsTrue(monitor.History(pair.Id).Any(l => l.EndsWith("Moved here.txt to renamed.txt on Google Drive, as it moved here")),
            "the rename went up as a rename");

        // A folder moved on Drive (through Drive, so its files keep their ids) is moved here.
        string onLetter = drive.Letter + "\\sync-twoway";
        Assert.IsNotNull(drive.CreateFolderIn(onLetter, "archive").GetAwaiter().GetResult());
        // A move through Drive keeps docs' files under their ids, which is what lets the pass see
        // them as moved rather than as new files.
        Assert.IsTrue(drive.MoveOnDrive(onLetter + "\\docs", onLetter + "\\archive", "docs", CancellationToken.None).GetAwaiter().GetResult());
        Sync(monitor, pair);
        Assert.AreEqual("plan", File.ReadAllText(Path.Combine(local, "archive", "docs", "plan.txt")));
        Assert.IsFalse(Directory.Exists(Path.Combine(local, "docs")), "the folder it left is gone");
        // History paths are relative to the pair and use forward slashes, here docs/plan.txt to
        // archive/docs/plan.txt.
        Assert.IsTrue(monitor.History(pair.Id).Any(l => l.EndsWith("Moved docs/plan.txt to archive/docs/plan.txt here, as it moved on Google Drive")));
    }

    [TestMethod]
    public void AFileChangedOnBothSidesIsSettledAsThePairSays()
    {
        var (monitor, pair, local, remote, drive) = Pair("conflict", SyncMode.TwoWay);
        using var _ = drive;
        Write(Path.Combine(local, "both.txt"), "start");
        Write(Path.Combine(local, "pcwins.txt"), "start");
        Sync(monitor, pair);
        // Both sides now differ from the "start" the first pass recorded; the PC's edit is two
        // minutes old and Drive's one minute, so Drive's is the newer.
        Write(Path.Combine(local, "both.txt"), "pc edit", DateTime.UtcNow.AddMinutes(-2));
        Write(Path.Combine(remote, "both.txt"), "drive edit!", DateTime.UtcNow.AddMinutes(-1));
        Sync(monitor, pair);
        // Drive's is newer, so it keeps the name and the PC's is kept beside it on both sides.
        Assert.AreEqual("drive edit!", File.ReadAllText(Path.Combine(local, "both.txt")));
        // Single also asserts there is exactly one kept copy, named after the file with "(conflict
        // ...)" added.
        var kept = Directory.GetFiles(local, "both (conflict *).txt").Single();
        Assert.AreEqual("pc edit", File.ReadAllText(kept));
        Assert.IsTrue(File.Exists(Path.Combine(remote, Path.GetFileName(kept))));

        // The setting is changed on a copy handed to SetPairs, not on the pair the monitor already
        // holds; the copy keeps the Id that Sync runs by.
        var settled = pair.Copy();
        settled.WhenBothChanged = ConflictChoice.PcWins;
        monitor.SetPairs([settled]);
        Write(Path.Combine(local, "pcwins.txt"), "pc wins", DateTime.UtcNow.AddMinutes(-2));
        Write(Path.Combine(remote, "pcwins.txt"), "drive loses", DateTime.UtcNow.AddMinutes(-1));
        Sync(monitor, settled);
        Assert.AreEqual("pc wins", File.ReadAllText(Path.Combine(remote, "pcwins.txt")));
        // With PcWins the PC's text replaces Drive's and no conflict copy is made.
        Assert.AreEqual(0, Directory.GetFiles(local, "pcwins (conflict*").Length);
    }

    [TestMethod]
    public void OneWayPairsCarryOnlyTheirWayAndDeletesAsTheySay()
    {
        // Upload-only with CopyDeletes, so a delete on the PC is carried to Drive as well.
        var (up, upPair, upLocal, upRemote, drive) = Pair("uponly", SyncMode.UploadOnly, p => p.CopyDeletes = true);
        using var _ = drive;
        Write(Path.Combine(upLocal, "mine.txt"), "m");
        Directory.CreateDirectory(upRemote);
        Write(Path.Combine(upRemote, "theirs.txt"), "t");
        Sync(up, upPair);
        Assert.IsTrue(File.Exists(Path.Combine(upRemote, "mine.txt")));
        // A file that is only on Drive is never brought down by an upload-only pair.
        Assert.IsFalse(File.Exists(Path.Combine(upLocal, "theirs.txt")));
        File.Delete(Path.Combine(upLocal, "mine.txt"));
        Sync(up, upPair);
        Assert.IsFalse(File.Exists(Path.Combine(upRemote, "mine.txt")), "a delete here went to Drive's trash");
        Assert.IsTrue(Directory.GetFiles(Path.Combine(StandIn.Folder, "Trash"), "mine*.txt").Length > 0);

        // Download-only without CopyDeletes; the opposite of the first pair.
        var (down, downPair, downLocal, downRemote, drive2) = Pair("downonly", SyncMode.DownloadOnly);
        using var __ = drive2;
        Write(Path.Combine(downLocal, "mine.txt"), "m");
        Directory.CreateDirectory(downRemote);
        Write(Path.Combine(downRemote, "theirs.txt"), "t");
        Sync(down, downPair);
        Assert.AreEqual("t", File.ReadAllText(Path.Combine(downLocal, "theirs.txt")));
        // A file that is only on the PC is never sent up by a download-only pair.
        Assert.IsFalse(File.Exists(Path.Combine(downRemote, "mine.txt")));
    }

    [TestMethod]
    public void PausingStopsTheSyncAndSyncAllNowRunsTheRest()
    {
        // Paused is false here so that PauseAll has something to pause; the monitor Pair made is
        // disposed at once and a second one is built with a save callback the test can read.
        var (monitor, pair, local, remote, drive) = Pair("pause", SyncMode.TwoWay, p => p.Paused = false);
        using var _ = drive;
        var saved = new List<List<DriveSyncPair>>();
        var watched = new DriveMonitor(drive, [pair], saved.Add);
        monitor.Dispose();
        // The message counts the pairs; one pair reads "one folder".
        Assert.AreEqual("Paused syncing of one folder", watched.PauseAll(true));
        Assert.IsTrue(watched.AllPaused);
        Assert.IsTrue(saved.Last().Single().Paused, "the pause is saved with the settings");
        // With every pair paused, SyncAllNow starts nothing and says so.
        Assert.AreEqual("Syncing is paused for every folder. Resume it to sync", watched.SyncAllNow());
        Write(Path.Combine(local, "after.txt"), "a");
        Assert.AreEqual("Resumed syncing of one folder", watched.PauseAll(false));
        Assert.AreEqual("Syncing one folder with Google Drive now", watched.SyncAllNow());
        // The pass now runs on the monitor's own schedule, not through Sync, so the test waits for
        // its history line.
        Assert.IsTrue(StartTests.WaitFor(() => watched.History(pair.Id).Any(l => l.EndsWith("Uploaded after.txt")), 30));
        Assert.IsTrue(File.Exists(Path.Combine(remote, "after.txt")));
        watched.Dispose();
    }

    [TestMethod]
    public void AFolderKeptOnDriveOnlyLeavesThePcAndComesBack()
    {
        var (monitor, pair, local, remote, drive) = Pair("driveonly", SyncMode.TwoWay);
        using var _ = drive;
        Write(Path.Combine(local, "Photos", "2020", "a.jpg"), "picture");
        Write(Path.Combine(local, "keep.txt"), "k");
        // Uploads what is missing on Drive, then removes Photos from the PC; Done and Message tell
        // how it went.
        var done = monitor.KeepOnDriveOnlyAsync(pair.Id, "Photos").GetAwaiter().GetResult();
        Assert.IsTrue(done.Done, done.Message);
        Assert.IsFalse(Directory.Exists(Path.Combine(local, "Photos")));
        Assert.AreEqual("picture", File.ReadAllText(Path.Combine(remote, "Photos", "2020", "a.jpg")));
        // The pair records the folder by its path relative to the pair.
        CollectionAssert.AreEqual(new[] { "Photos" }, monitor.Pairs.Single().DriveOnlyFolders);
        // A pass after this must not read the missing local Photos as a delete and carry it to
        // Drive.
        Sync(monitor, pair);
        Assert.IsTrue(File.Exists(Path.Combine(remote, "Photos", "2020", "a.jpg")), "what is kept on Drive only is not deleted there");

        // Downloads the folder again and takes it off the pair's list.
        var back = monitor.PutBackOnPcAsync(pair.Id, "Photos").GetAwaiter().GetResult();
        Assert.IsTrue(back.Done, back.Message);
        Assert.AreEqual("picture", File.ReadAllText(Path.Combine(local, "Photos", "2020", "a.jpg")));
        Assert.AreEqual(0, monitor.Pairs.Single().DriveOnlyFolders.Count);
    }

    [TestMethod]
    public void DrivesLimitsAreBackedOffAsSyncBackoffSays()
    {
        _ = StandIn;
        // Enough requests a day for a start and part of a pass, then Google's daily cap.
        var capped = DriveStandIn.Start("--daily", "12");
        var (monitor, pair, local, _, drive) = Pair("daily", SyncMode.TwoWay, on: capped);
        using var __ = drive;
        for (int i = 0; i < 5; i++) Write(Path.Combine(local, $"f{i}.txt"), "x");
        Sync(monitor, pair);
        // The last history line, indented by two spaces, tells of a one-hour wait rather than a
        // failure.
        StringAssert.Contains(monitor.History(pair.Id).Last(), "  Google Drive's limit for today was reached; trying again in an hour");

        // A quota of 10, which the file below exceeds, so its upload is refused as Drive being
        // full.
        var full = DriveStandIn.Start("--quota", "10");
        var (small, smallPair, smallLocal, _, drive2) = Pair("full", SyncMode.TwoWay, on: full);
        using var ___ = drive2;
        Write(Path.Combine(smallLocal, "big.txt"), "more than ten bytes");
        Sync(small, smallPair);
        StringAssert.Contains(small.History(smallPair.Id).Last(), "  Could not sync: Google Drive is full");
    }

    /// <summary>
    /// Runs on an STA thread, which the forms below need.
    /// </summary>
    [STATestMethod]
    public void DeletingASyncedFolderAsksWhatGoesAndTheHistoryShowsEvenEmpty()
    {
        // A pair that copies deletions, asked about from the PC side (onDrive: false).
        var copying = new DriveSyncPair { Name = "Work", LocalFolder = @"C:\Work", DriveFolderPath = "My Drive/Work", DriveFolderId = "w1", CopyDeletes = true };
        using (var ask = new SyncDeleteForm([copying], onDrive: false))
        {
            ask.Show();
            // The "both sides" button is shown only when the pair copies deletions.
            var both = StartTests.Controls(ask).OfType<Button>().Single(b => b.Text == "Delete it on &both sides");
            Assert.IsTrue(both.Visible);
            both.PerformClick();
            Assert.AreEqual(SyncDeleteChoice.DeleteAnyway, ask.Choice);
        }
        // A pair that does not copy deletions, with the delete made on Drive.
        using (var ask = new SyncDeleteForm([new DriveSyncPair { LocalFolder = @"C:\Other" }], onDrive: true))
        {
            ask.Show();
            Assert.IsFalse(StartTests.Controls(ask).OfType<Button>().Single(b => b.Text.StartsWith("Delete it on")).Visible,
                "a pair that does not copy deletions has no other side to delete");
            // Nothing was pressed, so Choice is still Cancel.
            Assert.AreEqual(SyncDeleteChoice.Cancel, ask.Choice);
        }
        // An empty history list must show without throwing; the form is only shown.
        using var history = new SyncHistoryForm("Nothing yet", []);
        history.Show();
    }

    [STATestMethod]
    public void ThePairsAreAddedChangedAndRemovedInTheConfigurator()
    {
        var drive = StandIn.Drive();
        var saved = new List<List<DriveSyncPair>>();
        // Current is set so that the configurator, given no pairs of its own, saves through this
        // monitor, whose Pairs and saves the test then reads.
        var monitor = DriveMonitor.Current = new DriveMonitor(drive, [], saved.Add);
        try
        {
            string local = Directory.CreateTempSubdirectory("configured").FullName;
            using (var form = new DriveMonitorForm([]) { MaySpeak = false })
            {
                form.Show();
                var buttons = StartTests.Controls(form).OfType<Button>().ToList();
                // The text boxes are gathered only after Add, once the new pair's fields are on
                // the form.
                buttons.Single(b => b.Text == "&Add").PerformClick();
                var boxes = StartTests.Controls(form).OfType<TextBox>().ToList();
                boxes.Single(b => b.AccessibleName == "Folder on this PC").Text = local;
                boxes.Single(b => b.AccessibleName == "Folder on Google Drive").Text = "My Drive/configured";
                // Index 1 of "How it syncs" is upload-only, as the assertions below confirm.
                StartTests.Controls(form).OfType<ComboBox>().Single(c => c.AccessibleName == "How it syncs").SelectedIndex = 1;
                buttons.Single(b => b.Text == "OK").PerformClick();
            }
            var pair = monitor.Pairs.Single();
            Assert.AreEqual(local, pair.LocalFolder);
            Assert.AreEqual(SyncMode.UploadOnly, pair.Mode);
            Assert.AreEqual(SyncMode.UploadOnly, saved.Last().Single().Mode);
            // A new pair is not left paused: its first pass makes the Drive folder without Sync
            // being called.
            Assert.IsTrue(StartTests.WaitFor(() => Directory.Exists(Path.Combine(StandIn.Folder, "configured")), 30),
                "a new pair starts syncing, making its Drive folder");

            using (var form = new DriveMonitorForm([]) { MaySpeak = false })
            {
                form.Show();
                // With one pair listed, Remove takes that pair; OK saves the empty list.
                StartTests.Controls(form).OfType<Button>().Single(b => b.Text == "&Remove").PerformClick();
                StartTests.Controls(form).OfType<Button>().Single(b => b.Text == "OK").PerformClick();
            }
            Assert.AreEqual(0, monitor.Pairs.Count);
        }
        finally
        {
            // Current is cleared so later tests do not meet a disposed monitor through it.
            monitor.Dispose();
            DriveMonitor.Current = null;
            drive.Dispose();
        }
    }

    // ---------------------------------------------------------------- the rules

    [TestMethod]
    public void ADeleteTouchesAPairAtItsFolderOrAnyFolderAboveIt()
    {
        var pair = new DriveSyncPair { LocalFolder = @"C:\Users\me\Music", DriveFolderPath = "My Drive/Backup/Music", DriveFolderId = "m1" };
        var pairs = new[] { pair };
        // Deleting the pair's own folder touches it, on the PC side (driveUs false).
        Assert.IsFalse(SyncSafety.PairsTouchedBy([@"C:\Users\me\Music"], pairs, "G:", _ => null).Single().driveUs);
        // So does deleting any folder above it.
        Assert.IsFalse(SyncSafety.PairsTouchedBy([@"C:\Users"], pairs, "G:", _ => null).Single().driveUs);
        // A file inside the pair and a path that only starts with the same letters ("Mus") touch
        // nothing: folders are matched whole.
        Assert.AreEqual(0, SyncSafety.PairsTouchedBy([@"C:\Users\me\Music\song.mp3", @"C:\Users\me\Mus"], pairs, "G:", _ => null).Count);
        // G:\Backup is above My Drive/Backup/Music with Drive on G:, so the pair is touched on
        // Drive's side.
        Assert.IsTrue(SyncSafety.PairsTouchedBy([@"G:\Backup"], pairs, "G:", _ => null).Single().driveUs);
        // Found by its id where it was renamed on the web.
        Assert.IsTrue(SyncSafety.PairsTouchedBy([@"G:\Renamed"], pairs, "G:", p => p == @"G:\Renamed" ? "m1" : null).Single().driveUs);
        // With no drive letter, no Drive path can touch a pair.
        Assert.AreEqual(0, SyncSafety.PairsTouchedBy([@"G:\Backup"], pairs, null, _ => null).Count);
    }

    [TestMethod]
    public void EachModePlansOnlyItsOwnWay()
    {
        var when = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        // kept.txt matches its last-sync record on both sides, so no mode plans anything for it;
        // gone.txt is on neither side, so every mode only forgets it.
        var local = new Dictionary<string, SyncFile> { ["new-here.txt"] = new(5, when), ["kept.txt"] = new(3, when) };
        var remote = new Dictionary<string, SyncFile> { ["new-there.txt"] = new(7, when, "r1"), ["kept.txt"] = new(3, when, "r2") };
        var last = new Dictionary<string, SyncBase> { ["kept.txt"] = new(3, when, 3, when, "r2"), ["gone.txt"] = new(1, when, 1, when, "r3") };
        // Each plan is turned into "Kind Path" items joined by commas, so its order is checked as
        // well.
        string Plan(SyncMode mode, bool deletes) => string.Join(",", SyncPlanner.Plan(mode, deletes, local, remote, last).Select(a => a.Kind + " " + a.Path));
        Assert.AreEqual("Forget gone.txt,Upload new-here.txt", Plan(SyncMode.UploadOnly, false));
        Assert.AreEqual("Forget gone.txt,Download new-there.txt", Plan(SyncMode.DownloadOnly, false));
        Assert.AreEqual("Forget gone.txt,Upload new-here.txt,Download new-there.txt", Plan(SyncMode.TwoWay, false));
        var deletedHere = new Dictionary<string, SyncFile>(local);
        deletedHere.Remove("kept.txt");
        // With deletes copied, kept.txt missing on the PC but unchanged on Drive becomes a Drive
        // delete.
        Assert.AreEqual(SyncActionKind.DeleteRemote,
            SyncPlanner.Plan(SyncMode.TwoWay, true, deletedHere, remote, last).Single(a => a.Path == "kept.txt").Kind);
        // Without copying deletes, the same case brings the file back down.
        Assert.AreEqual(SyncActionKind.Download,
            SyncPlanner.Plan(SyncMode.TwoWay, false, deletedHere, remote, last).Single(a => a.Path == "kept.txt").Kind);
    }

    [TestMethod]
    public void MovesAreFoundOnEitherSideButNotWhenTheContentsChanged()
    {
        var when = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        var rules = new SyncRules(SyncMode.TwoWay, false);
        var last = new Dictionary<string, SyncBase> { ["a/x.txt"] = new(4, when, 4, when, "id1") };
        // Renamed here: the file is at a new path with the same size and time, Drive still has the old one.
        var local = new Dictionary<string, SyncFile> { ["b/x.txt"] = new(4, when) };
        var remote = new Dictionary<string, SyncFile> { ["a/x.txt"] = new(4, when, "id1") };
        // The same planner, given its mode and delete setting as one SyncRules.
        var plan = SyncPlanner.Plan(rules, local, remote, last);
        // b/x.txt has the size (4) and time of the recorded a/x.txt, which Drive still holds under
        // id1, so the new path is taken as a move made here.
        var here = SyncMoves.Find(rules, plan, local, remote, last).Single();
        Assert.AreEqual(("a/x.txt", "b/x.txt", false), (here.From, here.To, here.OnDrive));
        // FolderOf gives the folders the move went from and to.
        Assert.AreEqual(("a", "b"), SyncMoves.FolderOf(here));
        // Moved on Drive: the same id at a new path.
        local = new() { ["a/x.txt"] = new(4, when) };
        // The recorded id1 now sits at c/y.txt on Drive, so the move is found on Drive's side.
        remote = new() { ["c/y.txt"] = new(4, when, "id1") };
        plan = SyncPlanner.Plan(rules, local, remote, last);
        Assert.IsTrue(SyncMoves.Find(rules, plan, local, remote, last).Single().OnDrive);
        // Changed as well as moved: a download, not a move.
        remote = new() { ["c/y.txt"] = new(9, when.AddHours(1), "id1") };
        plan = SyncPlanner.Plan(rules, local, remote, last);
        Assert.AreEqual(0, SyncMoves.Find(rules, plan, local, remote, last).Count);
    }

    [TestMethod]
    public void ChecksumsAreReadAgainOnlyForChangedFilesAndDownloadsMustFitTogether()
    {
        var when = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        var local = new Dictionary<string, SyncFile> { ["same.bin"] = new(10, when), ["touched.bin"] = new(10, when.AddSeconds(30)) };
        var cache = new Dictionary<string, SyncHashEntry> { ["same.bin"] = new(10, when, "aa"), ["touched.bin"] = new(10, when, "bb") };
        // same.bin's size and time match its cache entry, so its sum "aa" is reused; touched.bin's
        // time moved 30 s and new.bin has no entry, so both are read again, in the order given.
        var (have, toRead) = SyncHashes.Split(["same.bin", "touched.bin", "new.bin"], local, cache);
        Assert.AreEqual("aa", have["same.bin"]);
        CollectionAssert.AreEqual(new[] { "touched.bin", "new.bin" }, toRead);

        long gb = 1L << 30;
        // 100 GB gives a 5 GB margin.
        Assert.AreEqual(5 * gb, SyncSpace.Margin(100 * gb), "five percent of a 100 GB disk");
        // The result is 2, not 3: the third 1 GB file does not fit with the first two, and the
        // one-byte file after it is not counted even though it would fit.
        Assert.AreEqual(2, SyncSpace.HowManyFit([gb, gb, gb, 1], 4 * gb, 40 * gb), "each fits alone; three together do not");
        // A part file of 500 bytes for a 400-byte file cannot be resumed, so the download starts
        // at 0.
        Assert.AreEqual(0L, SyncSpace.ResumeOffset(500, 400, true), "a part-file longer than the file starts again");
        Assert.AreEqual(300L, SyncSpace.ResumeOffset(300, 400, true));
        // With the last argument false the download starts at 0 even when the part file would fit.
        Assert.AreEqual(0L, SyncSpace.ResumeOffset(300, 400, false));
    }

    [TestMethod]
    public void BackoffGrowsToItsCapAndHonoursGooglesOwnWait()
    {
        // Attempt 0 waits 2 s and attempt 3 waits 16 s, doubling each time: 2 × 2^3.
        Assert.AreEqual(TimeSpan.FromSeconds(2), SyncBackoff.Delay(0, null, 0));
        Assert.AreEqual(TimeSpan.FromSeconds(16), SyncBackoff.Delay(3, null, 0));
        // At attempt 20 doubling would run to about 24 days; the result is held at 150 s.
        Assert.AreEqual(TimeSpan.FromSeconds(150), SyncBackoff.Delay(20, null, 1));
        // When Google names its own wait, 9 minutes here, that wait is used instead of the
        // computed 4 s.
        Assert.AreEqual(TimeSpan.FromMinutes(9), SyncBackoff.Delay(1, TimeSpan.FromMinutes(9), 0));
        // An upload that may or may not have landed is not treated as passing.
        Assert.IsFalse(SyncBackoff.IsTransient(new DriveClient.UnknownIfLandedException("cut off")));
        Assert.IsTrue(SyncBackoff.IsTransient(new IOException("the server answered 503 Service Unavailable")));
        // "503" in the message counts as a passing error, but "5000" does not: the status must be
        // a code of its own, not digits inside another number.
        Assert.IsFalse(SyncBackoff.IsTransient(new IOException("status 5000")));
        // The daily limit is found even when wrapped as an inner exception.
        Assert.IsTrue(SyncBackoff.IsDailyLimit(new InvalidOperationException("wrapped", new DriveQuotaException("daily", true))));
    }
}
