// Stand-in for Windows' robocopy.exe under Wine, whose own robocopy cannot copy several files at
// once (/MT). It copies for real, from the disk, with the switches Explorer Native's copy engine
// (src/RoboCopyEngine.cs) passes, and reports in robocopy's own line format so that the engine
// reads it as it reads the real one:
//   robocopy <source folder> <target folder> [file ...] [/E] [/S] [/MOV] [/MOVE] [/IS] [/IT]
//            [/XC] [/XN] [/XO] [/XJ] [/MT[:n]] [/R:n] [/W:n] [/COPY:...] [/DCOPY:...]
//            [/NP] [/NDL] [/NC] [/BYTES] [/FP] [/NJH] [/NJS] [/UNICODE]
// Exit code as robocopy's: 1 when files were copied, 8 when some could not be, 16 when nothing
// could be started.
using System.Globalization;
using System.IO.Enumeration;
using System.Text;

var positional = new List<string>();
var on = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
int threads = 1, retries = 0, waitSeconds = 0;
var known = new[] { "/E", "/S", "/MOV", "/MOVE", "/IS", "/IT", "/XC", "/XN", "/XO", "/XJ", "/NP", "/NDL", "/NC", "/BYTES", "/FP", "/NJH", "/NJS", "/UNICODE" };
for (int i = 0; i < args.Length; i++)
{
    var a = args[i];
    if (!a.StartsWith('/')) { positional.Add(a); continue; }
    var upper = a.ToUpperInvariant();
    if (upper == "/MT") threads = 8;
    else if (upper.StartsWith("/MT:")) threads = Math.Clamp(int.Parse(a[4..], CultureInfo.InvariantCulture), 1, 128);
    else if (upper.StartsWith("/R:")) retries = int.Parse(a[3..], CultureInfo.InvariantCulture);
    else if (upper.StartsWith("/W:")) waitSeconds = int.Parse(a[3..], CultureInfo.InvariantCulture);
    else if (upper.StartsWith("/COPY:") || upper.StartsWith("/DCOPY:")) { }
    else if (known.Contains(upper)) on.Add(upper);
    else return Fatal($"ERROR : Invalid Parameter #{i + 1} : \"{a}\"", null);
}

var output = new StreamWriter(Console.OpenStandardOutput(), on.Contains("/UNICODE") ? new UnicodeEncoding(false, false) : new UTF8Encoding(false)) { AutoFlush = true };
var gate = new object();
void Say(string line) { lock (gate) output.Write(line + "\r\n"); }

if (positional.Count < 2) return Fatal("ERROR : No Destination Directory Specified.", output);
var source = Full(positional[0]);
var target = Full(positional[1]);
var patterns = positional.Count > 2 ? positional.Skip(2).ToArray() : ["*.*"];
bool recurse = on.Contains("/E") || on.Contains("/S") || on.Contains("/MOVE");
bool keepEmpty = on.Contains("/E") || on.Contains("/MOVE");
bool moveFiles = on.Contains("/MOV") || on.Contains("/MOVE");
if (!Directory.Exists(source))
{
    Say($"{Stamp()} ERROR 2 (0x00000002) Accessing Source Directory {source}\\");
    Say("The system cannot find the path specified.");
    output.Flush();
    return 16;
}

