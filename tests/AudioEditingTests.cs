/*
 * These tests cover the audio side of the program: batch conversion between formats, resolving
 * output clashes, reading and writing tags, the keyboard-driven audio editor and its save path,
 * and the song properties window. Test audio comes from the Wav helper, which writes a tone with a
 * fixed set of tags, so the tests can check that titles, years and track numbers survive each
 * step. Conversion runs as a chain the tests call in order: Gather, NotAlready, Plan, Resolve,
 * then RunAsync. The form tests press keys by calling the form's ProcessCmdKey through reflection
 * and read results from the form's single ListBox.
 */
using System.Reflection;

namespace ExplorerNative.Tests;

[TestClass]
public sealed class AudioEditingTests
{
    /// <summary>
    /// Every generated WAV carries these tags. Later checks expect Title "A Title", Artist "First;
    /// Second", year 1999 and track 7 to come back out.
    /// </summary>
    private static readonly AudioTagSet Tags = new("A Title", "First; Second", "An Album", "The Band", "Jazz", 1999, 7, "Someone");

    /// <summary>
    /// Writes a 16-bit WAV of a tone with the given rate, channel count and length, and returns its
    /// path.
    /// </summary>
    private static string Wav(string folder, string name, int rate, int channels, double seconds)
    {
        var path = Path.Combine(folder, name);
        using var encoder = new WavEncoder(path, rate, channels, 16, Tags);
        var samples = AudioPlaybackTests.Tone(rate, channels, seconds);
        // The sample array is interleaved, so the frame count is its length divided by the channel
        // count. For example, 1.5 s of stereo at 44100 Hz is 132300 frames in 264600 floats.
        encoder.Write(samples, samples.Length / channels);
        encoder.Finish();
        return path;
    }

    private static double Seconds(string path, out int rate)
    {
        // Open returns null with a reason when it can't decode. The reason goes into the test
        // failure.
        using var decoder = TrackDecoder.Open(path, null, 0, 0, out var why) ?? throw new AssertFailedException(path + ": " + why);
        // Waits up to 30 seconds on the decoder before reading its sample rate and duration.
        TrackDecoder.WaitForExactSeek(decoder, TimeSpan.FromSeconds(30));
        rate = decoder.SampleRate;
        return decoder.Duration;
    }


    [TestMethod]
    public void ConvertingAFolderWritesEachFormatWithItsTags()
    {
        // Three target formats. For each, a fresh folder holds two top-level WAVs with different
        // rates and channel counts, a third WAV in a subfolder, and a text file that is not audio.
        foreach (var id in new[] { "flac", "opus-96", "wav-16" })
        {
            var folder = Directory.CreateTempSubdirectory("convert").FullName;
            Wav(folder, "one.wav", 44100, 2, 1.5);
            Wav(folder, "two.wav", 22050, 1, 1);
            Directory.CreateDirectory(Path.Combine(folder, "inner"));
            Wav(Path.Combine(folder, "inner"), "three.wav", 44100, 2, 1);
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not audio");
            var choice = AudioFormats.ById(id);
            // The second argument takes in subfolders for flac and opus, but not for wav-16.
            var files = AudioConverter.Gather([folder], id != "wav-16", null, CancellationToken.None, null);
            // Files already in the chosen format are removed from the list and counted in already.
            var left = AudioConverter.NotAlready(files, choice, out int already);
            var plan = AudioConverter.Plan(left, choice, null);
            // Clashes are answered by renaming, so no existing file is replaced.
            var jobs = AudioConverter.Resolve(plan, FileOperations.ConflictChoice.Rename, out int skipped, null);
            var result = AudioConverter.RunAsync(jobs, choice, new Progress<TransferProgress>(), CancellationToken.None, 0, null, false).Result;
            Assert.AreEqual(0, result.Failures.Count, id + ": " + string.Join("; ", result.Failures.Select(f => f.Name + " " + f.Reason)));
            if (id == "wav-16")
            {
                // Without subfolders, only the two at the top; each is WAV already, so nothing is done.
                Assert.AreEqual(2, already);
                Assert.AreEqual(0, result.Converted);
                continue;
            }
            // All three WAVs are converted, and the text file is ignored.
            Assert.AreEqual(3, result.Converted, id);
            foreach (var written in result.Written)
            {
                Assert.AreEqual(choice.Extension, Path.GetExtension(written));
                double seconds = Seconds(written, out int rate);
                // Only "one.wav" was 1.5 s; the others were 1 s. The length is allowed 0.03 s of
                // difference.
                double expected = written.Contains("one") ? 1.5 : 1;
                Assert.AreEqual(expected, seconds, 0.03, written);
                // Opus output is always 48000 Hz. FLAC keeps each source's rate: 22050 for "two",
                // 44100 for the rest.
                Assert.AreEqual(id == "opus-96" ? 48000 : written.Contains("two") ? 22050 : 44100, rate, written);
                var tags = AudioTags.ReadTagSet(written);
                Assert.AreEqual("A Title", tags.Title, written);
                Assert.AreEqual(1999u, tags.Year, written);
                Assert.AreEqual(7u, tags.Track, written);
            }
            // Encoding goes to temporary files whose names contain ".partial". None may be left in
            // any folder once the run ends.
            Assert.IsFalse(Directory.EnumerateFiles(folder, "*.partial*", SearchOption.AllDirectories).Any(), "a temporary file was left");
        }
    }

