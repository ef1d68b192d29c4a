/*
 * Runs the Google Drive features against the server that DriveStandIn.Shared provides, whose files
 * live in an ordinary local folder. Each test can therefore set up content with plain File calls
 * through StandIn.OnDisk and check the results the same way. Most tests open a drive with
 * StandIn.Drive and make their own folder with NewFolder, so tests do not see each other's files.
 * They then call GoogleDrive, DriveUpload, DriveClient or DriveFileSystem and wait on each task
 * synchronously. A few tests start a separate instance with DriveStandIn.Start and an option such
 * as a request rate or a quota.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ExplorerNative.Tests;

/// <summary>Google Drive's jobs against the stand-in, through the calls the window makes.</summary>
[TestClass]
public sealed class GoogleDriveTests
{
    /// <summary>
    /// One shared instance serves every test in this class; each test isolates itself by working in
    /// a new folder of its own.
    /// </summary>
    private static DriveStandIn StandIn => DriveStandIn.Shared;

    private static string Local(string name)
    {
        // Creates a fresh temporary folder on the PC, with the name in its prefix, for the local
        // side of uploads, moves and checks.
        var folder = Directory.CreateTempSubdirectory("drive-" + name).FullName;
        return folder;
    }

    // ---------------------------------------------------------------- the jobs

    [TestMethod]
    public void SigningOutForgetsTheSignInAndSigningInAgainBringsItBack()
    {
        // DriveStandIn.Shared is evaluated first, so whatever it arranges on first use is in place
        // before the saved sign-in is checked.
        _ = StandIn;
        string dir = GoogleDrive.CredentialsDirectory;
        Assert.IsTrue(GoogleDrive.HasSavedSignIn);
        // Signing out must remove what HasSavedSignIn looks for. After that, AccessTokenAsync with
        // false as its third argument throws GoogleSignInRequiredException.
        GoogleAuth.SignOutAsync(StandIn.Server, dir).GetAwaiter().GetResult();
        Assert.IsFalse(GoogleDrive.HasSavedSignIn);
        Assert.ThrowsExactly<GoogleSignInRequiredException>(() =>
            GoogleAuth.AccessTokenAsync(StandIn.Server, dir, false, CancellationToken.None).GetAwaiter().GetResult());
        // Signing in again restores the saved sign-in and lets AccessTokenAsync return a token,
        // which also leaves the shared sign-in in place for the other tests.
        DriveStandIn.SignIn(StandIn.Server);
        Assert.IsTrue(GoogleDrive.HasSavedSignIn);
        Assert.IsFalse(string.IsNullOrEmpty(GoogleAuth.AccessTokenAsync(StandIn.Server, dir, true, CancellationToken.None).GetAwaiter().GetResult()));
    }

    [TestMethod]
    public void TheStartReadsTheQuotaAndListsFoldersWithTheTrashAtTheTop()
    {
        using var drive = StandIn.Drive();
        string folder = StandIn.NewFolder(drive, "browse");
        File.WriteAllText(Path.Combine(StandIn.OnDisk(drive, folder), "one.txt"), "12345");
        Directory.CreateDirectory(Path.Combine(StandIn.OnDisk(drive, folder), "inner"));
        // QuotaLimit has already been read by the time the drive is handed back, so it is positive
        // here.
        Assert.IsTrue(drive.QuotaLimit > 0);
        var pages = new List<DrivePlaced>();
        // Populate hands the listing to the callback in pages, and AddRange gathers the pages into
        // one list.
        drive.Populate(folder, pages.AddRange, true);
        CollectionAssert.AreEquivalent(new[] { "inner", "one.txt" }, pages.Select(p => p.Name).ToArray());
        // The size matches the five characters written to one.txt above.
        Assert.AreEqual(5, pages.Single(p => p.Name == "one.txt").Size);
        // The root of the letter lists Trash alongside the folders.
        Assert.IsTrue(drive.NamesIn(drive.Letter + "\\")!.Contains("Trash"));
        // After listing the folder, the drive already knows inner's id without another lookup.
        Assert.IsNotNull(drive.KnownIdOf(folder + "\\inner"));
    }

    [TestMethod]
    public void CopyingUpKeepsBothOrSkipsOrReplacesAsThePasteChose()
    {
        using var drive = StandIn.Drive();
        string folder = StandIn.NewFolder(drive, "upload");
        string onDisk = StandIn.OnDisk(drive, folder);
        File.WriteAllText(Path.Combine(onDisk, "a.txt"), "old");
        string pc = Local("up");
        File.WriteAllText(Path.Combine(pc, "a.txt"), "new one");
        Directory.CreateDirectory(Path.Combine(pc, "Photos", "2024"));
        File.WriteAllBytes(Path.Combine(pc, "Photos", "2024", "p.jpg"), RandomNumberGenerator.GetBytes(300_000));
        string[] chosen = [Path.Combine(pc, "a.txt"), Path.Combine(pc, "Photos")];

        // Survey walks the chosen items before anything is sent. It finds two files in all and
        // lists the folder paths relative to the chosen items, with each parent before its
        // children.
        var work = DriveUpload.Survey(chosen);
        Assert.AreEqual(2, work.Files.Count);
        CollectionAssert.AreEqual(new[] { "Photos", @"Photos\2024" }, work.Folders.ToArray());

        // AutoRename keeps both copies. The existing a.txt stays as it was and the new one arrives
        // as a (2).txt, counted once in RenamedCount. The 300,000-byte picture in the nested
        // folders arrives byte for byte.
        var keepBoth = new DriveUpload(drive, folder, false, PasteConflictPolicy.AutoRename, _ => { });
        keepBoth.Run(work, CancellationToken.None).GetAwaiter().GetResult();
        Assert.AreEqual(2, keepBoth.FilesUploaded);
        Assert.AreEqual("old", File.ReadAllText(Path.Combine(onDisk, "a.txt")));
        Assert.AreEqual("new one", File.ReadAllText(Path.Combine(onDisk, "a (2).txt")));
        CollectionAssert.AreEqual(File.ReadAllBytes(Path.Combine(pc, "Photos", "2024", "p.jpg")),
            File.ReadAllBytes(Path.Combine(onDisk, "Photos", "2024", "p.jpg")));
        Assert.AreEqual(1, keepBoth.Collisions.RenamedCount);

        // Skip leaves a.txt alone, uploads nothing and counts one skip.
        var skip = new DriveUpload(drive, folder, false, PasteConflictPolicy.Skip, _ => { });
        skip.Run(DriveUpload.Survey([Path.Combine(pc, "a.txt")]), CancellationToken.None).GetAwaiter().GetResult();
        Assert.AreEqual(0, skip.FilesUploaded);
        Assert.AreEqual(1, skip.Collisions.SkippedCount);

        // Overwrite replaces a.txt's content with the local one and counts one overwrite.
        var replace = new DriveUpload(drive, folder, false, PasteConflictPolicy.Overwrite, _ => { });
        replace.Run(DriveUpload.Survey([Path.Combine(pc, "a.txt")]), CancellationToken.None).GetAwaiter().GetResult();
        Assert.AreEqual("new one", File.ReadAllText(Path.Combine(onDisk, "a.txt")));
        Assert.AreEqual(1, replace.Collisions.OverwrittenCount);
    }

    [TestMethod]
    public void MovingUpRemovesTheOriginalsOnceTheyAreUp()
    {
        using var drive = StandIn.Drive();
        string folder = StandIn.NewFolder(drive, "moveup");
        string pc = Local("moveup");
        Directory.CreateDirectory(Path.Combine(pc, "Box", "Inner"));
        File.WriteAllText(Path.Combine(pc, "Box", "Inner", "x.txt"), "x");
        // Passing true as the third argument makes this a move, so the local Box tree is gone once
        // its content is on Drive.
        var move = new DriveUpload(drive, folder, true, PasteConflictPolicy.AutoRename, _ => { });
        move.Run(DriveUpload.Survey([Path.Combine(pc, "Box")]), CancellationToken.None).GetAwaiter().GetResult();
        // The error list is used as the assert message, so any failure is named in the output.
        Assert.AreEqual(0, move.Errors.Count, string.Join("; ", move.Errors));
        Assert.IsFalse(Directory.Exists(Path.Combine(pc, "Box")));
        Assert.AreEqual("x", File.ReadAllText(Path.Combine(StandIn.OnDisk(drive, folder), "Box", "Inner", "x.txt")));
    }

    [TestMethod]
    public void CopyingAndMovingWithinDriveAreDrivesOwn()
    {
        using var drive = StandIn.Drive();
        string from = StandIn.NewFolder(drive, "within-from");
        string to = StandIn.NewFolder(drive, "within-to");
        string disk = StandIn.OnDisk(drive, from);
        Directory.CreateDirectory(Path.Combine(disk, "Album"));
        File.WriteAllText(Path.Combine(disk, "Album", "t1.mp3"), "one");
        File.WriteAllText(Path.Combine(disk, "Album", "t2.mp3"), "two!");
        File.WriteAllText(Path.Combine(disk, "loose.txt"), "loose");
        // OnCopied reports a name and a size for each copied item, and the sizes are summed below.
        var copied = new List<(string, long)>();
        var report = new DriveCopyReport { OnCopied = (n, s) => copied.Add((n, s)) };

        // Copying the Album folder returns 3, and the copied sizes add up to 7: the 3 bytes of one
        // plus the 4 bytes of two!. Measuring the source finds 2 files and 7 bytes.
        Assert.AreEqual(3, drive.CopyOnDrive(from + "\\Album", to, "Album", CancellationToken.None, report).GetAwaiter().GetResult());
        Assert.AreEqual("two!", File.ReadAllText(Path.Combine(StandIn.OnDisk(drive, to), "Album", "t2.mp3")));
        Assert.AreEqual(7, copied.Sum(c => c.Item2));
        Assert.AreEqual(((int Files, long Bytes))(2, 7L), drive.MeasureOnDrive([from + "\\Album"], null, CancellationToken.None).GetAwaiter().GetResult());

        // A move within Drive can rename on the way, so loose.txt leaves the source folder and
        // arrives as moved.txt.
        Assert.IsTrue(drive.MoveOnDrive(from + "\\loose.txt", to, "moved.txt", CancellationToken.None).GetAwaiter().GetResult());
        Assert.IsFalse(File.Exists(Path.Combine(disk, "loose.txt")));
        Assert.AreEqual("loose", File.ReadAllText(Path.Combine(StandIn.OnDisk(drive, to), "moved.txt")));
    }

    [TestMethod]
    public void ACopyOutIsCheckedBeforeTheOriginalsGo()
    {
        using var drive = StandIn.Drive();
        string folder = StandIn.NewFolder(drive, "verify");
        Directory.CreateDirectory(Path.Combine(StandIn.OnDisk(drive, folder), "Set"));
        File.WriteAllText(Path.Combine(StandIn.OnDisk(drive, folder), "Set", "f.txt"), "abc");
        string pc = Local("verify");
        Directory.CreateDirectory(Path.Combine(pc, "Set"));
        // VerifyCopied compares the Drive folder with the local copy. An empty local Set fails the
        // check, and the same file with the same three bytes passes.
        Assert.IsFalse(drive.VerifyCopied(folder + "\\Set", Path.Combine(pc, "Set"), CancellationToken.None).GetAwaiter().GetResult());
        File.WriteAllText(Path.Combine(pc, "Set", "f.txt"), "abc");
        Assert.IsTrue(drive.VerifyCopied(folder + "\\Set", Path.Combine(pc, "Set"), CancellationToken.None).GetAwaiter().GetResult());
        // WhyNotRemovable gives no reason for the existing Set folder and one reason for a path
        // that is not there.
        Assert.AreEqual(0, drive.WhyNotRemovable([folder + "\\Set"]).GetAwaiter().GetResult().Count);
        Assert.AreEqual(1, drive.WhyNotRemovable([folder + "\\gone"]).GetAwaiter().GetResult().Count);
    }

    [TestMethod]
    public void RenamingAndMakingFoldersAndFilesHappenOnDrive()
    {
        using var drive = StandIn.Drive();
        string folder = StandIn.NewFolder(drive, "names");
        string disk = StandIn.OnDisk(drive, folder);
        // CreateFolderIn returns the new folder's full path, while CreateFileIn below returns only
        // the name and creates an empty file.
        string? made = drive.CreateFolderIn(folder, "New folder").GetAwaiter().GetResult();
        Assert.AreEqual(folder + "\\New folder", made);
        Assert.IsTrue(Directory.Exists(Path.Combine(disk, "New folder")));
        Assert.AreEqual("New file.txt", drive.CreateFileIn(folder, "New file.txt").GetAwaiter().GetResult());
        Assert.AreEqual(0, new FileInfo(Path.Combine(disk, "New file.txt")).Length);
        // RenameOnDrive returns the name it used, or null when the rename is refused.
        Assert.AreEqual("Renamed.txt", drive.RenameOnDrive(folder + "\\New file.txt", "Renamed.txt", CancellationToken.None, false).GetAwaiter().GetResult());
        Assert.IsTrue(File.Exists(Path.Combine(disk, "Renamed.txt")));
        // A name another item has is refused, and nothing changes.
        Assert.IsNull(drive.RenameOnDrive(folder + "\\Renamed.txt", "New folder", CancellationToken.None, false).GetAwaiter().GetResult());
        Assert.IsTrue(File.Exists(Path.Combine(disk, "Renamed.txt")));
    }

    [TestMethod]
    public void TheTrashTakesRestoresDeletesAndEmpties()
    {
        using var drive = StandIn.Drive();
        string folder = StandIn.NewFolder(drive, "trashing");
        string disk = StandIn.OnDisk(drive, folder);
        // Three files are trashed so that each way out of the trash can be tried: restore, delete
        // forever and empty.
        foreach (var name in new[] { "keep.txt", "gone.txt", "later.txt" }) File.WriteAllText(Path.Combine(disk, name), name);
        // Trash sits at the root of the letter, and items trashed from a deeper folder appear
        // there under their own names.
        string trash = drive.Letter + "\\Trash";
        foreach (var name in new[] { "keep.txt", "gone.txt", "later.txt" })
            Assert.IsTrue(drive.TrashPath(folder + "\\" + name).GetAwaiter().GetResult());
        Assert.IsTrue(drive.IsTrashFolder(trash));
        Assert.IsTrue(drive.IsInTrash(trash + "\\keep.txt"));
        Assert.IsTrue(drive.NamesIn(trash)!.IsSupersetOf(["keep.txt", "gone.txt", "later.txt"]));
        // An item already in the trash is refused rather than trashed a second time.
        Assert.IsFalse(drive.TrashPath(trash + "\\keep.txt").GetAwaiter().GetResult(), "what is in the trash is not trashed again");

        Assert.IsTrue(drive.RestoreFromTrash(trash + "\\keep.txt").GetAwaiter().GetResult());
        Assert.IsTrue(File.Exists(Path.Combine(disk, "keep.txt")));
        Assert.IsTrue(drive.DeleteForever(trash + "\\gone.txt").GetAwaiter().GetResult());
        Assert.IsFalse(drive.NamesIn(trash)!.Contains("gone.txt"));
        // EmptyTrash clears the Trash folder on disk. The restored keep.txt is not affected,
        // because it has already left the trash.
        drive.EmptyTrash().GetAwaiter().GetResult();
        Assert.AreEqual(0, Directory.GetFileSystemEntries(Path.Combine(StandIn.Folder, "Trash")).Length);
        Assert.IsTrue(File.Exists(Path.Combine(disk, "keep.txt")));
    }

    [TestMethod]
    public void ALinkIsDrivesAndAPublicOneIsSharedWithAnyone()
    {
        using var drive = StandIn.Drive();
        string folder = StandIn.NewFolder(drive, "links");
        File.WriteAllText(Path.Combine(StandIn.OnDisk(drive, folder), "share.txt"), "s");
        string path = folder + "\\share.txt";
        // With false, a link is returned without adding any permission, so the file has no
        // permissions property before sharing.
        string? link = drive.LinkFor(path, false).GetAwaiter().GetResult();
        string id = drive.KnownIdOf(path)!;
        Assert.AreEqual($"https://drive.google.com/file/d/{id}/view?usp=drivesdk", link);
        var before = drive.Client.Details(id, "permissions", CancellationToken.None).GetAwaiter().GetResult();
        Assert.IsFalse(before.TryGetProperty("permissions", out _));
        // With true, the call adds a permission of type anyone and returns the same link.
        Assert.AreEqual(link, drive.LinkFor(path, true).GetAwaiter().GetResult());
        var after = drive.Client.Details(id, "permissions", CancellationToken.None).GetAwaiter().GetResult();
        Assert.AreEqual("anyone", after.GetProperty("permissions")[0].GetProperty("type").GetString());
        // The Trash folder has no link, so LinkFor returns null.
        Assert.IsNull(drive.LinkFor(drive.Letter + "\\Trash", false).GetAwaiter().GetResult());
    }

    [TestMethod]
    public void FolderSizesComeFromTheChangeLogAndFollowIt()
    {
        using var drive = StandIn.Drive();
        string folder = StandIn.NewFolder(drive, "sizes");
        string disk = StandIn.OnDisk(drive, folder);
        Directory.CreateDirectory(Path.Combine(disk, "deep"));
        // The 1000 bytes in deep plus 24 bytes at the top make the 1024 bytes, two files and one
        // folder expected below.
        File.WriteAllBytes(Path.Combine(disk, "deep", "a.bin"), new byte[1000]);
        File.WriteAllBytes(Path.Combine(disk, "b.bin"), new byte[24]);
        drive.Populate(folder, null, true);
        var size = WaitForSize(drive, folder, 1024);
        Assert.AreEqual(2, size.Files);
        Assert.AreEqual(1, size.Folders);
        // A change made elsewhere arrives through the change log once sizes are asked again.
        File.WriteAllBytes(Path.Combine(disk, "deep", "c.bin"), new byte[76]);
        // Adding 76 bytes brings the total to 1100 and the file count to three. ExpireSizesIfIdle
        // drops the held sizes so the next request picks up the change.
        drive.ExpireSizesIfIdle();
        Assert.AreEqual(3, WaitForSize(drive, folder, 1100).Files);
    }

    private static FolderSizeResult WaitForSize(GoogleDrive drive, string folder, long bytes)
    {
        // Keeps asking for the folder size until it equals the expected byte count, expiring held
        // sizes after each miss. The last size seen goes into the failure message.
        FolderSizeResult? found = null;
        Assert.IsTrue(StartTests.WaitFor(() =>
        {
            found = drive.FolderSizeAsync(folder).GetAwaiter().GetResult();
            if (found?.Bytes != bytes) drive.ExpireSizesIfIdle();
            return found?.Bytes == bytes;
        }, 30), "the size was " + found?.Bytes);
        return found!.Value;
    }

    [TestMethod]
    public void SearchFindsNamesAndFactsBelowTheFolder()
    {
        using var drive = StandIn.Drive();
        string folder = StandIn.NewFolder(drive, "search");
        string disk = StandIn.OnDisk(drive, folder);
        Directory.CreateDirectory(Path.Combine(disk, "Invoices", "2024"));
        File.WriteAllBytes(Path.Combine(disk, "Invoices", "2024", "march.pdf"), new byte[5000]);
        File.WriteAllBytes(Path.Combine(disk, "Invoices", "april.pdf"), new byte[10]);
        File.WriteAllText(Path.Combine(disk, "song invoice.mp3"), "m");
        drive.ForgetFolderGraph();

        // A plain word matches names that contain it in any case: the Invoices folder and song
        // invoice.mp3, but neither pdf file, whose names lack it.
        var found = drive.SearchAsync(folder, "invoice", 100, CancellationToken.None).GetAwaiter().GetResult()!;
        CollectionAssert.AreEquivalent(new[] { "Invoices", "song invoice.mp3" }, found.Hits.Select(h => h.Name).ToArray());
        // A wildcard combined with a size filter: march.pdf has 5000 bytes, above 1 kB, while
        // april.pdf has 10 bytes. So only march.pdf is a hit, reported with its full path below
        // the folder.
        var big = drive.SearchAsync(folder, "*.pdf size>1kb", 100, CancellationToken.None).GetAwaiter().GetResult()!;
        Assert.AreEqual(folder + @"\Invoices\2024\march.pdf", big.Hits.Single().Path);
        // Searching inside Invoices for audio finds nothing, because the only audio file lies in
        // the folder above.
        var audio = drive.SearchAsync(folder + "\\Invoices", "kind:audio", 100, CancellationToken.None).GetAwaiter().GetResult()!;
        Assert.AreEqual(0, audio.Hits.Count, "a hit outside the folder searched is not shown");
        // With a limit of 1 and two pdf names below the folder, the result is marked as truncated.
        Assert.IsTrue(drive.SearchAsync(folder, "pdf", 1, CancellationToken.None).GetAwaiter().GetResult()!.Truncated);
    }

    [TestMethod]
    public void APictureOnDriveIsReadARangeAtATime()
    {
        using var drive = StandIn.Drive();
        string folder = StandIn.NewFolder(drive, "picture");
        var bytes = RandomNumberGenerator.GetBytes(70_000);
        File.WriteAllBytes(Path.Combine(StandIn.OnDisk(drive, folder), "cat.png"), bytes);
        // OpenRange returns a source that reads by offset. The loop asks for at most 20,480 bytes
        // at a time, so if each read fills its request, 70,000 bytes come as three reads of 20,480
        // and a last read of 8,560.
        using var source = drive.OpenRange(folder + "\\cat.png")!;
        Assert.AreEqual(bytes.Length, source.Length);
        var into = new byte[bytes.Length];
        int at = 0;
        while (at < into.Length) at += source.ReadAsync(at, into.AsMemory(at, Math.Min(4096 * 5, into.Length - at)), CancellationToken.None).GetAwaiter().GetResult();
        CollectionAssert.AreEqual(bytes, into);
        // A read starting at the end returns 0 bytes, and a folder gives no source at all.
        Assert.AreEqual(0, source.ReadAsync(bytes.Length, new byte[10], CancellationToken.None).GetAwaiter().GetResult());
        Assert.IsNull(drive.OpenRange(folder));
    }

    [TestMethod]
    public void TheGoogleClientTravelsWithExportedSettings()
    {
        // A temporary folder keeps the saved client separate from the credentials directory the
        // other tests use.
        string dir = Directory.CreateTempSubdirectory("client").FullName;
        // SaveClient returns null on success and a non-null value when it refuses, as it does for
        // an id without the expected shape.
        Assert.IsNotNull(GoogleAuth.SaveClient("nope", "s", dir, out _), "a client id is Google's shape");
        // The out flag tells whether a saved client was replaced, so the first save reports false
        // and the second save, with a different id, reports true.
        Assert.IsNull(GoogleAuth.SaveClient("one.apps.googleusercontent.com", "s1", dir, out bool first));
        Assert.IsFalse(first, "the first client replaces none");
        // Settings exported together with the saved credentials carry the client id and secret,
        // which GoogleClientInExport reads back as a pair.
        string json = new Settings().ToExportJson(GoogleAuth.Credentials(dir));
        Assert.AreEqual(("one.apps.googleusercontent.com", "s1"), Settings.GoogleClientInExport(json));
        Assert.IsNull(GoogleAuth.SaveClient("two.apps.googleusercontent.com", "s2", dir, out bool changed));
        Assert.IsTrue(changed);
    }

    // ---------------------------------------------------------------- the rules

    [TestMethod]
    public void NamesAreMadeSafeForWindowsAndKeepRoomForANumber()
    {
        // Characters Windows forbids become underscores and trailing dots and spaces are dropped.
        // A device base name gets an underscore added, and a name made only of dots becomes _.
        Assert.AreEqual("a_b_c_.txt", DriveMount.Sanitise("a:b?c*.txt"));
        Assert.AreEqual("trailing", DriveMount.Sanitise("trailing. ."));
        Assert.AreEqual("CON_.txt", DriveMount.Sanitise("CON.txt"));
        Assert.AreEqual("_", DriveMount.Sanitise(".."));
        // A 304-character name is cut to 255 characters and keeps its .mp3 ending. RoomForNumber
        // then trims 8 more, to 247, and leaves short names unchanged.
        string longName = new string('x', 300) + ".mp3";
        Assert.AreEqual(255, DriveMount.Sanitise(longName).Length);
        Assert.IsTrue(DriveMount.Sanitise(longName).EndsWith(".mp3"));
        Assert.AreEqual(247, DriveMount.RoomForNumber(DriveMount.Sanitise(longName)).Length);
        Assert.AreEqual("short.txt", DriveMount.RoomForNumber("short.txt"));
    }

    [TestMethod]
    public void TwoItemsOfOneNameAreNumberedOnTheLetter()
    {
        using var drive = StandIn.Drive();
        string folder = StandIn.NewFolder(drive, "twins");
        // Uses the folder id if the drive already knows it, and otherwise resolves it.
        string id = drive.KnownIdOf(folder) ?? drive.ResolveId(folder, CancellationToken.None).GetAwaiter().GetResult()!;
        // Drive accepts two items with one name and a name containing a colon, so they are created
        // directly through the client.
        drive.Client.Create(id, "same.txt", null, null, CancellationToken.None).GetAwaiter().GetResult();
        drive.Client.Create(id, "same.txt", null, null, CancellationToken.None).GetAwaiter().GetResult();
        drive.Client.Create(id, "a:b", null, null, CancellationToken.None).GetAwaiter().GetResult();
        var names = drive.NamesIn(folder)!;
        // On the letter, the second same.txt is shown as same (2).txt and a:b as a_b. DriveNameOf
        // maps the numbered name back to the name on Drive.
        Assert.IsTrue(names.SetEquals(["same.txt", "same (2).txt", "a_b"]), string.Join(",", names));
        Assert.AreEqual("same.txt", drive.DriveNameOf(folder + "\\same (2).txt", CancellationToken.None).GetAwaiter().GetResult());
    }

    [TestMethod]
    public void ListingsComeInPagesAndQueriesQuoteTheirValues()
    {
        // Query values are wrapped in single quotes, with apostrophes and backslashes escaped by a
        // backslash.
        Assert.AreEqual(@"'it\'s' in parents", DriveClient.InParents("it's"));
        Assert.AreEqual(@"a\\b", DriveClient.Quote(@"a\b"));
        using var drive = StandIn.Drive();
        string folder = StandIn.NewFolder(drive, "paging");
        for (int i = 0; i < 7; i++) File.WriteAllText(Path.Combine(StandIn.OnDisk(drive, folder), $"f{i}.txt"), "");
        // A page size of 3 over 7 matching files gives pages of 3, 3 and 1. The callback therefore
        // runs three times and, with results ordered by name, yields f0.txt to f6.txt.
        var client = new DriveClient(StandIn.Server, GoogleDrive.CredentialsDirectory) { PageSize = 3 };
        string id = drive.ResolveId(folder, CancellationToken.None).GetAwaiter().GetResult()!;
        int pages = 0;
        var names = new List<string>();
        client.List(DriveClient.InParents(id) + " and name contains 'f'", "name", page => { pages++; names.AddRange(page.Select(p => p.Name)); },
            CancellationToken.None).GetAwaiter().GetResult();
        Assert.AreEqual(3, pages);
        CollectionAssert.AreEqual(Enumerable.Range(0, 7).Select(i => $"f{i}.txt").ToArray(), names.ToArray());
    }

    [TestMethod]
    public void AnUploadCutOffGoesOnFromWhatDriveKept()
    {
        using var drive = StandIn.Drive();
        string folder = StandIn.NewFolder(drive, "resume");
        string id = drive.ResolveId(folder, CancellationToken.None).GetAwaiter().GetResult()!;
        var bytes = RandomNumberGenerator.GetBytes(600_000);
        // A resumable upload of 600,000 bytes: the first piece sends 262,144 bytes, and no file is
        // returned until the rest arrives.
        var session = drive.Client.StartUpload(null, id, "big.bin", null, bytes.Length, CancellationToken.None).GetAwaiter().GetResult();
        var (kept, done) = drive.Client.PutPiece(session, 0, bytes.AsMemory(0, 262_144), null, CancellationToken.None).GetAwaiter().GetResult();
        Assert.AreEqual(262_144, kept);
        Assert.IsNull(done);
        // As after a connection cut off: how much is held is asked, and the rest goes from there.
        var (held, _) = drive.Client.Probe(session, bytes.Length, CancellationToken.None).GetAwaiter().GetResult();
        Assert.AreEqual(262_144, held);
        var (all, file) = drive.Client.PutPiece(session, held, bytes.AsMemory((int)held), bytes.Length, CancellationToken.None).GetAwaiter().GetResult();
        Assert.AreEqual(bytes.Length, all);
        Assert.IsNotNull(file);
        CollectionAssert.AreEqual(bytes, File.ReadAllBytes(Path.Combine(StandIn.OnDisk(drive, folder), "big.bin")));
    }

    [TestMethod]
    public void GooglesRefusalsAreToldApartAndPassingOnesAreAskedAgain()
    {
        // Refusal builds the exception for a status, a reason and a message. Rate limits are
        // transient and a missing permission is not. A daily limit is recognised separately, and
        // full storage becomes a DriveQuotaException.
        Assert.IsTrue(SyncBackoff.IsTransient(DriveClient.Refusal(429, "rateLimitExceeded", "Rate Limit Exceeded")));
        Assert.IsTrue(SyncBackoff.IsTransient(DriveClient.Refusal(403, "userRateLimitExceeded", "")));
        Assert.IsFalse(SyncBackoff.IsTransient(DriveClient.Refusal(403, "insufficientFilePermissions", "")));
        Assert.IsTrue(SyncBackoff.IsDailyLimit(DriveClient.Refusal(403, "dailyLimitExceeded", "")));
        Assert.IsInstanceOfType<DriveQuotaException>(DriveClient.Refusal(403, "storageQuotaExceeded", "full"));

        // Two requests a second: the third in a burst meets a 429, and the client waits and asks again.
        _ = StandIn;
        // A separate instance allows two requests a second. Five quick quota calls with the
        // default retries still succeed by waiting and asking again.
        var limited = DriveStandIn.Start("--rate", "2");
        var client = new DriveClient(limited.Server, GoogleDrive.CredentialsDirectory);
        for (int i = 0; i < 5; i++) client.Quota(CancellationToken.None).GetAwaiter().GetResult();
        // With Retries set to 0, the same burst throws, and the exception carries status 429, the
        // reason and the transient flag.
        var impatient = new DriveClient(limited.Server, GoogleDrive.CredentialsDirectory) { Retries = 0 };
        var refused = Assert.ThrowsExactly<DriveClient.DriveStatusException>(() =>
        {
            for (int i = 0; i < 5; i++) impatient.Quota(CancellationToken.None).GetAwaiter().GetResult();
        });
        Assert.AreEqual(429, refused.Status);
        Assert.AreEqual("rateLimitExceeded", refused.Reason);
        Assert.IsTrue(refused.Transient);

        // A piece sent into the limit is not the end of its file: it goes on from what Drive holds.
        var bytes = RandomNumberGenerator.GetBytes(1000);
        var session = client.StartUpload(null, null, "limited.bin", null, bytes.Length, CancellationToken.None).GetAwaiter().GetResult();
        // The impatient call uses up the rate just before the pieces go, so SendPieces meets the
        // limit and has to resume from what the server holds. The stored file must then match all
        // 1000 bytes.
        try { impatient.Quota(CancellationToken.None).GetAwaiter().GetResult(); } catch (DriveClient.DriveStatusException) { }
        DriveUpload.SendPieces(client, session, new MemoryStream(bytes), bytes.Length, null, null, _ => { }, CancellationToken.None).GetAwaiter().GetResult();
        CollectionAssert.AreEqual(bytes, File.ReadAllBytes(Path.Combine(limited.Folder, "limited.bin")));
    }

    [TestMethod]
    public void AFullDriveStopsTheUploadWithItsQuota()
    {
        _ = StandIn;
        // An instance with a quota of 1000 bytes cannot take the 5000-byte file. The upload throws
        // DriveQuotaException, and nothing is left in that instance's folder.
        var small = DriveStandIn.Start("--quota", "1000");
        using var drive = small.Drive();
        Assert.AreEqual(1000, drive.QuotaLimit);
        string pc = Local("quota");
        File.WriteAllBytes(Path.Combine(pc, "too-big.bin"), new byte[5000]);
        var upload = new DriveUpload(drive, drive.Letter + "\\", false, PasteConflictPolicy.AutoRename, _ => { });
        var full = Assert.ThrowsExactly<DriveQuotaException>(() =>
            upload.Run(DriveUpload.Survey([Path.Combine(pc, "too-big.bin")]), CancellationToken.None).GetAwaiter().GetResult());
        Assert.IsFalse(full.ResetsOnItsOwn);
        Assert.IsFalse(File.Exists(Path.Combine(small.Folder, "too-big.bin")));
    }

    [TestMethod]
    public unsafe void TheFileSystemReadsWritesRenamesListsAndTrashes()
    {
        using var drive = StandIn.Drive();
        string folder = StandIn.NewFolder(drive, "filesystem");
        string disk = StandIn.OnDisk(drive, folder);
        File.WriteAllText(Path.Combine(disk, "read.txt"), "read me please");
        // DriveFileSystem is called directly with paths relative to the letter, the form its
        // callbacks receive.
        var fs = new DriveFileSystem(drive);
        // Strips the letter from the folder path, so with a letter X: the path X:\a becomes \a.
        string inside = folder[drive.Letter!.Length..];
        // One unmanaged 4096-byte buffer serves every read, write and directory listing here, and
        // it is freed in finally.
        var buffer = Marshal.AllocHGlobal(4096);
        try
        {
            Assert.AreEqual(WinFsp.Success, fs.Open(inside + "\\read.txt", 0, 0, out var reading, out var info, out _));
            Assert.AreEqual(14UL, info.FileSize);
            // Reading from offset 5 of the 14-byte text returns the 9 bytes of me please, and a
            // read at offset 14 lies past the end.
            Assert.AreEqual(WinFsp.Success, fs.Read(reading, buffer, 5, 100, out uint got));
            Assert.AreEqual("me please", Marshal.PtrToStringAnsi(buffer, (int)got));
            Assert.AreEqual(WinFsp.EndOfFile, fs.Read(reading, buffer, 14, 10, out _));
            fs.Close(reading);

            // The new file is written through the buffer and then cleaned up and closed before its
            // content is checked on disk.
            Assert.AreEqual(WinFsp.Success, fs.Create(inside + "\\made.txt", 0, 0, 0, out var writing, out _, out _));
            var text = Encoding.ASCII.GetBytes("written through the letter");
            Marshal.Copy(text, 0, buffer, text.Length);
            Assert.AreEqual(WinFsp.Success, fs.Write(writing, buffer, 0, (uint)text.Length, false, false, out uint wrote, out var written));
            Assert.AreEqual((uint)text.Length, wrote);
            Assert.AreEqual((ulong)text.Length, written.FileSize);
            fs.Cleanup(writing, inside + "\\made.txt", 0);
            fs.Close(writing);
            Assert.AreEqual("written through the letter", File.ReadAllText(Path.Combine(disk, "made.txt")));

            // Creating a name that already exists fails with ObjectNameCollision.
            Assert.AreEqual(WinFsp.ObjectNameCollision, fs.Create(inside + "\\made.txt", 0, 0, 0, out _, out _, out _));
            Assert.AreEqual(WinFsp.Success, fs.Open(inside + "\\made.txt", 0, 0, out var renaming, out _, out _));
            Assert.AreEqual(WinFsp.Success, fs.Rename(renaming, inside + "\\made.txt", inside + "\\renamed.txt", false));
            fs.Close(renaming);
            Assert.IsTrue(File.Exists(Path.Combine(disk, "renamed.txt")));

            Assert.AreEqual(WinFsp.Success, fs.Open(inside, WinFsp.FileDirectoryFile, 0, out var listing, out _, out _));
            // ReadDirectory fills the buffer with entries that each start with a 16-bit size,
            // followed after DirInfoHeader bytes by the name in UTF-16. Entries are padded to
            // 8-byte boundaries, so an entry whose size is 50 advances the offset by 56.
            Assert.AreEqual(WinFsp.Success, fs.ReadDirectory(listing, null, null, buffer, 4096, out uint used));
            var names = new List<string>();
            for (uint at = 0; at < used;)
            {
                ushort size = *(ushort*)((byte*)buffer + at);
                names.Add(new string((char*)((byte*)buffer + at + WinFsp.DirInfoHeader), 0, (size - WinFsp.DirInfoHeader) / 2));
                at += (uint)((size + 7) & ~7);
            }
            // The entries come in this order, with . and .. first, and a folder that still holds
            // files gets DirectoryNotEmpty from CanDelete.
            CollectionAssert.AreEqual(new[] { ".", "..", "read.txt", "renamed.txt" }, names);
            Assert.AreEqual(WinFsp.DirectoryNotEmpty, fs.CanDelete(listing, inside));
            fs.Close(listing);

            Assert.AreEqual(WinFsp.Success, fs.Open(inside + "\\read.txt", 0, 0, out var deleting, out _, out _));
            Assert.AreEqual(WinFsp.Success, fs.CanDelete(deleting, inside + "\\read.txt"));
            // Cleanup with the delete flag moves the file into the Trash folder rather than
            // removing it for good.
            fs.Cleanup(deleting, inside + "\\read.txt", WinFsp.CleanupDelete);
            fs.Close(deleting);
            Assert.IsFalse(File.Exists(Path.Combine(disk, "read.txt")));
            Assert.IsTrue(File.Exists(Path.Combine(StandIn.Folder, "Trash", "read.txt")));
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
}