// What is there to copy: every folder, and every file the patterns name.
var folders = new List<string> { "" };
var files = new List<string>();
var pending = new Stack<string>();
pending.Push("");
while (pending.Count > 0)
{
    var relative = pending.Pop();
    var here = Path.Combine(source, relative);
    IEnumerable<FileSystemInfo> entries;
    try { entries = new DirectoryInfo(here).EnumerateFileSystemInfos().ToList(); }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
        Say($"{Stamp()} ERROR 5 (0x00000005) Scanning Source Directory {here}\\");
        Say(e.Message);
        continue;
    }
    foreach (var entry in entries.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
    {
        if (on.Contains("/XJ") && (entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;
        var inner = Path.Combine(relative, entry.Name);
        if (entry is DirectoryInfo)
        {
            if (!recurse) continue;
            folders.Add(inner);
            pending.Push(inner);
        }
        else if (patterns.Any(p => FileSystemName.MatchesWin32Expression(p, entry.Name)))
            files.Add(inner);
    }
}

long copied = 0, skipped = 0, failed = 0, bytesCopied = 0, bytesSkipped = 0, bytesTotal = 0;
int dirsCopied = 0;
foreach (var folder in folders)
{
    var made = Path.Combine(target, folder);
    if (!keepEmpty && folder.Length > 0) continue;
    if (!Directory.Exists(made)) { Directory.CreateDirectory(made); dirsCopied++; }
}

Parallel.ForEach(files, new ParallelOptions { MaxDegreeOfParallelism = threads }, relative =>
{
    var from = new FileInfo(Path.Combine(source, relative));
    var to = new FileInfo(Path.Combine(target, relative));
    var length = from.Length;
    Interlocked.Add(ref bytesTotal, length);
    string kind;
    bool copy;
    if (!to.Exists) { kind = "New File"; copy = true; }
    else if (to.Length == from.Length && to.LastWriteTimeUtc == from.LastWriteTimeUtc) { kind = "same"; copy = on.Contains("/IS") || on.Contains("/IT"); }
    else if (to.LastWriteTimeUtc == from.LastWriteTimeUtc) { kind = "Changed"; copy = !on.Contains("/XC") || on.Contains("/IS"); }
    else if (from.LastWriteTimeUtc > to.LastWriteTimeUtc) { kind = "Newer"; copy = !on.Contains("/XN") || on.Contains("/IS"); }
    else { kind = "Older"; copy = !on.Contains("/XO") || on.Contains("/IS"); }
    if (!copy)
    {
        Interlocked.Increment(ref skipped);
        Interlocked.Add(ref bytesSkipped, length);
        return;
    }
    var size = on.Contains("/BYTES") ? length.ToString(CultureInfo.InvariantCulture) : Size(length);
    Say($"\t{(on.Contains("/NC") ? "" : kind)}\t\t{size,14}\t{(on.Contains("/FP") ? from.FullName : from.Name)}");
    for (int attempt = 0; ; attempt++)
    {
        try
        {
            Copy(from, to);
            if (moveFiles) from.Delete();
            Interlocked.Increment(ref copied);
            Interlocked.Add(ref bytesCopied, length);
            return;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            int code = e is UnauthorizedAccessException ? 5 : e.HResult & 0xFFFF;
            Say($"{Stamp()} ERROR {code} (0x{code:X8}) Copying File {from.FullName}");
            Say(e.Message);
            if (attempt >= retries)
            {
                if (retries > 0) Say("ERROR: RETRY LIMIT EXCEEDED.");
                Interlocked.Increment(ref failed);
                return;
            }
            Say($"Waiting {waitSeconds} seconds... Retrying...");
            Thread.Sleep(waitSeconds * 1000);
        }
    }
});

// A move takes the folders with it once everything in them has gone.
if (on.Contains("/MOVE"))
{
    foreach (var folder in folders.OrderByDescending(f => f.Length))
    {
        var there = Path.Combine(source, folder);
        try
        {
            if (!Directory.EnumerateFileSystemEntries(there).Any()) Directory.Delete(there);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

if (!on.Contains("/NJS"))
{
    Say("");
    Say("------------------------------------------------------------------------------");
    Say("");
    Say("               Total    Copied   Skipped  Mismatch    FAILED    Extras");
    Say($"    Dirs : {folders.Count,9} {dirsCopied,9} {folders.Count - dirsCopied,9} {0,9} {0,9} {0,9}");
    Say($"   Files : {files.Count,9} {copied,9} {skipped,9} {0,9} {failed,9} {0,9}");
    Say($"   Bytes : {bytesTotal,9} {bytesCopied,9} {bytesSkipped,9} {0,9} {bytesTotal - bytesCopied - bytesSkipped,9} {0,9}");
    Say($"   Ended : {DateTime.Now:dddd, d MMMM yyyy HH:mm:ss}");
}
output.Flush();
return (copied > 0 ? 1 : 0) | (failed > 0 ? 8 : 0);

// Data in pieces, so a copy cut off shows how far it got; then the date and attributes.
static void Copy(FileInfo from, FileInfo to)
{
    Directory.CreateDirectory(to.DirectoryName!);
    if (to.Exists && (to.Attributes & FileAttributes.ReadOnly) != 0) to.Attributes &= ~FileAttributes.ReadOnly;
    using (var input = new FileStream(from.FullName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1 << 20))
    using (var output = new FileStream(to.FullName, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
        input.CopyTo(output, 1 << 20);
    File.SetLastWriteTimeUtc(to.FullName, from.LastWriteTimeUtc);
    File.SetAttributes(to.FullName, from.Attributes);
}

// "C:\." names the root of C:, written so because a backslash before a closing quote escapes it.
static string Full(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

static string Stamp() => DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);

static string Size(long bytes) => bytes < 1024 * 1024 ? bytes.ToString(CultureInfo.InvariantCulture) : (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " m";

static int Fatal(string message, StreamWriter? output)
{
    if (output is null) Console.WriteLine(message); else output.Write(message + "\r\n");
    return 16;
}