    [TestMethod]
    public void AFormatWindowsCannotWriteFailsWithTheReason()
    {
        var folder = Directory.CreateTempSubdirectory("mp3").FullName;
        var wav = Wav(folder, "song.wav", 44100, 2, 0.5);
        var choice = AudioFormats.ById("mp3-192");
        // WhyUnavailable returns null when an MP3 encoder is present. The test then has nothing to
        // check and stops.
        if (AudioEncoders.WhyUnavailable(AudioFormatKind.Mp3) is not { } why) return; // this Windows has an MP3 encoder
        var result = AudioConverter.RunAsync([new ConvertJob(wav, Path.ChangeExtension(wav, ".mp3"), 0, false)], choice,
            new Progress<TransferProgress>(), CancellationToken.None, 1, null, false).Result;
        // The failure carries exactly the reason WhyUnavailable gave, and no output or temporary
        // file is left behind.
        Assert.AreEqual(why, result.Failures.Single().Reason);
        Assert.IsFalse(File.Exists(Path.ChangeExtension(wav, ".mp3")));
        Assert.AreEqual(1, Directory.GetFiles(folder).Length, "a partial file was left");
    }

    [TestMethod]
    public void ClashesAreResolvedAsAnswered()
    {
        var folder = Directory.CreateTempSubdirectory("clash").FullName;
        var a = Path.Combine(folder, "a.wav");
        var b = Path.Combine(folder, "b.wav");
        var bAiff = Path.Combine(folder, "b.aiff");
        var c = Path.Combine(folder, "c.wav");
        // The files hold one byte each. Only their names and presence matter to planning.
        foreach (var f in new[] { a, b, bAiff, c }) File.WriteAllBytes(f, [1]);
        File.WriteAllBytes(Path.Combine(folder, "a.flac"), [1]);          // a's target is taken
        Directory.CreateDirectory(Path.Combine(folder, "c.flac"));          // c's target is a folder
        // b.wav and b.aiff both want b.flac, a.flac is already a file, and c.flac is a folder.
        var plan = AudioConverter.Plan([a, b, bAiff, c], AudioFormats.ById("flac"), null);
        CollectionAssert.AreEqual(new[] { a, b, bAiff, c }, plan.Jobs.Select(j => j.Source).ToArray());
        // Plan keeps the sources in order. b.wav is not a clash because it claims b.flac first, so
        // b.aiff is the one that clashes with it.
        CollectionAssert.AreEquivalent(new[] { a, bAiff, c }, plan.Clashing.Select(j => j.Source).ToArray());

        // Skip drops all three clashing jobs, leaving only b.wav's.
        var skip = AudioConverter.Resolve(plan, FileOperations.ConflictChoice.Skip, out int skipped, null);
        Assert.AreEqual(3, skipped);
        Assert.AreEqual(1, skip.Count);

        // Overwrite may replace an existing file only. A name taken by another job in the run, or
        // by a folder, is renamed instead of being replaced.
        var over = AudioConverter.Resolve(plan, FileOperations.ConflictChoice.Overwrite, out skipped, null);
        Assert.AreEqual(0, skipped);
        // The file is replaced; the second source wanting b.flac and the folder named c.flac are not: they get new names.
        Assert.IsTrue(over.Single(j => j.Source == a).Replace);
        Assert.AreEqual(Path.Combine(folder, "b (2).flac"), over.Single(j => j.Source == bAiff).Target);
        Assert.AreEqual(Path.Combine(folder, "c (2).flac"), over.Single(j => j.Source == c).Target);

        // Rename never replaces. a gets the first free numbered name, "a (2).flac".
        var renamed = AudioConverter.Resolve(plan, FileOperations.ConflictChoice.Rename, out _, null);
        Assert.AreEqual(Path.Combine(folder, "a (2).flac"), renamed.Single(j => j.Source == a).Target);
        Assert.IsFalse(renamed.Any(j => j.Replace));

        // A run cut short: a's new file is there, b's is not.
        File.WriteAllBytes(Path.Combine(folder, "a (2).flac"), [1]);
        // Remaining splits the jobs into those whose output already exists and those still to run.
        var (leftToDo, converted) = AudioConverter.Remaining(renamed, null);
        CollectionAssert.AreEquivalent(new[] { a }, converted.Select(j => j.Source).ToArray());
        Assert.AreEqual(3, leftToDo.Count);
        // A replacing job counts as done only when its target is newer than its source.
        File.SetLastWriteTimeUtc(Path.Combine(folder, "a.flac"), DateTime.UtcNow.AddDays(-1));
        // The target a.flac is dated a day back, older than a.wav, so this replacing job does not
        // count as done.
        Assert.AreEqual(0, AudioConverter.Remaining([new ConvertJob(a, Path.Combine(folder, "a.flac"), 0, true)], null).Converted.Count);
    }

