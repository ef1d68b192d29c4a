/*
 * Checks whether an archive is intact by reading its entries through and throwing the data away.
 * Test finds the format by content first and by name second. It reads zip archives itself,
 * comparing each file's CRC-32 with the stored one, and reads plain or gzip-wrapped tar streams
 * entry by entry. Encrypted zips and other formats go to the BsdTar engine. Damaged entries
 * collect in a list, but an exception that breaks off the read replaces the list with the place it
 * broke. The outcome comes back as one sentence.
 */
using System.Formats.Tar;
using System.IO.Compression;

namespace ExplorerNative;

/// <summary>Reads an archive through without writing anything, to say whether it is intact.</summary>
internal static class ArchiveTester
{
    /// <summary>Whether the file's name is of a format that can be read through.</summary>
    public static bool CanTest(string path) => ArchiveFormats.FromName(path) is { CanExtract: true };

    public static ArchiveTestResult Test(string archivePath, IProgress<TransferProgress> progress, CancellationToken token)
    {
        var name = Path.GetFileName(archivePath);
        // Content decides before the name, so a misnamed archive still goes to the right engine.
        // If neither identifies it, the caller gets an exception.
        var format = ArchiveFormats.Identify(archivePath) ?? ArchiveFormats.FromName(archivePath)
            ?? throw new InvalidDataException("it is not an archive this program can open");
        progress.Report(new TransferProgress(0, 0, 0, 0, "Reading " + name, 0, TimeSpan.Zero, ItemIsStatus: true));
        var bad = new List<string>();
        int files = 0;
        bool readToEnd = true;
        string? stoppedAt = null;
        try
        {
            switch (format.Engine)
            {
                case ArchiveEngineKind.Zip:
                    using (var zip = ZipFile.OpenRead(archivePath))
                    {
                        // Encrypted entries need a password, so the whole archive goes to the
                        // default branch. Leaving the using block closes the zip first.
                        if (zip.Entries.Any(e => e.IsEncrypted)) goto default;
                        var total = zip.Entries.Sum(e => e.Length);
                        long done = 0;
                        foreach (var entry in zip.Entries)
                        {
                            token.ThrowIfCancellationRequested();
                            // Names ending in '/' are folder entries with no data. They are
                            // skipped and not counted.
                            if (entry.FullName.EndsWith('/')) continue;
                            files++;
                            // Set before reading, so a read that breaks off names this entry.
                            stoppedAt = entry.FullName;
                            // The byte total is the sum of the entries' uncompressed lengths,
                            // matching done, which counts decompressed bytes.
                            progress.Report(new TransferProgress(done, total, files, zip.Entries.Count, entry.FullName, 0, TimeSpan.Zero));
                            // Each file's bytes are checked against the check sum the archive stored.
                            try
                            {
                                uint crc = Crc32.Seed;
                                using var data = entry.Open();
                                var buffer = new byte[1 << 16];
                                int read;
                                while ((read = data.Read(buffer)) > 0) { crc = Crc32.Append(crc, buffer.AsSpan(0, read)); done += read; }
                                // A mismatch or a decoding error marks only this entry, and the
                                // loop goes on. Other exceptions break off the whole read.
                                if (crc != entry.Crc32) bad.Add(entry.FullName);
                            }
                            catch (InvalidDataException) { bad.Add(entry.FullName); }
                        }
                    }
                    break;
                case ArchiveEngineKind.Tar:
                    using (var file = File.OpenRead(archivePath))
                    {
                        // Only the "tar" id is read raw. Every other format on this engine is
                        // gzip-decompressed first.
                        Stream body = format.Id == "tar" ? file : new GZipStream(file, System.IO.Compression.CompressionMode.Decompress);
                        // A single compressed file has no entries, so decompressing it to the end
                        // is the test, and it counts as one file.
                        if (format.SingleFile)
                        {
                            files = 1;
                            stoppedAt = ArchiveFormats.BaseName(archivePath);
                            body.CopyTo(Stream.Null);
                            break;
                        }
                        using var reader = new TarReader(body);
                        TarEntry? entry;
                        while ((entry = reader.GetNextEntry()) is not null)
                        {
                            token.ThrowIfCancellationRequested();
                            stoppedAt = entry.Name;
                            // Entries without data are passed over and not counted, though
                            // stoppedAt still moves to them.
                            if (entry.DataStream is null) continue;
                            files++;
                            // Progress follows the position in the compressed file, because the
                            // number of entries is not known ahead.
                            progress.Report(new TransferProgress(file.Position, file.Length, files, 0, entry.Name, 0, TimeSpan.Zero));
                            entry.DataStream.CopyTo(Stream.Null);
                        }
                    }
                    break;
                default:
                    // The engine reports its own file count, the failed names, and whether it
                    // reached the end.
                    var (count, failed, toEnd) = ArchiveEngine.BsdTar.Test(archivePath, token);
                    files = count;
                    bad.AddRange(failed);
                    readToEnd = toEnd;
                    break;
            }
        }
        catch (Exception e) when (e is InvalidDataException or EndOfStreamException or IOException && e is not ArchivePasswords.Declined)
        {
            // The read broke off: what is listed is where.
            readToEnd = false;
            // Entries flagged before the break are dropped, so the list names only where reading
            // stopped. A declined password and a cancellation are not caught here and reach the
            // caller.
            bad.Clear();
            bad.Add(stoppedAt is null ? e.Message : stoppedAt + ": " + e.Message);
        }
        if (bad.Count == 0)
            return new ArchiveTestResult(true, $"{name} is intact: {NameRules.Items(files, "file")} read back as stored", [], true);
        var sentence = readToEnd
            ? $"{name} is damaged: {NameRules.Items(bad.Count, "file")} of {files:N0} did not read back as stored"
            : $"{name} is damaged: reading stopped part way, after {NameRules.Items(Math.Max(0, files - 1), "file")}";
        return new ArchiveTestResult(false, sentence, bad, readToEnd);
    }
}
