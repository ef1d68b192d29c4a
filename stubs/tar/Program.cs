// Stand-in for Windows' tar.exe (bsdtar) under Wine, which has none. It reads and writes archives
// for real through SharpCompress, with the command lines Explorer Native's archive engine
// (src/ArchiveEngine.cs) gives and the output bsdtar gives for them:
//   tar [--passphrase P] -tvf ARCHIVE                 list, one "ls -l" line an entry
//   tar [--passphrase P] -xvf ARCHIVE -C DIR [NAME..] extract ("x NAME" on stderr for each)
//   tar [--passphrase P] -xOf ARCHIVE                 every entry's data to stdout (a test)
//   tar -cvf OUT --format pax|raw|7zip [--bzip2|--xz|--zstd] [--options compression-level=N]
//       -C DIR NAME [-C DIR NAME ..]                 create ("a NAME" on stderr for each)
// Reads zip (with passwords), 7z, rar, tar and tar or single files compressed with gzip, bzip2,
// xz, lzip or Zstandard. Writes 7z, tar with bzip2, xz or Zstandard, and single files with
// bzip2, xz or Zstandard. Exit code 0, or 1 with "tar: why" on stderr.
using System.Globalization;
using System.Text;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Compressors;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Compressors.Xz;
using SharpCompress.Readers;
using SharpCompress.Writers.Tar;

var stderr = new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true };
try
{
    string? mode = null, archive = null, password = null, format = null, compression = null;
    bool verbose = false, toStdout = false;
    int level = 6;
    string directory = Directory.GetCurrentDirectory();
    var names = new List<(string Directory, string Name)>();
    for (int i = 0; i < args.Length; i++)
    {
        var a = args[i];
        if (a == "--passphrase") password = args[++i];
        else if (a == "--format") format = args[++i];
        else if (a is "--bzip2" or "-j") compression = "bzip2";
        else if (a is "--xz" or "-J") compression = "xz";
        else if (a == "--zstd") compression = "zstd";
        else if (a == "--options")
        {
            foreach (var option in args[++i].Split(','))
                if (option.EndsWith("compression-level=" + option.Split('=').Last(), StringComparison.Ordinal)
                    && int.TryParse(option.Split('=').Last(), out var n)) level = n;
        }
        else if (a == "-C") directory = args[++i];
        else if (a.StartsWith('-') && a.Length > 1 && a[1] != '-')
        {
            foreach (var c in a[1..])
                switch (c)
                {
                    case 't' or 'x' or 'c': mode = c.ToString(); break;
                    case 'v': verbose = true; break;
                    case 'O': toStdout = true; break;
                    case 'f': archive = args[++i]; break;
                    default: throw new Fail($"Option -{c} is not supported");
                }
        }
        else names.Add((directory, a));
    }
    if (mode is null) throw new Fail("Must specify one of -c, -t, -x");
    if (archive is null) throw new Fail("No archive named with -f");

    if (mode == "c")
    {
        Create(archive, format ?? "pax", compression, level, names, verbose ? stderr : null);
        return 0;
    }
    // Names are matched as bsdtar does, a leading "./" on either side left out.
    var wanted = names.Select(n => Clean(n.Name)).ToList();
    bool Wanted(string key) => wanted.Count == 0 || wanted.Any(w =>
        string.Equals(Clean(key), w, StringComparison.OrdinalIgnoreCase) || Clean(key).StartsWith(w + "/", StringComparison.OrdinalIgnoreCase));
    var output = Console.OpenStandardOutput();
    var listing = new StreamWriter(output, new UTF8Encoding(false)) { AutoFlush = true };
    int failures = 0;
    foreach (var (key, isDirectory, size, modified, open) in Read(archive, password))
    {
        if (!Wanted(key)) continue;
        if (mode == "t")
        {
            var when = modified ?? DateTime.Now;
            var stamp = when > DateTime.Now.AddMonths(-6) ? when.ToString("HH:mm", CultureInfo.InvariantCulture) : when.Year.ToString(CultureInfo.InvariantCulture);
            listing.WriteLine($"{(isDirectory ? "drwxr-xr-x" : "-rw-r--r--")}  0 0      0 {size,10} {when.ToString("MMM", CultureInfo.InvariantCulture)} {when.Day,2} {stamp,5} {key}");
            continue;
        }
        if (toStdout)
        {
            if (isDirectory) continue;
            try { using var data = open(); data.CopyTo(output); }
            catch (Exception e) when (e is not Fail && e is IOException or InvalidDataException or InvalidFormatException or IncompleteArchiveException or ArchiveException)
            {
                stderr.WriteLine($"tar: {key}: {e.Message}");
                failures++;
            }
            continue;
        }
        var target = Safe(directory, key);
        if (target is null) { stderr.WriteLine($"tar: {key}: Path contains '..'"); failures++; continue; }
        if (verbose) stderr.WriteLine("x " + key);
        if (isDirectory) { Directory.CreateDirectory(target); continue; }
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        try
        {
            using (var data = open())
            using (var to = File.Create(target))
                data.CopyTo(to);
            if (modified is { } m) File.SetLastWriteTime(target, m);
        }
        catch (Exception e) when (e is not Fail && e is IOException or InvalidDataException or InvalidFormatException or IncompleteArchiveException or ArchiveException)
        {
            stderr.WriteLine($"tar: {key}: {e.Message}");
            failures++;
        }
    }
    if (failures > 0) { stderr.WriteLine("tar: Error exit delayed from previous errors."); return 1; }
    return 0;
}
catch (Fail e)
{
    stderr.WriteLine("tar: " + e.Message);
    return 1;
}
// With a wrong password, what is decrypted is garbage that the decompressor fails on, in any of these ways.
catch (Exception e) when (e is System.Security.Cryptography.CryptographicException || e.Message.Contains("password", StringComparison.OrdinalIgnoreCase)
    || e is SharpCompressException and not (ArchiveException or ExtractionException) or IndexOutOfRangeException or NullReferenceException && args.Contains("--passphrase"))
{
    stderr.WriteLine("tar: Incorrect passphrase");
    return 1;
}
catch (Exception e) when (e is IOException or InvalidDataException or InvalidFormatException or ArchiveException or NotSupportedException or UnauthorizedAccessException or IncompleteArchiveException
    or SharpCompressException or InvalidOperationException or IndexOutOfRangeException or NullReferenceException)
{
    stderr.WriteLine("tar: " + e.Message);
    stderr.WriteLine("tar: Error exit delayed from previous errors.");
    return 1;
}

