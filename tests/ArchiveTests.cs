/*
 * These tests drive the archive code the way the file window does: they build throwaway folders,
 * pack them into archives, then browse, extract, identify and test those archives. The Compress
 * and Extract helpers block on the async engine, so each test runs as a straight sequence of
 * steps. Progress goes to a Sink that discards it. Password prompts and per-folder extraction
 * turns are process-wide static state, so the tests that change them put them back afterwards.
 */
using System.IO.Compression;
using static ExplorerNative.Tests.StartTests;

namespace ExplorerNative.Tests;

/// <summary>Archives browsed, made, extracted and tested, as the window does it.</summary>
[TestClass]
public sealed class ArchiveTests
{
    /// <summary>
    /// Receives progress reports and throws them away, so the engine calls can run without a window
    /// to update.
    /// </summary>
    private sealed class Sink : IProgress<TransferProgress>
    {
        public void Report(TransferProgress value) { }
    }

    // "note.txt" holding "secret text", zipped with the password "secret".
    private const string LockedZip =
        "UEsDBAoACQAAANyOjV3aiUmbGAAAAAwAAAAIABwAbm90ZS50eHRVVAkAA/DbHmvw2x5rdXgLAAEEAAAAAAQAAAAA9B5qrTY6JV6qMHRz4DOQVnBL4skD/TpKUEsHCNqJSZsYAAAADAAAAFBLAQIeAwoACQAAANyOjV3aiUmbGAAAAAwAAAAIABgAAAAAAAEAAACkgQAAAABub3RlLnR4dFVUBQAD8Nsea3V4CwABBAAAAAAEAAAAAFBLBQYAAAAAAQABAE4AAABqAAAAAAA=";

    /// <summary>
    /// Each call makes a new, uniquely named temporary folder whose name starts with the given
    /// text, so tests never see one another's files.
    /// </summary>
    private static string Folder(string name) => Directory.CreateTempSubdirectory(name).FullName;

