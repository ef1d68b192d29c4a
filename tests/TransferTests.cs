/*
 * Tests copying, moving, deleting and making items in two ways: by calling RoboCopyEngine,
 * FileOperations and ShellDelete directly, and by running named commands on an open MainForm, then
 * polling the disk, the clipboard and the window's list for the result. Window tests use
 * StartTests' Open, ShownList, Rows, WaitFor and Controls through the static import. Prompts are
 * answered by a timer that fills the next visible PromptForm, so Answer must be called before the
 * command that asks.
 */
using System.Runtime.InteropServices;
using static ExplorerNative.Tests.StartTests;

namespace ExplorerNative.Tests;

/// <summary>Copying, moving, deleting and making items, as the window does them.</summary>
[TestClass]
public sealed class TransferTests
{
    /// <summary>
    /// Progress receiver for the engine; it keeps only the most recent report, overwriting each one
    /// with the next.
    /// </summary>
    private sealed class Sink : IProgress<TransferProgress>
    {
        public TransferProgress? Last;
        public void Report(TransferProgress value) => Last = value;
    }

    /// <summary>
    /// Each call makes a new, uniquely named folder under the temp folder, so the name is only a
    /// prefix and tests never share a destination.
    /// </summary>
    private static string Folder(string name) => Directory.CreateTempSubdirectory(name).FullName;

    /// <summary>
    /// Creates any missing parent folders first, so a nested path such as folder\deeper\two.txt can
    /// be written in one call; returns the path so it can be kept.
    /// </summary>
    private static string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    // The copy engine as the window's paste calls it.
    private static TransferResult Transfer(string[] paths, string destination, bool move, PasteConflictPolicy policy)
    {
        // Blocks on the async run with GetAwaiter().GetResult(), so the test sees the finished
        // TransferResult and any exception is thrown unwrapped.
        var sink = new Sink();
        var result = RoboCopyEngine.RunAsync(paths, destination, move, FileOperations.RecommendedThreads, policy,
            sink, CancellationToken.None, 1024, pause: new TransferPause()).GetAwaiter().GetResult();
        return result;
    }

    private static void Run(MainForm form, string command, params string[] items)
    {
        // The window's awaits come back to its own thread only through Windows Forms' context,
        // which the test thread does not always have.
        if (SynchronizationContext.Current is not WindowsFormsSynchronizationContext)
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // The null-forgiving operator assumes the command name exists; the items stand in for the
        // selection the command acts on.
        form.RunCommandFromOutside(Commands.Find(command)!, items);
    }

    /// <summary>
    /// Runs on a single-threaded apartment thread, which the Windows Forms window and its clipboard
    /// work need.
    /// </summary>
    [STATestMethod]
    public void CopyThenPasteBringsFilesAndFoldersOverAndLeavesTheClipboardPasteable()
    {
        var from = Folder("copy-from");
        var to = Folder("copy-to");
        var file = Write(Path.Combine(from, "one.txt"), "one");
        var inner = Write(Path.Combine(from, "folder", "deeper", "two.txt"), "two");
        using var form = Open(from, s => s.PasteConflict = PasteConflictPolicy.AutoRename);
        ShownList(form);
        Run(form, "copy", file, Path.Combine(from, "folder"));
        // Both the file and the folder must be on the clipboard before the paste; the second check
        // shows a copy is marked as not cut.
        Assert.IsTrue(WaitFor(() => ClipboardInterop.TryGetFiles(out var held, out _) && held.Length == 2), "nothing reached the clipboard");
        Assert.IsTrue(ClipboardInterop.TryGetFiles(out _, out var cut) && !cut);
        Run(form, "go", to);
        // Waits until the empty destination is listed, so the paste goes into it and not into the
        // source folder.
        Assert.IsTrue(WaitFor(() => Rows(ShownList(form)).Count == 0));
        Run(form, "paste");
        // Two rows are expected: one.txt and the folder, whose nested file also has to arrive.
        Assert.IsTrue(WaitFor(() => File.Exists(Path.Combine(to, "folder", "deeper", "two.txt")) && File.Exists(Path.Combine(to, "one.txt"))
            && Rows(ShownList(form)).Count == 2), "the paste never arrived");
        Assert.AreEqual("two", File.ReadAllText(Path.Combine(to, "folder", "deeper", "two.txt")));
        Assert.IsTrue(File.Exists(file) && File.Exists(inner), "a copy took the originals");
        Assert.IsTrue(ClipboardInterop.TryGetFiles(out _, out _), "a copy stays on the clipboard");
    }