    [TestMethod]
    public void TagsGoInAndComeBackOutOfEachContainer()
    {
        var folder = Directory.CreateTempSubdirectory("tags").FullName;
        // One WAV plus copies of bundled MP3, M4A and OGG files. Each test works on copies so the
        // bundled data is not changed.
        var files = new List<string> { Wav(folder, "t.wav", 8000, 1, 0.2) };
        foreach (var name in new[] { "tone.mp3", "tone.m4a", "tone.ogg" })
        {
            var copy = Path.Combine(folder, name);
            File.Copy(AudioPlaybackTests.Data(name), copy);
            files.Add(copy);
        }
        var flac = Path.Combine(folder, "t.flac");
        // A FLAC of 800 silent frames, a tenth of a second at 8000 Hz, with no tags to begin with.
        using (var encoder = new FlacEncoder(flac, 8000, 1, 16, null))
        {
            encoder.Write(new float[800], 800);
            encoder.Finish();
        }
        files.Add(flac);
        var fields = new Dictionary<TagField, string>
        {
            [TagField.Title] = "Ünïcode title", [TagField.Artist] = "One; Two", [TagField.AlbumArtist] = "Band",
            [TagField.Album] = "Record", [TagField.Composer] = "Writer", [TagField.Genre] = "Rock; Pop",
            [TagField.Year] = "2001", [TagField.Track] = "12",
        };
        foreach (var file in files)
        {
            // WriteFields returns null on success and an error message otherwise.
            Assert.IsNull(AudioTags.WriteFields(file, fields), file);
            var back = AudioTags.ReadFields(file);
            Assert.IsNotNull(back, file);
            foreach (var (field, value) in fields) Assert.AreEqual(value, back[field], file + " " + field);
            // An empty value clears the field.
            Assert.IsNull(AudioTags.WriteFields(file, new Dictionary<TagField, string> { [TagField.Album] = "", [TagField.Track] = "" }));
            back = AudioTags.ReadFields(file)!;
            Assert.AreEqual("", back[TagField.Album], file);
            Assert.AreEqual("", back[TagField.Track], file);
            Assert.AreEqual("Ünïcode title", back[TagField.Title], file);
        }
        // Numbers out of range are refused, and the file is left as it was.
        Assert.IsNotNull(AudioTags.WriteFields(files[0], new Dictionary<TagField, string> { [TagField.Year] = "10000" }));
        Assert.IsNotNull(AudioTags.WriteFields(files[0], new Dictionary<TagField, string> { [TagField.Track] = "0" }));
        Assert.AreEqual("2001", AudioTags.ReadFields(files[0])![TagField.Year]);
        // Reading a file that does not exist gives null instead of throwing.
        Assert.IsNull(AudioTags.ReadFields(Path.Combine(folder, "missing.mp3")));
        // Names the system does not know are left out of the result, so three requested names give
        // two entries.
        var named = AudioTags.ReadNamed(AudioPlaybackTests.Data("tone.mp3"), ["System.Audio.EncodingBitrate", "System.Media.Duration", "System.Nothing"]);
        Assert.AreEqual(2, named.Count);
        // Windows' name gives bits a second. tone.mp3 (ffmpeg's) is 1.07 seconds at 32 kbps after an "Info" frame at 56.
        Assert.AreEqual("32000", named["System.Audio.EncodingBitrate"]);
        // The duration property is a tick count of 100-nanosecond units, so it is read through
        // TimeSpan.FromTicks.
        Assert.AreEqual(1.07, TimeSpan.FromTicks(long.Parse(named["System.Media.Duration"])).TotalSeconds, 0.05);
    }

