using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;

namespace ExplorerNative.Tests;

/// <summary>
/// The Google stand-in (stubs/google/google_standin.py) for the Drive tests: a Linux process
/// started from here under Wine on a free port, with its own My Drive folder under /tmp, ended by
/// deleting the file it watches. One is shared and signed in to through the browser stand-in, as a
/// person signs in; a test that needs limits of its own starts another.
/// </summary>
internal sealed class DriveStandIn
{
    private static DriveStandIn? _shared;
    private static readonly List<string> Markers = [];

    /// <summary>The sign-ins every stand-in of this run shares, so one sign-in serves them all.</summary>
    private static readonly string Accounts = Path.Combine(@"Z:\tmp", "en-drive-accounts-" + Guid.NewGuid().ToString("N")[..10] + ".json");

    /// <summary>My Drive's folder as Windows sees it (under Z:).</summary>
    public string Folder { get; }

    /// <summary>The address the clients are given, as Settings.GoogleDriveServer holds it.</summary>
    public string Server { get; }

    private DriveStandIn(string folder, string server)
    {
        Folder = folder;
        Server = server;
    }

    /// <summary>The stand-in every Drive test uses, started and signed in to once.</summary>
    public static DriveStandIn Shared
    {
        get
        {
            if (_shared is not null) return _shared;
            var standIn = Start();
            SignIn(standIn.Server);
            return _shared = standIn;
        }
    }

    /// <summary>
    /// Starts a stand-in with the command-line limits given, such as "--quota", "1000". It takes
    /// the shared stand-in's sign-in, so that one must be started first.
    /// </summary>
    public static DriveStandIn Start(params string[] limits)
    {
        // Stand-ins a run that never finished left behind are ended first.
        lock (Markers)
            if (Markers.Count == 0)
                foreach (var stale in Directory.GetDirectories(@"Z:\tmp", "en-drive-*"))
                    try { File.Delete(Path.Combine(stale, "alive")); } catch (IOException) { }
        string root = Path.Combine(@"Z:\tmp", "en-drive-" + Guid.NewGuid().ToString("N")[..10]);
        string folder = Path.Combine(root, "mydrive");
        Directory.CreateDirectory(folder);
        string marker = Path.Combine(root, "alive");
        File.WriteAllText(marker, "");
        lock (Markers) Markers.Add(marker);
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        var start = new ProcessStartInfo(Python()) { UseShellExecute = false };
        foreach (var a in new[] { Unix(Path.Combine(Repository(), "stubs", "google", "google_standin.py")),
                     "--folder", Unix(folder), "--port", port.ToString(), "--quit-when-gone", Unix(marker),
                     "--accounts", Unix(Accounts) }.Concat(limits))
            start.ArgumentList.Add(a);
        // Wine hands back no process for a Linux program, so the stand-in is waited for at its port.
        Process.Start(start)?.Dispose();
        var clock = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                break;
            }
            catch (SocketException) when (clock.Elapsed < TimeSpan.FromSeconds(20)) { Thread.Sleep(100); }
        }
        return new DriveStandIn(folder, "http://127.0.0.1:" + port);
    }

    /// <summary>Sets the Google client and signs in through Wine's browser, which the browser stand-in plays.</summary>
    public static void SignIn(string server)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Wine\WineBrowser"))
            key.SetValue("Browsers", Unix(Path.Combine(Repository(), "stubs", "google", "browser.py")));
        string dir = GoogleDrive.CredentialsDirectory;
        Assert.IsNull(GoogleAuth.SaveClient("tests.apps.googleusercontent.com", "tests-secret", dir, out _));
        GoogleAuth.SignInAsync(server, dir, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>A drive on this stand-in, on a letter that only the tests use; started as the program starts it.</summary>
    public GoogleDrive Drive(string letter = "Q:")
    {
        var drive = new GoogleDrive(Server, letter);
        drive.StartAsync().GetAwaiter().GetResult();
        return drive;
    }

    /// <summary>A folder of its own in My Drive for one test, made on disk; its path on the letter.</summary>
    public string NewFolder(GoogleDrive drive, string name)
    {
        Directory.CreateDirectory(Path.Combine(Folder, name));
        drive.Forget(drive.Letter + "\\");
        return drive.Letter + "\\" + name;
    }

    /// <summary>Where a path on the letter is in the stand-in's folder.</summary>
    public string OnDisk(GoogleDrive drive, string path) => Folder + path[(drive.Letter!.Length)..];

    /// <summary>
    /// Shows the stand-in's folder on the letter, as the README's runs do: a link in the Wine
    /// prefix's dosdevices. Wine makes it at once and the letter answers.
    /// </summary>
    public void ShowOnLetter(string letter)
    {
        string prefix = Environment.GetEnvironmentVariable("WINEPREFIX")
            ?? Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/root", ".wine");
        var link = new ProcessStartInfo("/bin/ln") { UseShellExecute = false };
        foreach (var a in new[] { "-sfn", Unix(Folder), prefix.TrimEnd('/') + "/dosdevices/" + char.ToLowerInvariant(letter[0]) + ":" })
            link.ArgumentList.Add(a);
        Process.Start(link)?.Dispose();
        Assert.IsTrue(StartTests.WaitFor(() => Directory.Exists(letter + "\\") && Directory.Exists(Path.Combine(letter + "\\", "Trash")), 20),
            "the letter never showed the stand-in's folder");
    }

    /// <summary>Ends every stand-in the tests started.</summary>
    public static void StopAll()
    {
        lock (Markers)
            foreach (var marker in Markers)
                try { File.Delete(marker); } catch (IOException) { }
    }

    private static string Python() =>
        new[] { "/usr/bin/python3", "/usr/local/bin/python3", "/bin/python3" }
            .FirstOrDefault(p => File.Exists("Z:" + p.Replace('/', '\\'))) ?? "/usr/bin/python3";

    /// <summary>The checkout, found upwards from the tests' own folder.</summary>
    internal static string Repository()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "stubs", "google", "google_standin.py"))) return dir.FullName;
        throw new DirectoryNotFoundException("stubs/google is not above " + AppContext.BaseDirectory);
    }

    /// <summary>"Z:\tmp\x" as Linux names it, "/tmp/x".</summary>
    internal static string Unix(string windows) =>
        windows.StartsWith(@"Z:\", StringComparison.OrdinalIgnoreCase) ? "/" + windows[3..].Replace('\\', '/')
            : throw new ArgumentException("not under Z: " + windows);
}