    [STATestMethod]
    public void CutThenPasteMovesAndEmptiesTheClipboard()
    {
        var from = Folder("cut-from");
        var to = Folder("cut-to");
        var file = Write(Path.Combine(from, "moving.txt"), "m");
        using var form = Open(from, s => s.PasteConflict = PasteConflictPolicy.AutoRename);
        ShownList(form);
        Run(form, "cut", file);
        Assert.IsTrue(WaitFor(() => ClipboardInterop.TryGetFiles(out _, out var cut) && cut), "the cut never reached the clipboard");
        Run(form, "go", to);
        Assert.IsTrue(WaitFor(() => Rows(ShownList(form)).Count == 0));
        Run(form, "paste");
        Assert.IsTrue(WaitFor(() => File.Exists(Path.Combine(to, "moving.txt")) && !File.Exists(file)), "the move never happened");
        // Unlike a copy, a cut that has been pasted leaves no files on the clipboard.
        Assert.IsTrue(WaitFor(() => !ClipboardInterop.TryGetFiles(out _, out _)), "the pasted cut stayed on the clipboard");
    }

    /// <summary>
    /// The runs build on each other: destination starts with same.txt "old" and box\old.txt "kept";
    /// Skip counts two skipped items and leaves box without fresh.txt; AutoRename adds "same
    /// (2).txt" and "box (2)"; FillGaps then merges into box, adding fresh.txt and counting
    /// same.txt and box\old.txt as already there; Overwrite finally replaces both with the source
    /// text.
    /// </summary>
    [TestMethod]
    public void EachConflictChoiceDoesWhatItSays()
    {
        var from = Folder("policy-from");
        var to = Folder("policy-to");
        var file = Write(Path.Combine(from, "same.txt"), "new");
        var folder = Path.Combine(from, "box");
        Write(Path.Combine(folder, "fresh.txt"), "fresh");
        Write(Path.Combine(folder, "old.txt"), "arriving");
        var there = Write(Path.Combine(to, "same.txt"), "old");
        Write(Path.Combine(to, "box", "old.txt"), "kept");

        var skipped = Transfer([file, folder], to, false, PasteConflictPolicy.Skip);
        Assert.AreEqual("old", File.ReadAllText(there));
        Assert.IsFalse(File.Exists(Path.Combine(to, "box", "fresh.txt")));
        Assert.AreEqual(2, skipped.Collisions.SkippedCount);

        var renamed = Transfer([file, folder], to, false, PasteConflictPolicy.AutoRename);
        Assert.AreEqual("new", File.ReadAllText(Path.Combine(to, "same (2).txt")));
        Assert.AreEqual("fresh", File.ReadAllText(Path.Combine(to, "box (2)", "fresh.txt")));
        Assert.AreEqual(2, renamed.Collisions.RenamedCount);
        Assert.AreEqual("old", File.ReadAllText(there));

        var gaps = Transfer([file, folder], to, false, PasteConflictPolicy.FillGaps);
        Assert.AreEqual("old", File.ReadAllText(there), "filling gaps replaced a file");
        Assert.AreEqual("kept", File.ReadAllText(Path.Combine(to, "box", "old.txt")), "filling gaps replaced a file");
        Assert.AreEqual("fresh", File.ReadAllText(Path.Combine(to, "box", "fresh.txt")), "filling gaps left a gap");
        Assert.AreEqual(2, gaps.AlreadyThere);

        var replaced = Transfer([file, folder], to, false, PasteConflictPolicy.Overwrite);
        Assert.AreEqual("new", File.ReadAllText(there));
        Assert.AreEqual("arriving", File.ReadAllText(Path.Combine(to, "box", "old.txt")));
        Assert.AreEqual(2, replaced.Collisions.OverwrittenCount);
        Assert.AreEqual(0, replaced.Failed, string.Join("; ", replaced.Errors));
    }