    /// <summary>
    /// Presses a key by calling the form's protected ProcessCmdKey through reflection with an empty
    /// message, the way a menu shortcut would arrive.
    /// </summary>
    private static void Key(Form form, Keys keys)
    {
        var message = new Message();
        typeof(Form).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(form, [message, keys]);
    }

    /// <summary>
    /// The editor and properties forms each show their lines in one ListBox. This returns that
    /// list's items as text.
    /// </summary>
    private static List<string> Lines(Form form) => StartTests.Controls(form).OfType<ListBox>().Single().Items.Cast<object>().Select(o => o.ToString()!).ToList();

    [STATestMethod]
    public void TheEditorCutsUndoesAndRedoesAndASaveHoldsTheEdits()
    {
        var folder = Directory.CreateTempSubdirectory("edit").FullName;
        // A three-second mono WAV at 8000 Hz.
        var wav = Wav(folder, "take.wav", 8000, 1, 3);
        var settings = new Settings().Validated();
        // Speech is turned off so the editor does not announce anything while the keys are
        // pressed.
        settings.SpeakEnabled = false;
        using var editor = new AudioEditorForm(wav, settings);
        editor.Show();
        // The editor lists four lines once the file has loaded. If they never appear, what is
        // there is shown.
        Assert.IsTrue(StartTests.WaitFor(() => Lines(editor).Count == 4, 20), string.Join(" | ", Lines(editor)));
        StringAssert.Contains(Lines(editor)[0], "of 3 seconds");
        // The first second marked and cut.
        Key(editor, Keys.Home);
        Key(editor, Keys.OemOpenBrackets);
        Key(editor, Keys.Right);
        Key(editor, Keys.OemCloseBrackets);
        StringAssert.Contains(Lines(editor)[1], "Selection from 0");
        Key(editor, Keys.Delete);
        // The fourth line reports each action. After the cut it gives the new length, 2 seconds.
        StringAssert.Contains(Lines(editor)[3], "Now 2 seconds long");
        // The line the list has selected is not rewritten while it has the focus; L says the length.
        Assert.AreEqual("Edited, not saved", Lines(editor)[2]);
        // Ctrl+Z undoes the cut and L reads the length back as 3. Ctrl+Y redoes it, and L gives 2
        // again.
        Key(editor, Keys.Control | Keys.Z);
        StringAssert.Contains(Lines(editor)[3], "Undid the cut");
        Key(editor, Keys.L);
        StringAssert.Contains(Lines(editor)[3], "Length 3");
        Key(editor, Keys.Control | Keys.Y);
        StringAssert.Contains(Lines(editor)[3], "Redid the cut");
        Key(editor, Keys.L);
        StringAssert.Contains(Lines(editor)[3], "Length 2");

        // What a save writes: the edits read through the original, encoded beside it, and put in place.
        var edits = new EditList(24000, 8000).Cut(0, 8000).ChangeGain(0, 8000, -6);
        var target = Path.Combine(folder, "take (edited).flac");
        // The encoder writes to a temporary path beside the target, and Place then moves it into
        // place.
        var temp = AudioConverter.TempPathBeside(target);
        using (var source = new EditedDecoder(EditSource.Open(wav, 0, 0, EditSource.Settle, out _)!, edits))
            AudioConverter.Encode(source, AudioFormats.ById("flac"), temp, 16, AudioTags.ReadTagSet(wav), _ => { }, CancellationToken.None, new List<string>(), null);
        // The target name is free, so Place returns it unchanged.
        Assert.AreEqual(target, AudioConverter.Place(temp, target, false));
        using var saved = TrackDecoder.Open(target, null, 0, 0, out _)!;
        Assert.AreEqual(2.0, saved.Duration, 0.001);
        var samples = new float[16000];
        // 16000 frames at 8000 Hz mono is the whole 2-second result.
        saved.Read(samples, 16000);
        float firstSecond = samples.Take(8000).Max(Math.Abs), secondSecond = samples.Skip(8000).Max(Math.Abs);
        // The tone peaks at 0.5. Minus 6 dB divides by 10^(6/20), about 1.995, so the first second
        // peaks near 0.2506.
        Assert.AreEqual(0.5f / 1.995f, firstSecond, 0.01f, "the first second was turned down 6 decibels");
        Assert.AreEqual(0.5f, secondSecond, 0.01f);
        Assert.AreEqual("A Title", AudioTags.ReadTagSet(target).Title);
        // A second save of the same name does not overwrite the first.
        File.WriteAllBytes(temp, [1]);
        // The target now exists, so Place picks the next numbered name.
        Assert.AreEqual(Path.Combine(folder, "take (edited) (2).flac"), AudioConverter.Place(temp, target, false));
    }

