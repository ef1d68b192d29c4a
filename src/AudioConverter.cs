using System.Diagnostics;

namespace ExplorerNative;

/// <summary>
/// Converts audio files from one format to another, and writes the audio editor's saves: the
/// decode, the encode, the tags, and putting the result where it belongs.
/// </summary>
internal static class AudioConverter
{
    private const int Block = 8192;

    /// <summary>
    /// Decodes everything the decoder gives and encodes it to path (or to output when there is
    /// one) in the chosen format, carrying the tags across. Progress goes from 0 to 1; anything
    /// the listener should know about the result is added to notes.
    /// </summary>
    public static void Encode(ITrackDecoder decoder, AudioFormatChoice choice, string path, int sourceBits,
        AudioTagSet? tags, Action<double> progress, CancellationToken token, ICollection<string> notes,
        Stream? output)
    {
        int sourceRate = decoder.SampleRate, sourceChannels = Math.Max(1, decoder.Channels);
        var (rate, channels) = AudioEncoders.ShapeFor(choice.Kind, sourceRate, sourceChannels);
        tags ??= new AudioTagSet(null, null, null, null, null, null, null);
        double duration = decoder.Duration;
        long expected = duration > 0 ? (long)Math.Round(duration * rate) : 0;
        var encoder = AudioEncoders.Create(choice, path, rate, channels, sourceBits, tags, notes, output, expected);
        bool finished = false;
        try
        {
            // A format that takes another rate or fewer channels gets the sound made to fit.
            var resampler = rate != sourceRate ? new Resampler(channels) { Ratio = (double)sourceRate / rate } : null;
            var read = new float[Block * sourceChannels];
            var shaped = new float[Block * channels];
            var made = new float[Block * channels];
            bool flushed = false;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                int got = decoder.Read(read, Block);
                if (got <= 0)
                {
                    if (resampler is null || flushed) break;
                    // The last frames wait on frames after them: silence lets them out.
                    Array.Clear(shaped);
                    resampler.Feed(shaped, 4);
                    flushed = true;
                }
                else
                {
                    Fold(read, sourceChannels, shaped, channels, got);
                    if (resampler is null) { encoder.Write(shaped, got); }
                    else resampler.Feed(shaped, got);
                }
                if (resampler is not null)
                {
                    int n;
                    while ((n = resampler.Read(made, Block)) > 0) encoder.Write(made, n);
                }
                if (duration > 0) progress(Math.Clamp(decoder.Position / duration, 0, 1));
            }
            token.ThrowIfCancellationRequested();
            encoder.Finish();
            finished = true;
        }
        finally
        {
            encoder.Dispose();
            if (!finished && output is null) AudioEncoders.TryDelete(path);
        }
        // An encoder that cannot put tags in as it writes has them put in once the file is whole.
        if (encoder.TagsAfterwards && !tags.IsEmpty && output is null && AudioTags.WriteTagSet(path, tags) is { } why)
            lock (notes) notes.Add("the tags could not be copied: " + why);
        progress(1);
    }

    // The source's channels laid out as the format takes them: mono copied to both sides, more
    // channels than the format holds mixed down.
    private static void Fold(float[] from, int inCh, float[] into, int outCh, int frames)
    {
        if (inCh == outCh) { Array.Copy(from, into, frames * inCh); return; }
        for (int f = 0; f < frames; f++)
        {
            if (outCh == 1)
            {
                float sum = 0;
                for (int c = 0; c < inCh; c++) sum += from[f * inCh + c];
                into[f] = sum / inCh;
            }
            else if (inCh == 1)
                for (int c = 0; c < outCh; c++) into[f * outCh + c] = from[f];
            else
                for (int c = 0; c < outCh; c++)
                {
                    // The channels past the format's share out across its own.
                    float sum = 0;
                    int count = 0;
                    for (int k = c; k < inCh; k += outCh) { sum += from[f * inCh + k]; count++; }
                    into[f * outCh + c] = sum / count;
                }
        }
    }

    /// <summary>What to tell the listener about a failed conversion or save.</summary>
    public static string Reason(Exception error) => error switch
    {
        AudioEncodeException encode => encode.Message,
        OperationCanceledException => "it was cancelled",
        UnauthorizedAccessException => "access was denied",
        FileNotFoundException or DirectoryNotFoundException => "the file is no longer there",
        PathTooLongException => "the name is too long",
        // ERROR_DISK_FULL and ERROR_HANDLE_DISK_FULL.
        IOException io when (io.HResult & 0xFFFF) is 0x70 or 0x27 => "the disk is full",
        IOException io when (io.HResult & 0xFFFF) is 0x20 or 0x21 => "another program is using the file",
        _ => error.Message,
    };

    /// <summary>A fresh temporary name in the same folder as path, so a move from it stays on one volume.</summary>
    /// <remarks>The extension stays last, since Windows' encoders choose the container by it.</remarks>
    public static string TempPathBeside(string path)
    {
        var folder = Path.GetDirectoryName(path) ?? "";
        var stem = Path.GetFileNameWithoutExtension(path);
        return Path.Combine(folder, $"{stem}.{Guid.NewGuid().ToString("N")[..8]}.partial{Path.GetExtension(path)}");
    }

    /// <summary>Moves temp to target, over an existing target when replace is set; returns where it went.</summary>
    public static string Place(string temp, string target, bool replace)
    {
        var to = replace ? target : FileOperations.UniqueName(target);
        File.Move(NameRules.ExactPath(temp), NameRules.ExactPath(to), replace);
        return to;
    }

    /// <summary>How many bits a sample the decoder's source holds.</summary>
    public static int NativeBitsOf(ITrackDecoder decoder)
    {
        while (decoder is OwningDecoder owning) decoder = owning.Inner;
        return decoder switch
        {
            TtaDecoder tta => tta.NativeBits,
            AudioDecoder own => own.NativeBits,
            MediaFoundationDecoder windows when windows.NativeBits is 8 or 16 or 24 or 32 => windows.NativeBits,
            _ => 24,
        };
    }

    /// <summary>Whether the path is on a CD or DVD drive.</summary>
    public static bool IsOnDisc(string path)
    {
        try
        {
            var root = Path.GetPathRoot(path);
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal)) return false;
            return new DriveInfo(root).DriveType == DriveType.CDRom;
        }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Runs the jobs, reporting progress, and deletes each original after it converted when asked to.
    /// </summary>
    public static Task<ConvertResult> RunAsync(IReadOnlyList<ConvertJob> jobs, AudioFormatChoice choice,
        IProgress<TransferProgress> progress, CancellationToken token, int parallel, GoogleDrive? drive,
        bool deleteOriginals) => Task.Run(() =>
    {
        var result = new ConvertResult();
        long total = Math.Max(1, jobs.Sum(j => j.Bytes > 0 ? j.Bytes : SizeOf(j.Source)));
        long done = 0;
        int items = 0;
        var clock = Stopwatch.StartNew();
        var gate = new object();
        var shares = new Dictionary<ConvertJob, double>();
        void Report(string current)
        {
            long bytes;
            lock (gate) bytes = done + (long)shares.Sum(s => s.Value * Math.Max(0, s.Key.Bytes > 0 ? s.Key.Bytes : SizeOf(s.Key.Source)));
            progress.Report(new TransferProgress(Math.Min(bytes, total), total, items, jobs.Count, current,
                bytes / Math.Max(0.001, clock.Elapsed.TotalSeconds), clock.Elapsed, true));
        }
        // One at a time unless asked otherwise: Windows' decoders are read one at a time anyway.
        int lanes = parallel > 0 ? parallel : 1;
        try
        {
            Parallel.ForEach(jobs, new ParallelOptions { MaxDegreeOfParallelism = lanes, CancellationToken = token }, job =>
            {
                var name = Path.GetFileName(job.Source);
                long size = job.Bytes > 0 ? job.Bytes : SizeOf(job.Source);
                var temp = TempPathBeside(job.Target);
                var last = Stopwatch.StartNew();
                try
                {
                    using var decoder = TrackDecoder.Open(job.Source, null, 0, 0, out var why)
                        ?? throw new AudioEncodeException(why);
                    Encode(decoder, choice, temp, NativeBitsOf(decoder), AudioTags.ReadTagSet(job.Source), f =>
                    {
                        lock (gate) shares[job] = f;
                        if (last.ElapsedMilliseconds < 250) return;
                        last.Restart();
                        Report(name);
                    }, token, result.Notes, null);
                    var placed = Place(temp, job.Target, job.Replace);
                    lock (gate)
                    {
                        shares.Remove(job);
                        done += size;
                        items++;
                        result.Converted++;
                        result.Written.Add(placed);
                    }
                    if (deleteOriginals && !FileOperations.SamePath(job.Source, placed))
                    {
                        try
                        {
                            RemoveOriginal(job, placed, drive);
                            lock (gate) result.OriginalsDeleted++;
                        }
                        catch (Exception e) when (e is not OperationCanceledException)
                        {
                            lock (gate) result.OriginalsKept.Add(new ConvertFailure(name, Reason(e)));
                        }
                    }
                    Report(name);
                }
                catch (OperationCanceledException)
                {
                    AudioEncoders.TryDelete(temp);
                    throw;
                }
                catch (Exception e)
                {
                    AudioEncoders.TryDelete(temp);
                    lock (gate)
                    {
                        shares.Remove(job);
                        done += size;
                        items++;
                        result.Failures.Add(new ConvertFailure(name, Reason(e)));
                    }
                }
            });
        }
        catch (OperationCanceledException) { result.Cancelled = true; }
        catch (AggregateException all) when (all.InnerExceptions.All(e => e is OperationCanceledException)) { result.Cancelled = true; }
        return result;
    }, CancellationToken.None);

    private static long SizeOf(string path)
    {
        try { return new FileInfo(NameRules.ExactPath(path)).Length; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return 0; }
    }

    /// <summary>Splits a stopped run's jobs into those still to do and those already converted.</summary>
    /// <remarks>
    /// A job is done when its target is there and, where it replaces a file that was there
    /// before, newer than its source; or when its source is gone and its target is there.
    /// </remarks>
    public static (List<ConvertJob> Left, List<ConvertJob> Converted) Remaining(List<ConvertJob> all, GoogleDrive? drive)
    {
        var left = new List<ConvertJob>();
        var converted = new List<ConvertJob>();
        foreach (var job in all)
        {
            var target = NameRules.ExactPath(job.Target);
            var source = NameRules.ExactPath(job.Source);
            bool done = File.Exists(target)
                && (!job.Replace || !File.Exists(source) || File.GetLastWriteTimeUtc(target) > File.GetLastWriteTimeUtc(source));
            (done ? converted : left).Add(done ? job : job with { Bytes = SizeOf(job.Source) });
        }
        return (left, converted);
    }

    /// <summary>Deletes a converted job's original, once its target is there.</summary>
    public static void RemoveOriginal(ConvertJob job, string target, GoogleDrive? drive)
    {
        if (!File.Exists(NameRules.ExactPath(target))) throw new IOException("the converted file is not there");
        if (!File.Exists(NameRules.ExactPath(job.Source))) return;
        // To the Recycle Bin, so a delete asked for by mistake can be undone.
        if (ShellDelete.RecycleWithoutUi(job.Source) is { } refused) throw new IOException(refused);
    }

    /// <summary>The audio files among the paths, and under the folders among them.</summary>
    public static List<string> Gather(string[] paths, bool subfolders, string? extensions, CancellationToken token,
        GoogleDrive? drive)
    {
        var found = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool Audio(string path) => AudioFiles.IsAudio(path, extensions ?? "") && !CdTrackStream.IsCdaName(Path.GetExtension(path))
            && !path.EndsWith(".partial" + Path.GetExtension(path), StringComparison.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            token.ThrowIfCancellationRequested();
            var exact = NameRules.ExactPath(path.TrimEnd('\\'));
            if (Directory.Exists(exact))
            {
                var options = new EnumerationOptions
                {
                    RecurseSubdirectories = subfolders,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.System,
                };
                var files = Directory.EnumerateFiles(path.TrimEnd('\\'), "*", options).Where(Audio).ToList();
                files.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (var file in files)
                {
                    token.ThrowIfCancellationRequested();
                    if (seen.Add(file)) found.Add(file);
                }
            }
            else if (File.Exists(exact) && Audio(path) && seen.Add(path)) found.Add(path);
        }
        return found;
    }

    /// <summary>The files not already in the chosen format; already counts the rest.</summary>
    public static List<string> NotAlready(List<string> files, AudioFormatChoice choice, out int already)
    {
        var left = new List<string>();
        already = 0;
        foreach (var file in files)
        {
            bool same = string.Equals(Path.GetExtension(file), choice.Extension, StringComparison.OrdinalIgnoreCase)
                // An .m4a may hold Apple Lossless, which is not the AAC asked for.
                && !(choice.Kind == AudioFormatKind.M4a && AudioFormats.IsAppleLossless(file));
            if (same) already++;
            else left.Add(file);
        }
        return left;
    }

    /// <summary>A job for each file, with the ones whose target name is taken also among Clashing.</summary>
    public static ConvertPlan Plan(List<string> files, AudioFormatChoice choice, GoogleDrive? drive)
    {
        var plan = new ConvertPlan();
        foreach (var file in files)
        {
            var target = Path.ChangeExtension(file, choice.Extension);
            var job = new ConvertJob(file, target, SizeOf(file), false);
            var exact = NameRules.ExactPath(target);
            // Two sources of the same name (song.mp3 and song.wav) want the same target: the second clashes.
            if (plan.Claimed.Contains(target) || File.Exists(exact) || Directory.Exists(exact)) plan.Clashing.Add(job);
            plan.Jobs.Add(job);
            plan.Claimed.Add(target);
        }
        return plan;
    }

    /// <summary>The jobs to run once the listener has said what to do about clashes; skipped counts the rest.</summary>
    public static List<ConvertJob> Resolve(ConvertPlan plan, FileOperations.ConflictChoice answer, out int skipped,
        GoogleDrive? drive)
    {
        var jobs = new List<ConvertJob>();
        skipped = 0;
        var clashing = new HashSet<ConvertJob>(plan.Clashing);
        var claimed = new HashSet<string>(plan.Jobs.Where(j => !clashing.Contains(j)).Select(j => j.Target), StringComparer.OrdinalIgnoreCase);
        foreach (var job in plan.Jobs)
        {
            if (!clashing.Contains(job)) { jobs.Add(job); continue; }
            var exact = NameRules.ExactPath(job.Target);
            bool folder = Directory.Exists(exact);
            switch (answer)
            {
                // A folder of that name is never replaced by a file; two sources wanting one
                // name cannot both have it either: the later one is renamed.
                case FileOperations.ConflictChoice.Overwrite when !folder && !claimed.Contains(job.Target):
                    jobs.Add(job with { Replace = true });
                    claimed.Add(job.Target);
                    break;
                case FileOperations.ConflictChoice.Overwrite:
                case FileOperations.ConflictChoice.Rename:
                case FileOperations.ConflictChoice.FillGaps when claimed.Contains(job.Target):
                    var renamed = FileOperations.UniqueName(job.Target, claimed);
                    claimed.Add(renamed);
                    jobs.Add(job with { Target = renamed });
                    break;
                default:
                    skipped++;
                    break;
            }
        }
        return jobs;
    }
}