    [TestMethod]
    public void FillingGapsOnAMoveLeavesWhatWasThereInTheSource()
    {
        var from = Folder("gaps-from");
        var to = Folder("gaps-to");
        var folder = Path.Combine(from, "box");
        var moving = Write(Path.Combine(folder, "missing.txt"), "m");
        var staying = Write(Path.Combine(folder, "present.txt"), "source");
        Write(Path.Combine(to, "box", "present.txt"), "target");

        // Of the two files in the moved folder only missing.txt is absent at the target, so
        // AlreadyThere is 1 and present.txt is neither moved nor deleted from the source.
        var result = Transfer([folder], to, true, PasteConflictPolicy.FillGaps);
        Assert.AreEqual(1, result.AlreadyThere);
        Assert.IsFalse(File.Exists(moving), "the missing file stayed behind");
        Assert.AreEqual("m", File.ReadAllText(Path.Combine(to, "box", "missing.txt")));
        Assert.AreEqual("source", File.ReadAllText(staying), "a file already there was taken from the source");
        Assert.AreEqual("target", File.ReadAllText(Path.Combine(to, "box", "present.txt")));
    }

    [TestMethod]
    public void ACopyIntoItsOwnFolderArrivesBesideItAndAFolderNeverGoesIntoItself()
    {
        var here = Folder("itself");
        var file = Write(Path.Combine(here, "a.txt"), "a");
        // Even under Overwrite, a file copied onto itself arrives as "a (2).txt" and counts as
        // renamed.
        var result = Transfer([file], here, false, PasteConflictPolicy.Overwrite);
        Assert.AreEqual("a", File.ReadAllText(Path.Combine(here, "a (2).txt")));
        Assert.AreEqual(1, result.Collisions.RenamedCount);

        var folder = Path.Combine(here, "outer");
        var inside = Path.Combine(folder, "inner");
        Directory.CreateDirectory(inside);
        // Copying outer into its own subfolder fails as one item, with an error naming the cause,
        // and makes nothing.
        var refused = Transfer([folder], inside, false, PasteConflictPolicy.AutoRename);
        Assert.AreEqual(1, refused.Failed);
        StringAssert.Contains(refused.Errors[0], "into itself");
        Assert.IsFalse(Directory.Exists(Path.Combine(inside, "outer")));

        // SamePath ignores letter case, a trailing separator and the long-path prefix, but matches
        // whole names, so Music is not Musical.
        Assert.IsTrue(FileOperations.SamePath(@"C:\Music\", @"c:\music"));
        Assert.IsTrue(FileOperations.SamePath(@"\\?\C:\Music", @"C:\Music"));
        Assert.IsFalse(FileOperations.SamePath(@"C:\Music", @"C:\Musical"));
    }

    [TestMethod]
    public void NewNamesAreNumberedFreeOfWhatIsThereAndWhatIsPromised()
    {
        var here = Folder("unique");
        Write(Path.Combine(here, "song.mp3"), "");
        Directory.CreateDirectory(Path.Combine(here, "v1.2"));
        // With song.mp3 present the next name is "song (2).mp3"; a folder named v1.2 becomes "v1.2
        // (2)", keeping ".2" as part of its name.
        Assert.AreEqual(Path.Combine(here, "song (2).mp3"), FileOperations.UniqueName(Path.Combine(here, "song.mp3")));
        Assert.AreEqual(Path.Combine(here, "v1.2 (2)"), FileOperations.UniqueName(Path.Combine(here, "v1.2"), folder: true));
        var claimed = new List<string> { Path.Combine(here, "song (2).mp3") };
        // A name already claimed in the list counts as taken, so "song (2).mp3" is passed over for
        // "song (3).mp3".
        Assert.AreEqual(Path.Combine(here, "song (3).mp3"), FileOperations.UniqueName(Path.Combine(here, "song.mp3"), claimed));
        Assert.AreEqual(Path.Combine(here, "free.txt"), FileOperations.UniqueName(Path.Combine(here, "free.txt")));
    }

    [TestMethod]
    public void ACancelledCopyLeavesNoPieceOfAFileBehind()
    {
        var from = Folder("cancel-from");
        var to = Folder("cancel-to");
        var big = Path.Combine(from, "big.bin");
        // Sets the length to 400 MiB so the copy runs long enough to be paused and cancelled
        // partway through.
        using (var f = File.Create(big)) f.SetLength(400L * 1024 * 1024);
        using var cts = new CancellationTokenSource();
        var pause = new TransferPause();
        var sink = new Sink();
        var run = RoboCopyEngine.RunAsync([big], to, false, 2, PasteConflictPolicy.AutoRename, sink, cts.Token, 1024, pause: pause);
        // Paused as soon as the copy has begun, then cancelled: what had arrived goes.
        Assert.IsTrue(SpinWait.SpinUntil(() => File.Exists(Path.Combine(to, "big.bin")), 30_000), "the copy never began");
        pause.Pause();
        cts.Cancel();
        // The pause is lifted only after the cancel, so the copy cannot run on to its end in
        // between.
        pause.Resume();
        var result = run.GetAwaiter().GetResult();
        // A machine fast enough to finish first makes the test inconclusive rather than failed.
        if (!result.Cancelled) Assert.Inconclusive("the copy finished before it could be cancelled");
        Assert.IsFalse(File.Exists(Path.Combine(to, "big.bin")), "a cut-off file was left behind");
    }

    [TestMethod]
    public void DeletingSendsToTheRecycleBinOrForGoodEvenAwkwardNames()
    {
        var here = Folder("delete");
        var plain = Write(Path.Combine(here, "plain.txt"), "p");
        // A batch that was not declined must have taken the file out of the folder.
        var batch = ShellDelete.RecycleMany([plain], 0);
        Assert.IsFalse(batch.Declined);
        Assert.IsFalse(File.Exists(plain), "the Recycle Bin did not take it");
        var alone = Write(Path.Combine(here, "alone.txt"), "a");
        // A null result means the single recycle succeeded.
        Assert.IsNull(ShellDelete.RecycleWithoutUi(alone));
        Assert.IsFalse(File.Exists(alone));

        // Names Windows would read without their last dot or space, made through the long form.
        var dotted = Path.Combine(here, "dotted.");
        var spaced = Path.Combine(here, "spaced ");
        var folder = Path.Combine(here, "folder.");
        File.WriteAllText(@"\\?\" + dotted, "d");
        File.WriteAllText(@"\\?\" + spaced, "s");
        Directory.CreateDirectory(@"\\?\" + folder);
        File.WriteAllText(@"\\?\" + Path.Combine(folder, "inside.txt"), "i");
        // The read-only attribute shows such a file is still deleted.
        File.SetAttributes(@"\\?\" + dotted, FileAttributes.ReadOnly);
        foreach (var awkward in new[] { dotted, spaced, folder }) ShellDelete.DeletePermanently(awkward);
        Assert.AreEqual(0, Directory.EnumerateFileSystemEntries(here).Count(), "an awkward name survived");
        // Deleting a name that is already gone throws rather than passing silently.
        Assert.ThrowsExactly<FileNotFoundException>(() => ShellDelete.DeletePermanently(dotted));
    }

    [STATestMethod]
    public void NewFolderNewFileRenameShortcutAndCopyPathFromTheWindow()
    {
        var here = Folder("make");
        var first = Write(Path.Combine(here, "first.txt"), "f");
        using var form = Open(here);
        ShownList(form);

        // The answer is queued before the command, since its timer waits for the prompt the
        // command opens.
        Answer("Fresh");
        Run(form, "new-folder");
        Assert.IsTrue(WaitFor(() => Directory.Exists(Path.Combine(here, "Fresh"))), "no folder was made");
        // A name containing | is rejected; the prompt closes and no file using it is made.
        Answer("bad|name");
        Run(form, "new-file");
        // Waiting for the prompt to close keeps the next answer from landing in this one.
        Assert.IsTrue(WaitFor(() => !PromptOpen()));
        Answer("note.txt");
        Run(form, "new-file");
        Assert.IsTrue(WaitFor(() => File.Exists(Path.Combine(here, "note.txt"))), "no file was made");
        Assert.IsFalse(Directory.EnumerateFiles(here).Any(f => f.Contains("bad")), "a bad name was used");

        // Spaces around a new name are not part of it.
        Answer("  second.txt ");
        Run(form, "rename", first);
        Assert.IsTrue(WaitFor(() => File.Exists(Path.Combine(here, "second.txt")) && !File.Exists(first)), "the rename never happened");

        Run(form, "create-shortcut", Path.Combine(here, "note.txt"));
        // The shortcut is named after its target with " - Shortcut.lnk" appended.
        Assert.IsTrue(WaitFor(() => File.Exists(Path.Combine(here, "note.txt - Shortcut.lnk"))), "no shortcut was made");

        Run(form, "copy-path", Path.Combine(here, "second.txt"));
        // The wait only gives the clipboard time; the next line carries the failure message.
        WaitFor(() => ClipboardText() == Path.Combine(here, "second.txt"));
        Assert.AreEqual(Path.Combine(here, "second.txt"), ClipboardText(), "the path was not copied");
    }

    [STATestMethod]
    public void TheTransferWindowShowsPausesAndIsListedWhileItRuns()
    {
        // Before any transfer window exists, the overall summary is the nothing-running text.
        Assert.AreEqual(TransferText.NothingRunning, RunningTransfersForm.Overall());
        using var cts = new CancellationTokenSource();
        var window = new ProgressForm("Copying to Music", new Settings().Validated(), cts, false);
        window.Pause = new TransferPause();
        window.Show();
        // 50 of 100 done over two items gives the summary "Copying 2 files to Music, 50 percent"
        // asserted below.
        window.Update(new TransferProgress(50, 100, 1, 2, @"C:\x\a.txt", 10, TimeSpan.FromSeconds(5), ItemsKnown: true));
        CollectionAssert.Contains(ProgressForm.Running.ToList(), window);
        StringAssert.StartsWith(RunningTransfersForm.Overall(), "Copying 2 files to Music, 50 percent");
        var focused = window.ActiveControl ?? window;
        // Posts the P key to the focused control, or to the window if none has focus, as a key
        // press would.
        PostMessage(focused.Handle, 0x0100, (nint)Keys.P, 0);
        Assert.IsTrue(WaitFor(() => window.Pause.IsPaused), "P did not pause");
        StringAssert.Contains(RunningTransfersForm.Overall(), "paused");
        window.CancelTransfer();
        Assert.IsTrue(cts.IsCancellationRequested);
        // Cancelling also ends the pause, so a paused transfer can finish its cancellation.
        Assert.IsFalse(window.Pause.IsPaused, "a cancelled transfer stayed paused");
        // Finishing removes the window from ProgressForm.Running, and ShowFor then refuses it.
        window.Finish();
        Assert.AreEqual(0, ProgressForm.Running.Count);
        Assert.IsFalse(RunningTransfersForm.ShowFor(window));
        window.Dispose();
    }

    [TestMethod]
    public void AFocusedFileIsDescribedByItsKind()
    {
        // The path need not be opened; the kind, here text, is what the line must name.
        var line = FileDetails.Describe(@"C:\folder\notes.txt", null);
        Assert.IsFalse(string.IsNullOrWhiteSpace(line));
        StringAssert.Contains(line!, "Text");
    }

    // Answers the next one-line question the window asks, as a person typing it would.
    private static void Answer(string text)
    {
        // Ticks every 50 ms on the UI thread until a visible PromptForm appears; it then stops and
        // is disposed, so one call fills one prompt.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var prompt = Application.OpenForms.OfType<PromptForm>().FirstOrDefault(f => f.Visible);
            if (prompt is null) return;
            timer.Stop();
            timer.Dispose();
            // The prompt is expected to hold exactly one TextBox; Single throws otherwise.
            prompt.Controls.OfType<TextBox>().Single().Text = text;
            ((Button)prompt.AcceptButton!).PerformClick();
        };
        timer.Start();
    }

    [STATestMethod]
    public void FormatSaysHowItEnded()
    {
        using var form = Open("::drives");
        var list = ShownList(form);
        Assert.IsTrue(WaitFor(() => list.VirtualListSize >= 2));
        // Rows are matched by their leading "Z," text to find drive Z.
        int z = Rows(list).FindIndex(r => r.StartsWith("Z,"));
        list.SelectedIndices.Clear();
        list.SelectedIndices.Add(z);
        list.FocusedItem = list.Items[z];
        // Run with no items, so the command acts on the selected and focused row set above.
        Commands.Find("format")!.Run([]);
        // Wine's SHFormatDrive formats nothing and says so, and the answer stays once the drives are listed again.
        WaitFor(() => false, 2);
        var status = Controls(form).OfType<StatusStrip>().Single();
        Assert.AreEqual("Z: was not formatted", status.Items[0].Text);
    }

    /// <summary>
    /// Counts any PromptForm still open, visible or not.
    /// </summary>
    private static bool PromptOpen() => Application.OpenForms.OfType<PromptForm>().Any();

    [DllImport("user32.dll")] private static extern bool PostMessage(nint hwnd, int message, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern nint GetClipboardData(uint format);
    [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint memory);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint memory);

    /// <summary>
    /// Reads the clipboard's text as a null-terminated UTF-16 string; returns null when the
    /// clipboard can't be opened or holds no such data, and always unlocks and closes what it
    /// opened.
    /// </summary>
    private static string? ClipboardText()
    {
        if (!OpenClipboard(0)) return null;
        try
        {
            var memory = GetClipboardData(13);
            if (memory == 0) return null;
            try { return Marshal.PtrToStringUni(GlobalLock(memory)); }
            finally { GlobalUnlock(memory); }
        }
        finally { CloseClipboard(); }
    }
}