    // A folder "docs" with a file and a subfolder, and a loose file, to pack.
    private static string[] Makings(string here)
    {
        // Creating "docs/sub" also creates "docs", so both folders exist before any file is
        // written.
        Directory.CreateDirectory(Path.Combine(here, "docs", "sub"));
        File.WriteAllText(Path.Combine(here, "docs", "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(here, "docs", "sub", "b.txt"), "beta");
        // Writes 3000 numbers joined by spaces, and the numbers change from one to the next. The
        // text stays a few kilobytes long after compression, so the damaged-archive test can spoil
        // bytes inside its compressed data.
        File.WriteAllText(Path.Combine(here, "loose.txt"), string.Join(' ', Enumerable.Range(0, 3000).Select(i => i * 7919 % 10007)));
        // Only the two top-level items are returned. Packing "docs" has to bring in "a.txt", "sub"
        // and "b.txt" on its own.
        return [Path.Combine(here, "docs"), Path.Combine(here, "loose.txt")];
    }

    /// <summary>
    /// The format is chosen from the archive's file name, for example "pack.tar.gz" gives tar.gz.
    /// FromName returns null for an unknown extension, so every archive name passed here must end
    /// in a known one.
    /// </summary>
    private static ArchiveResult Compress(string[] paths, string archive) =>
        ArchiveEngine.CompressAsync(paths, archive, ArchiveFormats.FromName(archive)!, ArchiveLevel.Balanced, 2, new Sink(),
            CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Whenever the policy asks, the conflict callback returns the same answer, so one call tests
    /// one choice applied to every collision.
    /// </summary>
    private static ArchiveResult Extract(string archive, string into, PasteConflictPolicy policy,
        FileOperations.ConflictChoice answer = FileOperations.ConflictChoice.Cancel) =>
        ArchiveEngine.ExtractAsync(archive, into, policy, _ => answer, 2, new Sink(), CancellationToken.None).GetAwaiter().GetResult();

    [TestMethod]
    public void AnArchiveBrowsesAsAFolderAndItsMembersComeOut()
    {
        var here = Folder("browse");
        var zip = Path.Combine(here, "pack.zip");
        // The archive holds "docs" (containing a.txt and sub/b.txt) and "loose.txt".
        Compress(Makings(here), zip);
        // As Enter on the archive reads it, and the folder view lists it.
        var listing = ArchiveBrowser.Open(zip, new Sink(), CancellationToken.None);
        // Children("") gives the archive's top level, and Children("docs") gives what is directly
        // inside docs, not deeper entries.
        CollectionAssert.AreEquivalent(new[] { "docs", "loose.txt" }, listing.Children("").Select(n => n.Name).ToList());
        CollectionAssert.AreEquivalent(new[] { "sub", "a.txt" }, listing.Children("docs").Select(n => n.Name).ToList());
        // The tuple is bytes, files and folders under docs: "alpha" is 5 bytes and "beta" is 4, so
        // 9 bytes in 2 files, plus the one folder "sub".
        Assert.AreEqual((9L, 2, 1), listing.Measure("docs"));
        // The path shown for a place inside the archive is the archive's own path with the inner
        // parts added as if they were folders. InnerPathOf turns that back into the
        // slash-separated inner path.
        var shown = ArchiveBrowser.VirtualPath(zip, "docs/sub");
        Assert.AreEqual(Path.Combine(zip, "docs", "sub"), shown);
        Assert.AreEqual("docs/sub", ArchiveBrowser.InnerPathOf(zip, shown));
        // The archive path itself maps to the empty inner path, which is the archive's root.
        Assert.AreEqual("", ArchiveBrowser.InnerPathOf(zip, zip));
        // A path that is not the archive or inside it gives null.
        Assert.IsNull(ArchiveBrowser.InnerPathOf(zip, here));

        // Enter on a member extracts it to be opened; Ctrl+C extracts the chosen ones afresh.
        var opened = ArchiveBrowser.ExtractOne(listing, "docs/a.txt", new Sink(), CancellationToken.None);
        // ExtractOne returns the path of the extracted copy on disk, so the test can read it as an
        // ordinary file.
        Assert.AreEqual("alpha", File.ReadAllText(opened));
        var errors = new List<string>();
        var folder = ArchiveBrowser.NewCacheFolder("copy");
        // A selected folder brings its contents along. Only the top-level extracted paths are
        // returned, and any problems go into the errors list instead of being thrown.
        var arrived = ArchiveBrowser.ExtractSelection(listing, ["docs/sub", "docs/a.txt"], folder, new Sink(), errors, CancellationToken.None);
        CollectionAssert.AreEquivalent(new[] { Path.Combine(folder, "sub"), Path.Combine(folder, "a.txt") }, arrived);
        Assert.AreEqual("beta", File.ReadAllText(Path.Combine(folder, "sub", "b.txt")));
        Assert.AreEqual(0, errors.Count, string.Join("; ", errors));
        // Putting the paths on the clipboard as a copy (move: false) has to read back as not cut,
        // with the same paths in the same order.
        Assert.IsTrue(ClipboardInterop.SetFiles(arrived.ToArray(), move: false));
        Assert.IsTrue(ClipboardInterop.TryGetFiles(out var held, out var cut) && !cut);
        CollectionAssert.AreEqual(arrived, held);
    }

    [TestMethod]
    public void EachWritableFormatRoundTrips()
    {
        var here = Folder("formats");
        var paths = Makings(here);
        // These formats hold a whole tree. Each one is packed, identified by content, and
        // extracted into its own folder.
        foreach (var id in new[] { "zip", "7z", "tar", "tar.gz", "tar.bz2", "tar.xz", "tar.zst" })
        {
            var format = ArchiveFormats.ById(id)!;
            var archive = Path.Combine(here, "pack" + format.Extension);
            var made = Compress(paths, archive);
            Assert.IsFalse(made.Cancelled, id);
            Assert.AreEqual(0, made.Failed, id + ": " + string.Join("; ", made.Errors));
            // Identify works from the file's content, so this checks that what was written really
            // is the format named by the extension.
            Assert.AreEqual(format.Id, ArchiveFormats.Identify(archive)?.Id, id);
            var into = Path.Combine(here, "out-" + id);
            var result = Extract(archive, into, PasteConflictPolicy.AutoRename);
            Assert.AreEqual(0, result.Failed, id + ": " + string.Join("; ", result.Errors));
            Assert.AreEqual("beta", File.ReadAllText(Path.Combine(into, "docs", "sub", "b.txt")), id);
            Assert.AreEqual(File.ReadAllText(paths[1]), File.ReadAllText(Path.Combine(into, "loose.txt")), id);
            // Extraction works in a staging folder whose name starts with ".extracting". None may
            // be left in the target once it is done.
            Assert.IsFalse(Directory.EnumerateDirectories(into).Any(d => Path.GetFileName(d).StartsWith(".extracting")), id + " left its staging folder");
        }
        // These formats compress a single stream, so each packs just the loose file. Extraction
        // names the output after the archive name minus its suffix, so "loose.txt.gz" gives
        // "loose.txt".
        foreach (var id in new[] { "gz", "bz2", "xz", "zst" })
        {
            var archive = Path.Combine(here, "loose.txt." + id);
            Assert.AreEqual(0, Compress([paths[1]], archive).Failed, id);
            var into = Path.Combine(here, "single-" + id);
            Extract(archive, into, PasteConflictPolicy.AutoRename);
            Assert.AreEqual(File.ReadAllText(paths[1]), File.ReadAllText(Path.Combine(into, "loose.txt")), id);
        }
    }

    [TestMethod]
    public void ExtractingOverWhatIsThereFollowsTheConflictChoice()
    {
        var here = Folder("extract-conflicts");
        var zip = Path.Combine(here, "pack.zip");
        Compress(Makings(here), zip);
        var into = Path.Combine(here, "into");
        // The target already has a "docs" folder holding "a.txt" and a top-level "loose.txt", so
        // both top-level items of the archive collide.
        Directory.CreateDirectory(Path.Combine(into, "docs"));
        File.WriteAllText(Path.Combine(into, "docs", "a.txt"), "mine");
        File.WriteAllText(Path.Combine(into, "loose.txt"), "mine");

        // With Skip, both colliding top-level items are skipped whole. That makes 2 skips, and
        // "docs/sub/b.txt" does not arrive even though nothing was in its way.
        var skipped = Extract(zip, into, PasteConflictPolicy.Skip);
        Assert.AreEqual(2, skipped.Collisions.SkippedCount);
        Assert.IsFalse(File.Exists(Path.Combine(into, "docs", "sub", "b.txt")));

        // FillGaps merges into the existing "docs": a.txt is kept as "mine" and the missing
        // sub/b.txt is added. The loose file is kept as well, and the result counts one skip.
        var gaps = Extract(zip, into, PasteConflictPolicy.Ask, FileOperations.ConflictChoice.FillGaps);
        Assert.AreEqual("mine", File.ReadAllText(Path.Combine(into, "docs", "a.txt")));
        Assert.AreEqual("beta", File.ReadAllText(Path.Combine(into, "docs", "sub", "b.txt")));
        Assert.AreEqual("mine", File.ReadAllText(Path.Combine(into, "loose.txt")));
        Assert.AreEqual(1, gaps.Collisions.SkippedCount);

        // AutoRename puts each colliding top-level item beside the existing one under the next
        // free numbered name, "docs (2)" and "loose (2).txt".
        Extract(zip, into, PasteConflictPolicy.AutoRename);
        Assert.IsTrue(File.Exists(Path.Combine(into, "loose (2).txt")) && Directory.Exists(Path.Combine(into, "docs (2)")));

        // Overwrite replaces the two colliding items, so a.txt is "alpha" again and the loose file
        // holds the generated numbers. The result counts 2 overwrites.
        var replaced = Extract(zip, into, PasteConflictPolicy.Overwrite);
        Assert.AreEqual("alpha", File.ReadAllText(Path.Combine(into, "docs", "a.txt")));
        Assert.AreNotEqual("mine", File.ReadAllText(Path.Combine(into, "loose.txt")));
        Assert.AreEqual(2, replaced.Collisions.OverwrittenCount);

        // Answering Cancel when asked ends the whole extraction as cancelled.
        var cancelled = Extract(zip, into, PasteConflictPolicy.Ask, FileOperations.ConflictChoice.Cancel);
        Assert.IsTrue(cancelled.Cancelled);
    }

    [TestMethod]
    public void FormatsAreKnownByNameAndByContent()
    {
        // A two-part extension such as ".tar.gz" is recognised from a full path. The short form
        // "TGZ" maps to the same id regardless of case.
        Assert.AreEqual("tar.gz", ArchiveFormats.FromName(@"C:\x\photos.tar.gz")!.Id);
        Assert.AreEqual("tar.gz", ArchiveFormats.FromName("photos.TGZ")!.Id);
        // "notes.txt.gz" is plain gz, not tar, because the part before ".gz" is not "tar". A name
        // with no archive extension gives null.
        Assert.AreEqual("gz", ArchiveFormats.FromName("notes.txt.gz")!.Id);
        Assert.IsNull(ArchiveFormats.FromName("notes.txt"));
        // BaseName strips the whole archive extension: both parts for "photos.tar.gz", only ".gz"
        // for "notes.txt.gz".
        Assert.AreEqual("photos", ArchiveFormats.BaseName(@"C:\x\photos.tar.gz"));
        Assert.AreEqual("notes.txt", ArchiveFormats.BaseName("notes.txt.gz"));

        var here = Folder("identify");
        var disguised = Path.Combine(here, "really-a-zip.dat");
        // An empty zip with one entry, saved under a ".dat" name, so only its content can reveal
        // that it is a zip.
        using (var zip = ZipFile.Open(disguised, ZipArchiveMode.Create)) zip.CreateEntry("x.txt");
        Assert.AreEqual("zip", ArchiveFormats.Identify(disguised)!.Id);
        var gz = Path.Combine(here, "plain.gz");
        using (var g = new GZipStream(File.Create(gz), System.IO.Compression.CompressionLevel.Fastest)) g.Write("hello"u8);
        Assert.AreEqual("gz", ArchiveFormats.Identify(gz)!.Id);
        var tgz = Path.Combine(here, "plain.tar.gz");
        // The same gzip bytes under a ".tar.gz" name are identified as tar.gz, so the name decides
        // between formats that share the gzip content.
        File.Copy(gz, tgz);
        Assert.AreEqual("tar.gz", ArchiveFormats.Identify(tgz)!.Id);
        // A ".zip" name over plain text gives null: the name alone is not enough when the content
        // does not match.
        var text = Path.Combine(here, "text.zip");
        File.WriteAllText(text, "not an archive");
        Assert.IsNull(ArchiveFormats.Identify(text));
    }

    [TestMethod]
    public void HostileNamesNeverLandOutsideTheFolder()
    {
        // Normalise turns backslashes into slashes, drops "." segments and empty segments from
        // doubled separators, and trims a trailing separator. For example, ".\a\\./b\" gives
        // "a/b".
        Assert.AreEqual("a/b", ExtractionRules.Normalise(@".\a\\./b\"));
        // A drive prefix is dropped, and a leading slash is removed while ".." is kept. Rejecting
        // ".." is left to SafeTarget.
        Assert.AreEqual("Windows/x", ExtractionRules.Normalise("C:/Windows/x"));
        Assert.AreEqual("../evil", ExtractionRules.Normalise("/../evil"));

        var root = Folder("fence");
        // A name that stays inside the root comes back as the full path under it.
        Assert.AreEqual(Path.Combine(root, "a", "b.txt"), ArchiveEngine.SafeTarget(root, "a/b.txt", out _));
        foreach (var outside in new[] { "../evil.txt", "a/../../evil.txt", @"..\..\evil.txt" })
        {
            // For names that climb out of the root, the result is null but the out target is still
            // set. That marks them as unsafe instead of merely unstorable.
            Assert.IsNull(ArchiveEngine.SafeTarget(root, outside, out var target), outside);
            Assert.IsNotNull(target, outside + " should count as unsafe");
        }
        // Reserved device names, stream colons, trailing dots and wildcard characters can't be
        // stored on Windows, so SafeTarget gives null for each.
        foreach (var unstorable in new[] { "a/con.txt", "bad:stream", "trailing.", "what?.txt" })
            Assert.IsNull(ArchiveEngine.SafeTarget(root, unstorable, out _), unstorable);
        // "a/.." resolves to the root itself. It yields no target at all, so it is neither an item
        // nor counted as unsafe.
        Assert.IsNull(ArchiveEngine.SafeTarget(root, "a/..", out var nothing));
        Assert.IsNull(nothing, "a name that is the folder itself is no item");

        // A tar naming a file outside is listed without it and extracts without it.
        var tar = Path.Combine(root, "evil.tar");
        using (var writer = new System.Formats.Tar.TarWriter(File.Create(tar)))
        {
            // The first entry's name points one level above wherever the archive is extracted.
            writer.WriteEntry(new System.Formats.Tar.PaxTarEntry(System.Formats.Tar.TarEntryType.RegularFile, "../escaped.txt") { DataStream = new MemoryStream("x"u8.ToArray()) });
            writer.WriteEntry(new System.Formats.Tar.PaxTarEntry(System.Formats.Tar.TarEntryType.RegularFile, "fine.txt") { DataStream = new MemoryStream("y"u8.ToArray()) });
        }
        var listing = ArchiveBrowser.Open(tar, new Sink(), CancellationToken.None);
        // Opening the listing drops the escaping entry and counts it as unsafe, so only "fine.txt"
        // is listed.
        Assert.AreEqual(1, listing.Unsafe);
        Assert.AreEqual(1, listing.Count);
        // Extracting two levels down means "../escaped.txt" would land in root/inner, which is the
        // place the next check looks.
        var into = Path.Combine(root, "inner", "into");
        var result = Extract(tar, into, PasteConflictPolicy.AutoRename);
        Assert.IsTrue(File.Exists(Path.Combine(into, "fine.txt")));
        Assert.IsFalse(File.Exists(Path.Combine(root, "inner", "escaped.txt")), "a name left the folder");
        // The escaping entry is counted as one failure while the safe one is written.
        Assert.AreEqual(1, result.Failed);
    }

    [TestMethod]
    public void ADamagedArchiveIsFoundOut()
    {
        var here = Folder("damaged");
        var zip = Path.Combine(here, "pack.zip");
        Compress(Makings(here), zip);
        // An untouched archive must pass, and its Sentence is shown if it does not.
        var fine = ArchiveTester.Test(zip, new Sink(), CancellationToken.None);
        Assert.IsTrue(fine.Fine, fine.Sentence);

        // Some of the last file's compressed bytes are spoiled; the archive's own lists are not.
        var bytes = File.ReadAllBytes(zip);
        var at = System.Text.Encoding.ASCII.GetBytes("loose.txt");
        // The first match of "loose.txt" is the name in the file's local header, which comes just
        // before its compressed data. Starting 200 bytes past that name lands inside the data, not
        // in the central directory.
        var start = bytes.AsSpan().IndexOf(at) + at.Length + 200;
        // Each of 20 bytes is XORed with a fixed value, so every one of them changes while the
        // file keeps its length.
        for (int i = 0; i < 20; i++) bytes[start + i] ^= 0x5A;
        File.WriteAllBytes(zip, bytes);
        var bad = ArchiveTester.Test(zip, new Sink(), CancellationToken.None);
        Assert.IsFalse(bad.Fine);
        // ReadToEnd is true because the archive could still be walked to its end. The damage shows
        // up only as a bad member named in Bad.
        Assert.IsTrue(bad.ReadToEnd);
        CollectionAssert.Contains(bad.Bad.ToList(), "loose.txt");

        var other = Folder("truncated");
        var tgz = Path.Combine(other, "pack.tar.gz");
        Compress(Makings(other), tgz);
        var whole = File.ReadAllBytes(tgz);
        // The range keeps only the first half of the bytes, so the compressed stream ends early.
        File.WriteAllBytes(tgz, whole[..(whole.Length / 2)]);
        var cut = ArchiveTester.Test(tgz, new Sink(), CancellationToken.None);
        Assert.IsFalse(cut.Fine);
        // A truncated stream can't be read to its end, and the summary sentence has to call the
        // archive damaged.
        Assert.IsFalse(cut.ReadToEnd);
        StringAssert.Contains(cut.Sentence, "damaged");
    }

    [TestMethod]
    public void ALockedArchiveAsksAgainAfterAWrongPassword()
    {
        var here = Folder("locked");
        var zip = Path.Combine(here, "locked.zip");
        File.WriteAllBytes(zip, Convert.FromBase64String(LockedZip));
        var asked = new List<bool>();
        // The asker and remembered passwords are static. The old asker is saved and restored in
        // the finally block, and passwords are forgotten so an earlier test's answer can't skip
        // the question.
        var before = ArchivePasswords.Asker;
        ArchivePasswords.ForgetAll();
        // The second argument says whether this is a repeat question. The first answer is wrong
        // and the second is right, so the flags recorded should be false, then true.
        ArchivePasswords.Asker = (_, again) => { asked.Add(again); return asked.Count == 1 ? "wrong" : "secret"; };
        try
        {
            var result = Extract(zip, Path.Combine(here, "out"), PasteConflictPolicy.AutoRename);
            Assert.AreEqual(0, result.Failed, string.Join("; ", result.Errors));
            Assert.AreEqual("secret text\n", File.ReadAllText(Path.Combine(here, "out", "note.txt")));
            CollectionAssert.AreEqual(new[] { false, true }, asked, "the second question should say the first answer was wrong");

            ArchivePasswords.ForgetAll();
            // An asker that returns null means the user declined. Extraction then throws Declined
            // instead of reporting a failed file.
            ArchivePasswords.Asker = (_, _) => null!;
            Assert.ThrowsExactly<ArchivePasswords.Declined>(() => Extract(zip, Path.Combine(here, "declined"), PasteConflictPolicy.AutoRename));
        }
        finally
        {
            ArchivePasswords.Asker = before;
            ArchivePasswords.ForgetAll();
        }
    }

    [TestMethod]
    public void ExtractionsIntoOneFolderTakeTurnsOnLongRunningThreads()
    {
        var folder = Folder("turns");
        // inside counts the jobs running right now, and most records the highest count seen. If
        // the turns work, most stays at 1.
        var inside = 0;
        var most = 0;
        var pooled = false;
        // Each call queues a job for the same folder. The job sleeps 100 milliseconds so that
        // overlap would be seen if InTurn let two run at once.
        Task<int> One() => ExtractTurns.InTurn(folder, () => ArchiveWorkers.RunLong(() =>
        {
            // Set if any job ran on a thread-pool thread. RunLong is expected to use a dedicated
            // thread instead.
            pooled |= Thread.CurrentThread.IsThreadPoolThread;
            var now = Interlocked.Increment(ref inside);
            most = Math.Max(most, now);
            Thread.Sleep(100);
            Interlocked.Decrement(ref inside);
            return now;
        }), CancellationToken.None);
        // Started from the pool, so no window's context is waited on while this thread waits.
        Task.Run(() => Task.WhenAll(One(), One(), One())).GetAwaiter().GetResult();
        Assert.AreEqual(1, most, "two extractions into one folder ran at once");
        Assert.IsFalse(pooled, "long work ran on a pool thread");
    }
}
