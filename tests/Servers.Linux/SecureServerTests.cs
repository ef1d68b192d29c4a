/*
 * Starts the program's SFTP and FTP servers in this process on a fresh temporary folder and drives
 * them with real command-line clients: sftp, ssh-keyscan, ssh-keygen and curl. Each test gets its
 * own work folder from MakeFolders: it holds the shared folder, with hello.txt and an empty "old"
 * folder, and upload.txt outside the share. RemoveFolders deletes the work folder after the test.
 * Servers are created on port 0, started, and then reached on server.Port, and each is disposed
 * when its test ends. Run launches every client and returns its exit code with standard output and
 * error joined, which the assertions check along with the files left on disk.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ExplorerNative.Tests.Linux;

/// <summary>
/// The SFTP server and FTP over TLS, which need what Wine 8 lacks, talked to by the clients people
/// use: OpenSSH's sftp and curl.
/// </summary>
[TestClass]
public sealed class SecureServerTests
{
    private const string User = "alice";
    /// <summary>
    /// The password contains a space, so it is quoted for curl and placed in single quotes in the
    /// askpass script.
    /// </summary>
    private const string Password = "correct horse";

    /// <summary>
    /// Both are set in MakeFolders: _work is the root deleted in cleanup, and _folder is the shared
    /// root inside it.
    /// </summary>
    private string _folder = "";
    private string _work = "";

    [TestInitialize]
    public void MakeFolders()
    {
        _work = Directory.CreateTempSubdirectory("served-").FullName;
        _folder = Path.Combine(_work, "shared");
        // An empty "old" folder is made so the client's rmdir has something to remove.
        Directory.CreateDirectory(Path.Combine(_folder, "old"));
        File.WriteAllText(Path.Combine(_folder, "hello.txt"), "hello from the share");
        // upload.txt sits one level above the share, so the escape test's ../upload.txt names a
        // file that really exists.
        File.WriteAllText(Path.Combine(_work, "upload.txt"), "sent by the client");
    }

    [TestCleanup]
    public void RemoveFolders()
    {
        // Errors while deleting are ignored, so cleanup never turns a passing test into a failure.
        try { Directory.Delete(_work, true); } catch { }
    }

    // ---------------------------------------------------------------- SFTP

    [TestMethod]
    public void SftpClientListsGetsPutsRenamesAndRemoves()
    {
        using var server = new SftpServer(_folder, 0, User, Password, readOnly: false, SftpServer.NewHostKey());
        server.Start();

        // The commands run in order in one session. The rename acts on the file put just before
        // it, and hello.txt is fetched before it is removed.
        var (code, output) = Sftp(server.Port, Password,
            "ls -l", "get hello.txt " + Path.Combine(_work, "got.txt"), "put " + Path.Combine(_work, "upload.txt") + " sent.txt",
            "rename sent.txt renamed.txt", "mkdir made", "rmdir old", "rm hello.txt");

        Assert.AreEqual(0, code, output);
        StringAssert.Contains(output, "hello.txt");
        Assert.IsTrue(File.Exists(Path.Combine(_work, "got.txt")), output);
        Assert.AreEqual("hello from the share", File.ReadAllText(Path.Combine(_work, "got.txt")));
        Assert.AreEqual("sent by the client", File.ReadAllText(Path.Combine(_folder, "renamed.txt")));
        Assert.IsFalse(File.Exists(Path.Combine(_folder, "sent.txt")));
        Assert.IsTrue(Directory.Exists(Path.Combine(_folder, "made")));
        Assert.IsFalse(Directory.Exists(Path.Combine(_folder, "old")));
        Assert.IsFalse(File.Exists(Path.Combine(_folder, "hello.txt")));
    }

    [TestMethod]
    public void SftpReadOnlyShareRefusesWritesAndKeepsTheFolderOutOfReach()
    {
        using var server = new SftpServer(_folder, 0, User, Password, readOnly: true, SftpServer.NewHostKey());
        server.Start();

        // Each attempt is a separate session. Exit codes are ignored and the outputs serve only as
        // failure messages.
        var (_, put) = Sftp(server.Port, Password, "put " + Path.Combine(_work, "upload.txt") + " sent.txt");
        var (_, remove) = Sftp(server.Port, Password, "rm hello.txt");
        // Asks for a path just outside the share; the check is that no file arrives.
        var (_, escape) = Sftp(server.Port, Password, "get ../upload.txt " + Path.Combine(_work, "escaped.txt"));

        StringAssert.Contains(put, "Permission denied");
        Assert.IsFalse(File.Exists(Path.Combine(_folder, "sent.txt")), put);
        Assert.IsTrue(File.Exists(Path.Combine(_folder, "hello.txt")), remove);
        Assert.IsFalse(File.Exists(Path.Combine(_work, "escaped.txt")), escape);
    }

    [TestMethod]
    public void SftpHostKeyIsTheOneTheFingerprintNames()
    {
        var key = SftpServer.NewHostKey();
        using var server = new SftpServer(_folder, 0, User, Password, readOnly: false, key);
        server.Start();

        // ssh-keyscan prints the server's ECDSA host key as a known-hosts line. It is saved to a
        // file so ssh-keygen can print that key's SHA-256 fingerprint, which must contain the text
        // Fingerprint gives for the key.
        var (code, scanned) = Run("ssh-keyscan", $"-p {server.Port} -t ecdsa 127.0.0.1");
        Assert.AreEqual(0, code, scanned);
        File.WriteAllText(Path.Combine(_work, "scanned"), scanned);
        var (_, print) = Run("ssh-keygen", "-l -E sha256 -f " + Path.Combine(_work, "scanned"));

        StringAssert.Contains(print, SftpServer.Fingerprint(key));
    }

    [TestMethod]
    public void SftpWrongPasswordIsRefused()
    {
        using var server = new SftpServer(_folder, 0, User, Password, readOnly: false, SftpServer.NewHostKey());
        server.Start();

        // NumberOfPasswordPrompts=1 in Sftp means one wrong password ends the session without
        // retries.
        var (code, output) = Sftp(server.Port, "not the password", "rm hello.txt");

        Assert.AreNotEqual(0, code, output);
        StringAssert.Contains(output, "Permission denied");
        Assert.IsTrue(File.Exists(Path.Combine(_folder, "hello.txt")));
    }

    // ---------------------------------------------------------------- FTP over TLS

    [TestMethod]
    public void FtpsClientListsUploadsAndDownloadsInsideTls()
    {
        using var certificate = Certificate();
        using var server = new FtpServer(_folder, 0, User, Password, readOnly: false, certificate, null, requireTls: true);
        server.Start();
        var url = $"ftp://127.0.0.1:{server.Port}/";

        // --ssl-reqd makes curl fail rather than carry on unencrypted, and -k accepts the
        // self-signed certificate. The URL ending in a slash lists the share's root.
        var (listed, list) = Run("curl", $"-sS --ssl-reqd -k --user {User}:\"{Password}\" {url}");
        var (sent, put) = Run("curl", $"-sS --ssl-reqd -k --user {User}:\"{Password}\" -T {Path.Combine(_work, "upload.txt")} {url}sent.txt");
        var (got, get) = Run("curl", $"-sS --ssl-reqd -k --user {User}:\"{Password}\" -o {Path.Combine(_work, "got.txt")} {url}hello.txt");

        Assert.AreEqual(0, listed, list);
        StringAssert.Contains(list, "hello.txt");
        Assert.AreEqual(0, sent, put);
        Assert.AreEqual("sent by the client", File.ReadAllText(Path.Combine(_folder, "sent.txt")));
        Assert.AreEqual(0, got, get);
        Assert.AreEqual("hello from the share", File.ReadAllText(Path.Combine(_work, "got.txt")));
    }

    [TestMethod]
    public void FtpEncryptedOnlyRefusesAPasswordInTheClear()
    {
        using var certificate = Certificate();
        using var server = new FtpServer(_folder, 0, User, Password, readOnly: false, certificate, null, requireTls: true);
        server.Start();

        // Without --ssl-reqd, curl sends the user name and password unencrypted. The server must
        // answer with FTP reply 530, "not logged in".
        var (code, output) = Run("curl", $"-sS --user {User}:\"{Password}\" ftp://127.0.0.1:{server.Port}/");

        Assert.AreNotEqual(0, code);
        StringAssert.Contains(output, "530");
    }

    // ---------------------------------------------------------------- helpers

    // A certificate made the way the program makes the FTP server's.
    private static X509Certificate2 Certificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Explorer Native FTP server", key, HashAlgorithmName.SHA256);
        // The validity starts a day back, so a small clock difference cannot make the certificate
        // not yet valid.
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // Loads the certificate again from its PFX export, so the returned one holds its private
        // key as a loaded certificate does. The one just made is disposed on return.
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    // OpenSSH's sftp with its commands on standard input (a batch file would turn passwords off),
    // given the password through SSH_ASKPASS.
    private (int Code, string Output) Sftp(int port, string password, params string[] commands)
    {
        var askpass = Path.Combine(_work, "askpass.sh");
        // A script that prints the password, which ssh runs when it asks for one. The file is made
        // readable and executable by the user only.
        File.WriteAllText(askpass, "#!/bin/sh\necho '" + password + "'\n");
        File.SetUnixFileMode(askpass, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var environment = new Dictionary<string, string>
        {
            ["SSH_ASKPASS"] = askpass, ["SSH_ASKPASS_REQUIRE"] = "force", ["DISPLAY"] = ":0",
        };
        // Host key checking is off and the known-hosts file is /dev/null, so each new host key is
        // accepted without a prompt and never stored. Only password login is tried.
        return Run("sftp", $"-P {port} -o StrictHostKeyChecking=no -o UserKnownHostsFile=/dev/null " +
            $"-o PreferredAuthentications=password -o NumberOfPasswordPrompts=1 {User}@127.0.0.1", environment,
            string.Join("\n", commands) + "\n");
    }

    private static (int Code, string Output) Run(string program, string arguments, Dictionary<string, string>? environment = null, string input = "")
    {
        var start = new ProcessStartInfo(program, arguments)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false,
        };
        foreach (var (name, value) in environment ?? []) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        // Input is written and the stream closed first, so the client sees the end of its
        // commands.
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        // Both streams are read at the same time, so neither pipe can fill up and stall the
        // process.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        // After 60 seconds the whole process tree is killed and the result is -1 with "timed out".
        if (!process.WaitForExit(60_000)) { process.Kill(true); return (-1, "timed out"); }
        // The wait without a timeout also waits for the redirected output to finish, so the reads
        // below are complete.
        process.WaitForExit();
        return (process.ExitCode, output.Result + errors.Result);
    }
}
