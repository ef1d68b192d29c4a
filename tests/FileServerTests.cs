/*
 * Runs the FTP and SMB servers end to end. Each test builds a Settings object that points at a
 * fresh temporary folder, hands it to FileServers.Apply, then drives the running servers with
 * FluentFTP, SMBLibrary's SMB2Client or a raw FTP control socket, and checks the effect on disk.
 * MakeFolder runs before every test to create the shared folder with hello.txt and an empty old
 * subfolder, and RemoveFolder deletes the whole temporary tree afterwards. The later tests call
 * ServedFolder, SignInThrottle and FtpServer directly to pin down path resolution, password
 * throttling, partial uploads, read-only shares and error classing. Tests that change a static
 * such as FileServers.LookAgainEvery or TailscaleWeb.ExePath put the old value back in a finally
 * block.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using FluentFTP;
using SMBLibrary;
using SMBLibrary.Client;

namespace ExplorerNative.Tests;

/// <summary>
/// The file servers as the program runs them: settings handed to <see cref="FileServers"/>, real
/// clients on 127.0.0.1 (FluentFTP, SMBLibrary's own SMB 2 client), and the rules underneath.
/// </summary>
[TestClass]
public sealed class FileServerTests
{
    /// <summary>
    /// Every server in these tests is configured with these credentials, and every FTP and SMB
    /// client signs in with the same pair.
    /// </summary>
    private const string User = "alice";
    private const string Password = "correct horse";

    /// <summary>
    /// MakeFolder sets both fields for each test: _work is the temporary root that cleanup removes,
    /// and _folder is the shared directory inside it whose contents the tests check.
    /// </summary>
    private string _work = "";
    private string _folder = "";

    [TestInitialize]
    public void MakeFolder()
    {
        // A fresh temporary directory per test keeps one test's uploads, renames and deletions
        // from leaking into the next.
        _work = Directory.CreateTempSubdirectory("servers").FullName;
        _folder = Path.Combine(_work, "shared");
        // Every test starts from this exact content: one empty subfolder named old and hello.txt
        // with a known sentence. Several tests compare listings against exactly these two names.
        Directory.CreateDirectory(Path.Combine(_folder, "old"));
        File.WriteAllText(Path.Combine(_folder, "hello.txt"), "hello from the share");
    }

    [TestCleanup]
    public void RemoveFolder()
    {
        // Deletion can fail while a server or client still holds a handle, so the error is
        // swallowed and cleanup cannot turn a passing test into a failure.
        try { Directory.Delete(_work, true); } catch { }
    }

    // ---------------------------------------------------------------- the jobs

    [TestMethod]
    public async Task FtpSharesTheFolderWithListGetPutRenameDeleteAndFolders()
    {
        var settings = Ftp(FreePort());
        var said = new List<string>();
        // Said can be called from other threads, so entries are added under a lock. Each entry is
        // the message id and the sentence joined by a colon, which is the form the started message
        // below is matched against.
        using var servers = new FileServers { Said = (id, sentence) => { lock (said) said.Add(id + ": " + sentence); } };

        await servers.Apply(settings, true);

        CollectionAssert.Contains(said, $"server.started: The FTP server is on, sharing {_folder} on port {settings.FtpServerPort}");
        using var client = new FtpClient("127.0.0.1", User, Password, settings.FtpServerPort);
        client.Connect();
        // AreEquivalent ignores order, so the root listing has to hold exactly the two entries
        // MakeFolder created, in any order.
        CollectionAssert.AreEquivalent(new[] { "hello.txt", "old" }, client.GetListing("/").Select(i => i.Name).ToArray());
        Assert.IsTrue(client.DownloadBytes(out var got, "/hello.txt"));
        Assert.AreEqual("hello from the share", Encoding.UTF8.GetString(got));
        Assert.AreEqual(FtpStatus.Success, client.UploadBytes("sent"u8.ToArray(), "/old/sent.txt"));
        // The order of these steps matters. The upload lands in old, the rename moves it to the
        // root, and only then is old deleted, so DeleteDirectory runs against an empty folder.
        client.Rename("/old/sent.txt", "/renamed.txt");
        client.CreateDirectory("/made");
        client.DeleteFile("/hello.txt");
        client.DeleteDirectory("/old");

        // Each change is checked on disk rather than through the client, which proves the FTP
        // commands reached the real folder.
        Assert.AreEqual("sent", File.ReadAllText(Path.Combine(_folder, "renamed.txt")));
        Assert.IsTrue(Directory.Exists(Path.Combine(_folder, "made")));
        Assert.IsFalse(File.Exists(Path.Combine(_folder, "hello.txt")));
        Assert.IsFalse(Directory.Exists(Path.Combine(_folder, "old")));
    }

    [TestMethod]
    public async Task SmbSharesTheFolderUnderItsShareNameOnTheSettingsPort()
    {
        var settings = Smb(FreePort(), readOnly: false);
        using var servers = new FileServers();

        await servers.Apply(settings, false);

        // The status text is passed as the assert message, so a server that did not start shows
        // its reason in the test output.
        Assert.IsTrue(servers.IsRunning(FileServers.Kind.Smb), servers.StatusOf(FileServers.Kind.Smb));
        var (client, share) = SmbConnect(settings.SmbServerPort, Password);
        try
        {
            // IsSubsetOf is used rather than an exact match, so any extra rows the directory query
            // returns do not fail the test.
            CollectionAssert.IsSubsetOf(new[] { "hello.txt", "old" }, SmbList(share, ""));
            Assert.AreEqual("hello from the share", Encoding.UTF8.GetString(SmbRead(share, "hello.txt")));
            // The path uses a backslash, the separator SMB paths use, to write into the old
            // subfolder.
            Assert.AreEqual(NTStatus.STATUS_SUCCESS, SmbWrite(share, "old\\sent.txt", "sent"u8.ToArray()));
            Assert.AreEqual(NTStatus.STATUS_SUCCESS, SmbDelete(share, "hello.txt"));
        }
        finally { client.Disconnect(); }

        Assert.AreEqual("sent", File.ReadAllText(Path.Combine(_folder, "old", "sent.txt")));
        Assert.IsFalse(File.Exists(Path.Combine(_folder, "hello.txt")));
    }

    [TestMethod]
    public async Task AnSmbServerStoppedJustAfterAClientKnocksLeavesTheProgramRunning()
    {
        // SMBLibrary listens again on a pool thread after each knock; a stop in that moment ended the process.
        for (int i = 0; i < 100; i++)
        {
            // Each pass creates and starts a server, connects to it twice, and disposes it through
            // using at the end of the iteration. A hundred passes make it likely that one stop
            // lands inside the library's re-listen moment; the test passes if the process
            // survives.
            using var servers = new FileServers();
            var settings = Smb(FreePort(), readOnly: false);
            await servers.Apply(settings, false);
            Reaches(settings.SmbServerPort);
            Reaches(settings.SmbServerPort);
        }
    }

    [TestMethod]
    public async Task AChangedSettingRestartsThatServerAndLeavesTheOtherRunning()
    {
        // Both servers run from one Settings object, so the second Apply differs only in the FTP
        // port. The first port is kept to check that it was released.
        int first = FreePort();
        var settings = Ftp(first);
        var smb = Smb(FreePort(), readOnly: false);
        settings.SmbServerEnabled = true;
        settings.SmbServerFolder = smb.SmbServerFolder;
        settings.SmbServerPort = smb.SmbServerPort;
        settings.SmbServerUser = User;
        settings.SmbServerPassword = Password;
        var said = new List<string>();
        using var servers = new FileServers { Said = (id, sentence) => { lock (said) said.Add(sentence); } };
        await servers.Apply(settings, true);
        // The list is cleared after the first Apply so that only what the reconfiguration
        // announces is compared. Here entries are bare sentences without the id.
        said.Clear();

        // Clone leaves the running settings untouched, so the change is only the difference
        // between the two objects passed to Apply.
        var moved = settings.Clone();
        moved.FtpServerPort = FreePort();
        await servers.Apply(moved, true);

        // Exactly one sentence, about FTP on the new port, shows that the SMB server was not
        // restarted.
        CollectionAssert.AreEqual(new[] { $"The FTP server is on, sharing {_folder} on port {moved.FtpServerPort}" }, said);
        Assert.IsFalse(Reaches(first));
        Assert.IsTrue(Reaches(moved.FtpServerPort));
        Assert.IsTrue(Reaches(moved.SmbServerPort));
    }

    [TestMethod]
    public async Task AFolderThatIsNotThereIsWaitedForAndSharedOnceItIs()
    {
        // The folder named later is not created yet, so Apply has to leave the FTP server waiting
        // for it.
        var later = Path.Combine(_work, "later");
        var settings = Ftp(FreePort());
        settings.FtpServerFolder = later;
        // LookAgainEvery is static and shared by every FileServers instance. The 300 ms interval
        // speeds up this test and is restored in finally.
        var before = FileServers.LookAgainEvery;
        FileServers.LookAgainEvery = TimeSpan.FromMilliseconds(300);
        try
        {
            using var servers = new FileServers();
            await servers.Apply(settings, false);
            StringAssert.Contains(servers.StatusOf(FileServers.Kind.Ftp), "is waiting for " + later);
            // While the server is waiting, nothing listens on the port, so a connection attempt is
            // refused.
            Assert.IsFalse(Reaches(settings.FtpServerPort));

            Directory.CreateDirectory(later);

            // This polls until a periodic look finds the new folder and the server comes up; the
            // status is shown if that never happens.
            Assert.IsTrue(StartTests.WaitFor(() => servers.IsRunning(FileServers.Kind.Ftp), 10), servers.StatusOf(FileServers.Kind.Ftp));
            Assert.IsTrue(Reaches(settings.FtpServerPort));
        }
        finally { FileServers.LookAgainEvery = before; }
    }

    [TestMethod]
    public async Task TailscaleForwardsTheServersPortsAndTakesThemBack()
    {
        // A tailscale.exe that keeps its forwards in a file, as the real one keeps them in its state.
        var exe = Path.Combine(_work, "tailscale.cmd");
        // The batch script appends every argument line to calls.txt and handles four command
        // shapes. For status --json it prints a DNS name. For serve status --json it prints
        // forward.json, or an empty object if that file is absent. A second argument of --bg
        // writes forward.json, and a fourth argument of off deletes it. Anything else exits with
        // code 1.
        File.WriteAllText(exe, string.Join("\r\n",
            "@echo off",
            "echo %*>>\"%~dp0calls.txt\"",
            "if \"%1 %2\"==\"status --json\" (echo {\"Self\":{\"DNSName\":\"this-pc.example.ts.net.\"}}& exit /b 0)",
            "if \"%1 %2 %3\"==\"serve status --json\" (if exist \"%~dp0forward.json\" (type \"%~dp0forward.json\") else (echo {}))& exit /b 0",
            "if \"%2\"==\"--bg\" (echo {\"TCP\":{\"%4\":{\"TCPForward\":\"127.0.0.1:%4\"}}}>\"%~dp0forward.json\"& exit /b 0)",
            "if \"%4\"==\"off\" (del \"%~dp0forward.json\"& exit /b 0)",
            "exit /b 1", ""));
        // ExePath is static, so the previous value is saved here and restored in finally.
        var before = TailscaleWeb.ExePath;
        TailscaleWeb.ExePath = exe;
        try
        {
            var settings = Smb(FreePort(), readOnly: false);
            using var servers = new FileServers();
            await servers.Apply(settings, false);
            // UseTailscale is still false, so the first Apply must not create any forward.
            Assert.IsFalse(File.Exists(Path.Combine(_work, "forward.json")));

            // The switch takes effect on the running server, both ways.
            servers.UseTailscale = true;
            await servers.Apply(settings, false);
            // The status reports the DNS name without the trailing dot that the status output
            // carries.
            StringAssert.Contains(servers.StatusOf(FileServers.Kind.Smb), $"reach it at this-pc.example.ts.net, port {settings.SmbServerPort}");
            Assert.IsTrue(File.Exists(Path.Combine(_work, "forward.json")));
            servers.UseTailscale = false;
            await servers.Apply(settings, false);
            Assert.IsFalse(File.Exists(Path.Combine(_work, "forward.json")));
            servers.UseTailscale = true;
            await servers.Apply(settings, false);
            Assert.IsTrue(File.Exists(Path.Combine(_work, "forward.json")));

            // Turning the SMB server off must also take its forward back, so forward.json must be
            // gone afterwards.
            var off = settings.Clone();
            off.SmbServerEnabled = false;
            await servers.Apply(off, false);

            Assert.IsFalse(File.Exists(Path.Combine(_work, "forward.json")));
            // calls.txt holds every argument line the script received, so these checks pin the
            // exact add and remove commands built from the SMB port.
            var calls = File.ReadAllLines(Path.Combine(_work, "calls.txt"));
            CollectionAssert.Contains(calls, $"serve --bg --tcp {settings.SmbServerPort} tcp://127.0.0.1:{settings.SmbServerPort}");
            CollectionAssert.Contains(calls, $"serve --tcp={settings.SmbServerPort} off");
        }
        finally { TailscaleWeb.ExePath = before; }
    }

    // ---------------------------------------------------------------- the rules

    [TestMethod]
    public void PathsStayInsideTheSharedFolderAndNameNoDevices()
    {
        // Resolve joins a client path onto the shared folder. It accepts forward slashes and
        // repeated or trailing separators, and an empty path gives the folder itself.
        Assert.AreEqual(Path.Combine(_folder, "old", "x.txt"), ServedFolder.Resolve(_folder, "old/x.txt"));
        Assert.AreEqual(_folder, ServedFolder.Resolve(_folder, ""));
        Assert.AreEqual(Path.Combine(_folder, "old"), ServedFolder.Resolve(_folder, "//old/"));
        // The refused names cover climbing out with .. in either slash style, a drive-relative
        // C:x, a named stream after a colon, and device names regardless of case, extension or
        // trailing space. They also cover names ending in a dot or space, wildcards and a control
        // character. Each refusal gives null.
        foreach (var refused in new[] { "..", "old/../../x", "../shared2/x", "old\\..\\..\\x", "C:x", "old/x.txt:stream",
                                        "CON", "nul.txt", "Com1", "lpt9.log", "aux .txt", "name.", "name ", "a*b", "a?b", "a\u0001b" })
            Assert.IsNull(ServedFolder.Resolve(_folder, refused), refused);
        // A folder next door whose name starts the same is not inside.
        Directory.CreateDirectory(_folder + "2");
        // The sibling folder's name starts with the same characters as _folder, so a bare
        // string-prefix check would count it as inside; Resolve must still refuse it.
        Assert.IsNull(ServedFolder.Resolve(_folder, "../shared2"));

        // A name that merely begins with a device name, here CON, is an ordinary file and must
        // still appear in the listing.
        File.WriteAllText(Path.Combine(_folder, "CONTENT.txt"), "not a device");
        CollectionAssert.Contains(ServedFolder.List(_folder, _folder).Select(e => e.Name).ToList(), "CONTENT.txt");
    }

    [TestMethod]
    public void WrongPasswordsBlockAnAddressForAWhileAndOnlyThatAddress()
    {
        // Clock lets the test move time forward by hand instead of waiting out the real block and
        // window.
        var clock = new Clock();
        var throttle = new SignInThrottle(clock);
        var guesser = IPAddress.Parse("192.0.2.7");
        var other = IPAddress.Parse("192.0.2.8");

        // Failed returns true only on the failure that starts a block. The first MaxWrong minus
        // one wrong passwords return false, and the MaxWrong-th returns true.
        for (int i = 1; i < SignInThrottle.MaxWrong; i++) Assert.IsFalse(throttle.Failed(guesser), "blocked after " + i);
        Assert.IsTrue(throttle.Failed(guesser));
        Assert.IsTrue(throttle.IsBlocked(guesser));
        // Blocks are kept per address, so the neighbouring address is unaffected.
        Assert.IsFalse(throttle.IsBlocked(other));
        // The right password does not lift a block early.
        throttle.Succeeded(guesser);
        Assert.IsTrue(throttle.IsBlocked(guesser));

        // Advancing exactly BlockFor lifts the block and restarts the count, so one more wrong
        // password does not block again.
        clock.Now += SignInThrottle.BlockFor;
        Assert.IsFalse(throttle.IsBlocked(guesser));
        Assert.IsFalse(throttle.Failed(guesser), "the count starts again after a block");

        // Wrong passwords spread wider than the window never add up to a block.
        var slow = IPAddress.Parse("192.0.2.9");
        for (int i = 0; i < SignInThrottle.MaxWrong * 2; i++)
        {
            // Time jumps by a whole Window before every run of MaxWrong minus one failures, so no
            // window ever holds MaxWrong of them. For example, with a MaxWrong of 5 the clock
            // moves at i = 0, 4 and 8, giving groups of four across ten failures.
            if (i % (SignInThrottle.MaxWrong - 1) == 0) clock.Now += SignInThrottle.Window;
            Assert.IsFalse(throttle.Failed(slow), "blocked at " + i);
        }
    }

    [TestMethod]
    public void FtpWrongPasswordsAreCountedAcrossConnectionsAndThenTheAddressIsTurnedAway()
    {
        // With port 0 the server picks a free port, which the test reads back from server.Port.
        using var server = new FtpServer(_folder, 0, User, Password, readOnly: false);
        server.Start();

        var replies = new List<string>();
        // The loop allows up to four connections of three tries each and stops as soon as the
        // block reply appears. Reaching the block across connections shows the count follows the
        // address, not the connection.
        for (int connection = 0; connection < 4 && !replies.Contains("421 blocked"); connection++)
        {
            using var ftp = new RawFtp(server.Port);
            for (int i = 0; i < 3; i++)
            {
                ftp.Send("USER " + User);
                var reply = ftp.Send("PASS wrong guess");
                // Only a 421 whose text begins with Too many is recorded as the block. Every other
                // reply is reduced to its three-digit code.
                replies.Add(reply.StartsWith("421 Too many") ? "421 blocked" : reply[..3]);
                if (reply.StartsWith("421")) break;
            }
        }

        // The block must arrive on exactly the MaxWrong-th wrong password and must be the last
        // reply recorded.
        Assert.AreEqual(SignInThrottle.MaxWrong, replies.Count, string.Join(", ", replies));
        Assert.AreEqual("421 blocked", replies[^1]);
        using var later = new RawFtp(server.Port);
        // A fresh connection from the blocked address is refused in the greeting itself, before
        // any command is sent.
        StringAssert.StartsWith(later.Greeting, "421 Too many wrong passwords");
    }

    [TestMethod]
    public void AnFtpUploadArrivesUnderATemporaryNameAndABrokenOneChangesNothing()
    {
        using var server = new FtpServer(_folder, 0, User, Password, readOnly: false);
        server.Start();
        using var ftp = new RawFtp(server.Port);
        ftp.SignIn(User, Password);
        // Counts the partial files for hello.txt in the shared folder by their ~hello.txt. prefix
        // and .part suffix.
        int Parts() => Directory.GetFiles(_folder).Count(f => Path.GetFileName(f).StartsWith("~hello.txt.") && f.EndsWith(".part"));

        // A whole upload replaces the file, but only once the whole of it is there.
        var data = ftp.Passive();
        // A 150 reply means the server accepted STOR and is waiting for data on the passive
        // connection opened just before.
        StringAssert.StartsWith(ftp.Send("STOR hello.txt"), "150");
        data.Send(Encoding.UTF8.GetBytes("new "));
        // After the first four bytes a part file exists while hello.txt still holds its old text.
        Assert.IsTrue(StartTests.WaitFor(() => Parts() == 1, 10));
        Assert.AreEqual("hello from the share", File.ReadAllText(Path.Combine(_folder, "hello.txt")));
        data.Send(Encoding.UTF8.GetBytes("words"));
        data.Close();
        // The 226 reply arrives once the data connection is closed, and from then on hello.txt
        // holds the complete new text.
        StringAssert.StartsWith(ftp.Read(), "226");
        Assert.AreEqual("new words", File.ReadAllText(Path.Combine(_folder, "hello.txt")));

        // One that breaks off (here the server stopping under it) leaves the old file as it was and
        // no part behind.
        data = ftp.Passive();
        StringAssert.StartsWith(ftp.Send("STOR hello.txt"), "150");
        data.Send(Encoding.UTF8.GetBytes("cut off"));
        Assert.IsTrue(StartTests.WaitFor(() => Parts() == 1, 10));
        // Disposing the server in the middle of the transfer breaks the upload. The part file must
        // then be removed and the earlier content kept.
        server.Dispose();
        Assert.IsTrue(StartTests.WaitFor(() => Parts() == 0, 10));
        Assert.AreEqual("new words", File.ReadAllText(Path.Combine(_folder, "hello.txt")));
        data.Dispose();
    }

    [TestMethod]
    public async Task ReadOnlySharesRefuseEveryChange()
    {
        // This FtpServer is built with readOnly set to true. Every changing command, including
        // RNFR before any RNTO, must be answered with 550.
        using var ftpServer = new FtpServer(_folder, 0, User, Password, readOnly: true);
        ftpServer.Start();
        using (var ftp = new RawFtp(ftpServer.Port))
        {
            ftp.SignIn(User, Password);
            StringAssert.StartsWith(ftp.Send("STOR new.txt"), "550");
            StringAssert.StartsWith(ftp.Send("APPE hello.txt"), "550");
            StringAssert.StartsWith(ftp.Send("DELE hello.txt"), "550");
            StringAssert.StartsWith(ftp.Send("MKD made"), "550");
            StringAssert.StartsWith(ftp.Send("RMD old"), "550");
            StringAssert.StartsWith(ftp.Send("RNFR hello.txt"), "550");
        }

        // The same rule is checked through FileServers and SMB: reads work, while creating,
        // overwriting, deleting and making a folder all return access denied.
        var settings = Smb(FreePort(), readOnly: true);
        using var servers = new FileServers();
        await servers.Apply(settings, false);
        var (client, share) = SmbConnect(settings.SmbServerPort, Password);
        try
        {
            Assert.AreEqual("hello from the share", Encoding.UTF8.GetString(SmbRead(share, "hello.txt")));
            Assert.AreEqual(NTStatus.STATUS_ACCESS_DENIED, SmbWrite(share, "new.txt", [1]));
            Assert.AreEqual(NTStatus.STATUS_ACCESS_DENIED, SmbWrite(share, "hello.txt", [1]));
            Assert.AreEqual(NTStatus.STATUS_ACCESS_DENIED, SmbDelete(share, "hello.txt"));
            // FILE_CREATE combined with FILE_DIRECTORY_FILE asks for a new directory, the SMB
            // counterpart of MKD.
            var made = share.CreateFile(out _, out _, "made", AccessMask.GENERIC_READ, 0, ShareAccess.Read, CreateDisposition.FILE_CREATE,
                CreateOptions.FILE_DIRECTORY_FILE, null);
            Assert.AreEqual(NTStatus.STATUS_ACCESS_DENIED, made);
        }
        finally { client.Disconnect(); }

        // The folder must end exactly as MakeFolder left it, which shows that no refused request
        // had a partial effect.
        CollectionAssert.AreEquivalent(new[] { "hello.txt", "old" },
            Directory.EnumerateFileSystemEntries(_folder).Select(Path.GetFileName).ToArray());
        Assert.AreEqual("hello from the share", File.ReadAllText(Path.Combine(_folder, "hello.txt")));
    }

    [TestMethod]
    public void ProblemsAreClassedForTheClientsReply()
    {
        var path = Path.Combine(_folder, "hello.txt");
        // Of runs an action that is expected to throw and returns how ServedFolder.Classify
        // classes its exception. An action that does not throw fails the test.
        ServedProblem Of(Action action)
        {
            try { action(); }
            catch (Exception e) { return ServedFolder.Classify(e); }
            Assert.Fail("nothing went wrong");
            return ServedProblem.Other;
        }

        Assert.AreEqual(ServedProblem.NotFound, Of(() => File.OpenRead(Path.Combine(_folder, "missing.txt"))));
        // A missing parent folder is classed the same as a missing file.
        Assert.AreEqual(ServedProblem.NotFound, Of(() => File.OpenRead(Path.Combine(_folder, "missing", "x.txt"))));
        // FileShare.None holds hello.txt exclusively, so the second open fails with a sharing
        // conflict, which must be classed InUse.
        using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.AreEqual(ServedProblem.InUse, Of(() => File.OpenRead(path)));
        Assert.AreEqual(ServedProblem.Denied, ServedFolder.Classify(new UnauthorizedAccessException()));
        Assert.AreEqual(ServedProblem.DiskFull, ServedFolder.Classify(new IOException("full", unchecked((int)0x80070070))));
        // An IOException without a recognised HResult, or an exception of another type, falls back
        // to Other.
        Assert.AreEqual(ServedProblem.Other, ServedFolder.Classify(new IOException("something else")));
        Assert.AreEqual(ServedProblem.Other, ServedFolder.Classify(new InvalidOperationException()));
    }

    // ---------------------------------------------------------------- helpers

    private Settings Ftp(int port)
    {
        // Starts from validated defaults and turns on only FTP, so SMB stays off unless a test
        // sets it as well.
        var s = new Settings().Validated();
        s.FtpServerEnabled = true;
        s.FtpServerFolder = _folder;
        s.FtpServerPort = port;
        s.FtpServerUser = User;
        s.FtpServerPassword = Password;
        return s;
    }

    private Settings Smb(int port, bool readOnly)
    {
        // Starts from validated defaults and turns on only SMB, with the read-only switch taken
        // from the caller.
        var s = new Settings().Validated();
        s.SmbServerEnabled = true;
        s.SmbServerFolder = _folder;
        s.SmbServerPort = port;
        s.SmbServerUser = User;
        s.SmbServerPassword = Password;
        s.SmbServerReadOnly = readOnly;
        return s;
    }

    // A port nothing holds now, with room above it for FTP's transfer ports.
    private static int FreePort()
    {
        // Binding to port 0 lets the OS pick a free loopback port, and the listener is stopped at
        // once so a server can take that port. A port of 60000 or above, say 61000, is discarded
        // and another is probed.
        while (true)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            if (port < 60000) return port;
        }
    }

    /// <summary>
    /// A successful TCP connect means something listens on the port; a refused connection returns
    /// false.
    /// </summary>
    private static bool Reaches(int port)
    {
        try
        {
            using var socket = new TcpClient();
            socket.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException) { return false; }
    }

    /// <summary>
    /// A TimeProvider whose current time is a public field, so tests can move it forward by adding
    /// time spans.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    // SMBLibrary's client connects on a port of its own through a Connect it keeps to itself.
    private static (SMB2Client Client, ISMBFileStore Share) SmbConnect(int port, string password)
    {
        // Connect with an explicit port is looked up by reflection with both public and non-public
        // binding flags, then invoked for loopback over direct TCP. It must return true.
        var client = new SMB2Client();
        var connect = typeof(SMB2Client).GetMethod("Connect", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null, [typeof(IPAddress), typeof(SMBTransportType), typeof(int)], null)!;
        Assert.IsTrue((bool)connect.Invoke(client, [IPAddress.Loopback, SMBTransportType.DirectTCPTransport, port])!);
        // Login uses an empty domain and the shared test credentials. The tree connect then opens
        // the share named Shared.
        Assert.AreEqual(NTStatus.STATUS_SUCCESS, client.Login("", User, password));
        var share = client.TreeConnect("Shared", out var status);
        Assert.AreEqual(NTStatus.STATUS_SUCCESS, status);
        return (client, share);
    }

    private static List<string> SmbList(ISMBFileStore share, string folder)
    {
        // Opens the folder as a directory handle, queries every entry with the * pattern, and
        // closes the handle before returning the names.
        Assert.AreEqual(NTStatus.STATUS_SUCCESS, share.CreateFile(out var handle, out _, folder, AccessMask.GENERIC_READ, 0,
            ShareAccess.Read | ShareAccess.Write, CreateDisposition.FILE_OPEN, CreateOptions.FILE_DIRECTORY_FILE, null));
        share.QueryDirectory(out var rows, handle, "*", FileInformationClass.FileDirectoryInformation);
        share.CloseFile(handle);
        return rows.Cast<FileDirectoryInformation>().Select(r => r.FileName).ToList();
    }

    private static byte[] SmbRead(ISMBFileStore share, string name)
    {
        Assert.AreEqual(NTStatus.STATUS_SUCCESS, share.CreateFile(out var handle, out _, name, AccessMask.GENERIC_READ, 0,
            ShareAccess.Read, CreateDisposition.FILE_OPEN, CreateOptions.FILE_NON_DIRECTORY_FILE, null));
        // A single read of up to 65536 bytes from offset 0 is enough for the small files used
        // here.
        share.ReadFile(out var data, handle, 0, 65536);
        share.CloseFile(handle);
        return data;
    }

    private static NTStatus SmbWrite(ISMBFileStore share, string name, byte[] bytes)
    {
        // FILE_OVERWRITE_IF creates the file or truncates an existing one. A refusal at this open
        // step is returned as it is, which is where a read-only share answers access denied.
        var status = share.CreateFile(out var handle, out _, name, AccessMask.GENERIC_WRITE, 0,
            ShareAccess.None, CreateDisposition.FILE_OVERWRITE_IF, CreateOptions.FILE_NON_DIRECTORY_FILE, null);
        if (status != NTStatus.STATUS_SUCCESS) return status;
        status = share.WriteFile(out _, handle, 0, bytes);
        share.CloseFile(handle);
        return status;
    }

    private static NTStatus SmbDelete(ISMBFileStore share, string name)
    {
        // The file is opened with DELETE access and FILE_DELETE_ON_CLOSE, so the deletion happens
        // when the handle closes and the close status is the result.
        var status = share.CreateFile(out var handle, out _, name, AccessMask.DELETE, 0,
            ShareAccess.Delete, CreateDisposition.FILE_OPEN, CreateOptions.FILE_DELETE_ON_CLOSE, null);
        if (status != NTStatus.STATUS_SUCCESS) return status;
        return share.CloseFile(handle);
    }

    /// <summary>An FTP control connection spoken line by line, for what a finished client hides.</summary>
    private sealed class RawFtp : IDisposable
    {
        private readonly TcpClient _socket;
        private readonly StreamReader _reader;
        private readonly Stream _stream;
        public readonly string Greeting;

        public RawFtp(int port)
        {
            _socket = new TcpClient();
            _socket.Connect(IPAddress.Loopback, port);
            _stream = _socket.GetStream();
            // A 20-second read timeout turns a missing reply into a failed test rather than a test
            // that hangs.
            _stream.ReadTimeout = 20_000;
            _reader = new StreamReader(_stream, Encoding.UTF8);
            // The server speaks first, so the greeting is read before any command; a blocked
            // address sees its refusal here.
            Greeting = Read();
        }

        public string Read()
        {
            // A null from ReadLine at the end of the stream becomes an empty string.
            var line = _reader.ReadLine() ?? "";
            // A reply over several lines ends on the line with its code and a space.
            while (line.Length > 3 && line[3] == '-')
            {
                var next = _reader.ReadLine() ?? "";
                // Continuation lines are skipped until one starts with the same three-digit code
                // followed by a space, and that line is returned as the reply.
                if (next.StartsWith(line[..3] + " ")) return next;
            }
            return line;
        }

        public string Send(string command)
        {
            // Each command ends with CRLF, and each send waits for exactly one reply.
            _stream.Write(Encoding.UTF8.GetBytes(command + "\r\n"));
            return Read();
        }

        public void SignIn(string user, string password)
        {
            Send("USER " + user);
            StringAssert.StartsWith(Send("PASS " + password), "230");
        }

        public Socket Passive()
        {
            var reply = Send("EPSV");
            StringAssert.StartsWith(reply, "229");
            // An EPSV reply carries the port between pipe characters, as in (|||50000|). Splitting
            // on | leaves the port as the fourth field.
            var port = int.Parse(reply.Split('|')[3]);
            var data = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            data.Connect(IPAddress.Loopback, port);
            return data;
        }

        public void Dispose() => _socket.Dispose();
    }
}