// Every entry, with a way to read its data while it is the current one.
static IEnumerable<(string Key, bool IsDirectory, long Size, DateTime? Modified, Func<Stream> Open)> Read(string path, string? password)
{
    var head = new byte[512];
    int got;
    using (var probe = File.OpenRead(path)) got = probe.ReadAtLeast(head, head.Length, false);
    var h = head.AsSpan(0, got);
    if (h.StartsWith("MSCF"u8)) throw new Fail("Unrecognized archive format");
    var options = new ReaderOptions { Password = password, LookForHeader = false };
    Stream? single = null;
    using var file = File.OpenRead(path);
    // The compression is undone on a stream of its own, to see whether a tar is inside.
    using var compressed = File.OpenRead(path);
    if (h.StartsWith("BZh"u8)) single = new BZip2Stream(compressed, CompressionMode.Decompress, true);
    else if (h.StartsWith(new byte[] { 0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00 })) single = new XZStream(compressed);
    else if (h.StartsWith(new byte[] { 0x28, 0xB5, 0x2F, 0xFD })) single = new SharpCompress.Compressors.ZStandard.DecompressionStream(compressed, 1 << 16, true, true);
    if (single is not null)
    {
        // A compressed tar is read as a tar; anything else compressed is one file.
        var peek = new byte[512];
        var seen = single.ReadAtLeast(peek, peek.Length, false);
        if (LooksLikeTar(peek.AsSpan(0, seen)))
        {
            using var tar = ReaderFactory.Open(file, options);
            while (tar.MoveToNextEntry())
                yield return (tar.Entry.Key ?? "", tar.Entry.IsDirectory, tar.Entry.Size, tar.Entry.LastModifiedTime, () => tar.OpenEntryStream());
            yield break;
        }
        var replay = new ReplayStream(peek.AsSpan(0, seen).ToArray(), single);
        var name = Path.GetFileNameWithoutExtension(path);
        // How long the file is, is not known before it is read.
        yield return (name, false, 0, File.GetLastWriteTime(path), () => replay);
        yield break;
    }
    IReader reader;
    IArchive? whole = null;
    if (h.StartsWith(new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C }) || h.StartsWith("Rar!"u8))
    {
        whole = ArchiveFactory.Open(file, options);
        reader = whole.ExtractAllEntries();
    }
    else reader = ReaderFactory.Open(file, options);
    using (whole)
    using (reader)
    {
        while (reader.MoveToNextEntry())
        {
            var entry = reader.Entry;
            // Empty entries of a 7z are reported as encrypted too; only data needs the password.
            if (entry.IsEncrypted && password is null && !entry.IsDirectory && entry.Size > 0)
                throw new Fail("Passphrase required for this entry");
            yield return (entry.Key ?? "", entry.IsDirectory, entry.Size, entry.LastModifiedTime, () => reader.OpenEntryStream());
        }
    }
}