    [STATestMethod]
    public void SongPropertiesListTheSoundAndTheTags()
    {
        var folder = Directory.CreateTempSubdirectory("props").FullName;
        var wav = Wav(folder, "song.wav", 44100, 2, 1);
        // Rows gives name and value pairs for the file's properties and tags, keyed here by name.
        var rows = SongPropertiesForm.Rows(wav).ToDictionary(r => r.Name, r => r.Value);
        Assert.AreEqual("song.wav", rows["Name"]);
        Assert.AreEqual("1 second", rows["Length"]);
        Assert.AreEqual("44100 hertz", rows["Sample rate"]);
        // The channel row gives the count and its name, for example "2, stereo".
        Assert.AreEqual("2, stereo", rows["Channels"]);
        Assert.AreEqual("A Title", rows["Title"]);
        Assert.AreEqual("First; Second", rows["Artist"]);
        Assert.AreEqual("7", rows["Track number"]);

        bool offered = false;
        // The callback is what the Edit tags button runs. It only records that it was called.
        using var form = new SongPropertiesForm(wav, _ => { offered = true; return Task.FromResult(false); });
        form.Show();
        // The list is full once it holds one line for each row.
        Assert.IsTrue(StartTests.WaitFor(() => StartTests.Controls(form).OfType<ListBox>().Single().Items.Count == rows.Count));
        StartTests.Controls(form).OfType<Button>().Single(b => b.Text == "Edit &tags…").PerformClick();
        Assert.IsTrue(StartTests.WaitFor(() => offered));
        // Without a callback the form offers no button for editing tags.
        using var plain = new SongPropertiesForm(wav, null);
        Assert.IsFalse(StartTests.Controls(plain).OfType<Button>().Any(b => b.Text.Contains("tags")));
    }
}
