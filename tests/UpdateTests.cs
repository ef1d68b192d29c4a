using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ExplorerNative.Tests;

/// <summary>Check for updates against the release feed's stand-in (stubs/update-feed/feed.py).</summary>
[TestClass]
public sealed class UpdateTests
{
    /// <summary>The stand-in feed, serving releases from a folder this test fills.</summary>
    private sealed class Feed : IDisposable
    {
        // Under Z:, which Wine maps to the Linux root, so the Linux server reads the same folder.
        public readonly string Releases = @"Z:\tmp\explorer-native-feed-" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Base address of the server, on the port chosen in the constructor.
        /// </summary>
        public readonly string Address;
        private readonly Process? _server;

        public Feed()
        {
            Directory.CreateDirectory(Releases);
            int port;
            // Binding to port 0 lets the system pick a free port; the listener is stopped so the
            // server can bind that port.
            using (var probe = new TcpListener(IPAddress.Loopback, 0))
            {
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            var start = new ProcessStartInfo(@"Z:\usr\bin\python3") { UseShellExecute = false };
            // It stops once its folder is gone (Wine cannot end a Linux process), at the latest after two minutes.
            foreach (var argument in new[] { Linux(Script()), Linux(Releases), port.ToString(), "120" }) start.ArgumentList.Add(argument);
            _server = Process.Start(start);
            Address = $"http://127.0.0.1:{port}";
            // Polls with TCP connects until the server accepts one, so no request is made before
            // it listens.
            Assert.IsTrue(StartTests.WaitFor(() =>
            {
                try { using var client = new TcpClient("127.0.0.1", port); return true; }
                catch (SocketException) { return false; }
            }), "the feed stand-in never answered");
        }

        /// <summary>
        /// The latest-release address the updater is pointed at.
        /// </summary>
        public string Latest => Address + "/repos/example-user/explorer-native/releases/latest";

        /// <summary>
        /// Each release is a folder named by its version, holding notes.txt and the given asset
        /// files.
        /// </summary>
        public void Add(string version, string notes, params (string Name, byte[] Bytes)[] files)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Releases, version)).FullName;
            File.WriteAllText(Path.Combine(folder, "notes.txt"), notes);
            foreach (var (name, bytes) in files) File.WriteAllBytes(Path.Combine(folder, name), bytes);
        }

        public void Dispose()
        {
            // The failures Kill may raise are ignored; removing the Releases folder is what makes
            // the server stop.
            try { _server?.Kill(); } catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
            try { Directory.Delete(Releases, true); } catch (IOException) { }
        }

        /// <summary>
        /// Drops the drive and turns backslashes into slashes, so Z:\tmp\feed becomes /tmp/feed.
        /// </summary>
        private static string Linux(string path) => path[2..].Replace('\\', '/');

        private static string Script()
        {
            // Walks up from the test binaries' folder until one holds the stub script.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "stubs", "update-feed", "feed.py")))
                    return Path.Combine(dir.FullName, "stubs", "update-feed", "feed.py");
            throw new FileNotFoundException("stubs/update-feed/feed.py is not above " + AppContext.BaseDirectory);
        }
    }

    private static void UseFeed(Feed feed) => Program.ApplySettings(new Settings { UpdateFeed = feed.Latest }.Validated());

    [STATestMethod]
    public void CheckForUpdatesOffersANewerReleaseAndOtherwiseSaysThisIsTheLatest()
    {
        using var kept = new KeptSettings();
        using var feed = new Feed();
        feed.Add("99.1.0", "Quicker folder sizes.", ("ExplorerNative-Setup-99.1.0-x64.exe", [0x4D, 0x5A]));
        UseFeed(feed);
        using var form = StartTests.Open(Directory.CreateTempSubdirectory("update").FullName);
        StartTests.ShownList(form);

        string? offered = null;
        // Collects every control's text in the update dialog, then cancels it so nothing is
        // installed.
        Dialogs.When<UpdateForm>(dialog =>
        {
            offered = string.Join("\n", StartTests.Controls(dialog).Select(c => c.Text));
                dialog.DialogResult = DialogResult.Cancel;
        });
        Dialogs.CarryOnHere();
        Commands.Find("check-for-updates")!.Run([]);
        Assert.IsTrue(StartTests.WaitFor(() => offered is not null), "no update was offered");
        StringAssert.Contains(offered, "Explorer Native 99.1.0 is out");
        StringAssert.Contains(offered, "Quicker folder sizes.");

        Directory.Delete(Path.Combine(feed.Releases, "99.1.0"), true);
        // The same version as the running program, with a leading v, must not count as newer.
        feed.Add("v" + Updater.CurrentText, "This one.", ("ExplorerNative-Setup.exe", [0x4D, 0x5A]));
        string? said = null;
        Dialogs.WhenWindow("Check for updates", box => { said = Dialogs.Text(box); Dialogs.Press(box, Dialogs.IdOk); });
        Dialogs.CarryOnHere();
        Commands.Find("check-for-updates")!.Run([]);
        Assert.IsTrue(StartTests.WaitFor(() => said is not null), "the check said nothing");
        StringAssert.Contains(said, "You have the latest version, " + Updater.CurrentText);
    }

    [TestMethod]
    public void TheInstallerIsDownloadedAndWhatItDidGoesIntoTheLockedLog()
    {
        using var kept = new KeptSettings();
        using var feed = new Feed();
        // Random bytes are not a program, so starting them fails with a Win32Exception.
        var bytes = RandomNumberGenerator.GetBytes(3000);
        feed.Add("99.2.0", "", ("ExplorerNative-Setup-99.2.0-x64.exe", bytes));
        UseFeed(feed);

        var release = Updater.CheckAsync().GetAwaiter().GetResult()!;
        var installer = Updater.DownloadAsync(release).GetAwaiter().GetResult();
        CollectionAssert.AreEqual(bytes, File.ReadAllBytes(installer));

        // What is not a program can't be started, and the log says so.
        Assert.ThrowsExactly<Win32Exception>(() => Updater.StartInstall(installer, release));
        // The log is read back through the program's --read-log switch, which must exit with 0.
        var (code, log) = CommandLineTests.Start("--read-log");
        Assert.AreEqual(0, code, log);
        StringAssert.Contains(log, "from " + Updater.CurrentText + " to 99.2.0");
        StringAssert.Contains(log, "could not be started");

        // An installer that fails has its ending logged; reg.exe refuses the installer's switches.
        var failing = Path.Combine(Path.GetDirectoryName(installer)!, "failing-setup.exe");
        // A copy of reg.exe under an installer's name starts, rejects the arguments and exits with
        // a non-zero code.
        File.Copy(Path.Combine(Environment.SystemDirectory, "reg.exe"), failing, true);
        using (var process = Updater.StartInstall(failing, release))
        {
            Assert.IsTrue(process.WaitForExit(60_000));
            Assert.AreNotEqual(0, process.ExitCode);
        }
        // Polls, since the installer's ending is in the log only some time after the exit.
        Assert.IsTrue(StartTests.WaitFor(() =>
            Encoding.UTF8.GetString(ProtectedFile.ReadAllBytes(Updater.LogPath)).Contains("The installer ended with code 1.")));
    }

    [TestMethod]
    public void OnlyAHigherVersionWithAnInstallerIsAnUpdate()
    {
        static Updater.Release? Read(string json, string current, Architecture architecture = Architecture.X64)
        {
            using var feed = JsonDocument.Parse(json);
            return Updater.Newer(feed.RootElement, current, architecture);
        }
        const string Assets = """
            "assets": [
              { "name": "checksums.txt", "browser_download_url": "http://x/sums" },
              { "name": "ExplorerNative-Setup-x64.exe", "browser_download_url": "http://x/x64" },
              { "name": "ExplorerNative-Setup-arm64.exe", "browser_download_url": "http://x/arm64" } ]
            """;
        // "v2.1" is read as 2.1.0, the notes are trimmed, and the x64 asset is chosen over
        // checksums and arm64.
        var release = Read($$"""{ "tag_name": "v2.1", "body": " Notes. ", {{Assets}} }""", "2.0.9");
        Assert.AreEqual(new Updater.Release("2.1.0", "Notes.", "http://x/x64"), release);
        Assert.AreEqual("http://x/arm64", Read($$"""{ "tag_name": "2.1.0", {{Assets}} }""", "2.0.0", Architecture.Arm64)!.DownloadUrl);
        Assert.IsNull(Read($$"""{ "tag_name": "2.1", {{Assets}} }""", "2.1.0"), "the same version is not an update");
        // The feed's 1.10.0 is older than the current 1.10.1, so there is no update.
        Assert.IsNull(Read($$"""{ "tag_name": "1.10.0", {{Assets}} }""", "1.10.1"));
        // Compared as numbers 10 is above 9, so 1.10.0 is newer than 1.9.0.
        Assert.IsNotNull(Read($$"""{ "tag_name": "1.10.0", {{Assets}} }""", "1.9.0"), "versions compare as numbers");
        // A release without an installer, a tag that is not a version, and an error body without
        // one all throw InvalidDataException rather than returning null.
        Assert.ThrowsExactly<InvalidDataException>(() => Read("""{ "tag_name": "3.0.0", "assets": [] }""", "1.0.0"));
        Assert.ThrowsExactly<InvalidDataException>(() => Read($$"""{ "tag_name": "nightly", {{Assets}} }""", "1.0.0"));
        Assert.ThrowsExactly<InvalidDataException>(() => Read("""{ "message": "Not Found" }""", "1.0.0"));
    }
}