// A tar header's check sum is the sum of its bytes with the sum's own field read as spaces,
// which is how a tar is known whether or not it says "ustar".
static bool LooksLikeTar(ReadOnlySpan<byte> header)
{
    if (header.Length < 512) return false;
    var field = System.Text.Encoding.ASCII.GetString(header.Slice(148, 8)).Trim(' ', '\0');
    if (field.Length == 0) return false;
    int stored;
    try { stored = Convert.ToInt32(field, 8); } catch (FormatException) { return false; }
    int sum = 0;
    for (int i = 0; i < 512; i++) sum += i is >= 148 and < 156 ? ' ' : header[i];
    return sum == stored;
}

static void Create(string archive, string format, string? compression, int level, List<(string Directory, string Name)> names, StreamWriter? verbose)
{
    if (format == "7zip")
    {
        using var file = File.Create(archive);
        var seven = new SevenZipWriter(file, level);
        foreach (var (dir, name) in names)
        {
            var root = Path.Combine(dir, name);
            if (File.Exists(root)) { verbose?.WriteLine("a " + name); using var one = File.OpenRead(root); seven.AddFile(name, one, File.GetLastWriteTime(root)); continue; }
            if (!Directory.Exists(root)) throw new Fail($"{name}: Cannot stat: No such file or directory");
            verbose?.WriteLine("a " + name);
            seven.AddFolder(name, Directory.GetLastWriteTime(root));
            foreach (var entry in new DirectoryInfo(root).EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
            {
                var inner = name + "/" + Path.GetRelativePath(root, entry.FullName).Replace('\\', '/');
                verbose?.WriteLine("a " + inner);
                if (entry is DirectoryInfo) seven.AddFolder(inner, entry.LastWriteTime);
                else { using var data = File.OpenRead(entry.FullName); seven.AddFile(inner, data, entry.LastWriteTime); }
            }
        }
        seven.Finish();
        return;
    }
    using var output = File.Create(archive);
    Stream Compressed() => compression switch
    {
        "bzip2" => new BZip2Stream(output, CompressionMode.Compress, false),
        "zstd" => new SharpCompress.Compressors.ZStandard.CompressionStream(output, Math.Clamp(level * 2, 1, 19), 1 << 16, true),
        "xz" => new XzWriter(output, level),
        _ => output,
    };
    if (format == "raw")
    {
        if (names.Count != 1) throw new Fail("A raw archive holds one file");
        var (dir, name) = names[0];
        verbose?.WriteLine("a " + name);
        using var body = Compressed();
        using var input = File.OpenRead(Path.Combine(dir, name));
        input.CopyTo(body);
        return;
    }
    using (var body = Compressed())
    using (var tar = new TarWriter(body, new TarWriterOptions(CompressionType.None, true, SharpCompress.Common.Tar.Headers.TarHeaderWriteFormat.USTAR) { LeaveStreamOpen = true }))
    {
        foreach (var (dir, name) in names)
        {
            var root = Path.Combine(dir, name);
            if (File.Exists(root)) { Add(tar, root, name, verbose); continue; }
            if (!Directory.Exists(root)) throw new Fail($"{name}: Cannot stat: No such file or directory");
            verbose?.WriteLine("a " + name);
            tar.WriteDirectory(name, Directory.GetLastWriteTime(root));
            foreach (var entry in new DirectoryInfo(root).EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
            {
                var inner = name + "/" + Path.GetRelativePath(root, entry.FullName).Replace('\\', '/');
                if (entry is DirectoryInfo) { verbose?.WriteLine("a " + inner); tar.WriteDirectory(inner, entry.LastWriteTime); }
                else Add(tar, entry.FullName, inner, verbose);
            }
        }
    }
}

static void Add(TarWriter tar, string path, string name, StreamWriter? verbose)
{
    verbose?.WriteLine("a " + name);
    using var input = File.OpenRead(path);
    tar.Write(name, input, File.GetLastWriteTime(path), input.Length);
}

static string Clean(string key)
{
    var k = key.Replace('\\', '/').Trim('/');
    while (k.StartsWith("./", StringComparison.Ordinal)) k = k[2..];
    return k;
}

// Where an entry lands under the folder; null for a name that would leave it, as bsdtar refuses.
static string? Safe(string directory, string key)
{
    var clean = Clean(key);
    if (clean.Length == 0 || clean.Split('/').Contains("..") || Path.IsPathRooted(clean)) return null;
    return Path.Combine(Path.GetFullPath(directory), clean.Replace('/', Path.DirectorySeparatorChar));
}

sealed class Fail(string message) : Exception(message);

// The bytes already looked at, then the rest of the stream.
sealed class ReplayStream(byte[] first, Stream rest) : Stream
{
    private int _at;
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override int Read(byte[] buffer, int offset, int count)
    {
        if (_at < first.Length)
        {
            var n = Math.Min(count, first.Length - _at);
            Array.Copy(first, _at, buffer, offset, n);
            _at += n;
            return n;
        }
        return rest.Read(buffer, offset, count);
    }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
