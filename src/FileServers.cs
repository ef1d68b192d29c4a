using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using ExplorerNative.Smb;

namespace ExplorerNative;

/// <summary>
/// The three file servers, started together and matched to Preferences. <see cref="Apply"/> is the
/// only way they change: asked again, it starts, stops or replaces whatever is out of step.
/// Switching a server off is always a complete stop. The firewall rule is only written or removed
/// when asked for, and Tailscale only forwards ports when <see cref="UseTailscale"/> is set.
/// </summary>
internal sealed class FileServers : IDisposable
{
    internal enum Kind { Smb, Ftp, Sftp }

    /// <summary>
    /// Reconcile brings servers up in this order, so a clash is reported against servers that are
    /// switched on in any position.
    /// </summary>
    public static readonly Kind[] All = [Kind.Smb, Kind.Ftp, Kind.Sftp];

    public const int DefaultSmbPort = 4450;
    public const int DefaultFtpPort = 2121;
    public const int DefaultSftpPort = 2222;

    /// <summary>
    /// What a server is asked to be, read from the settings. A value rather than <see cref="Settings"/>
    /// itself, because a restart has to compare the new ask with the running server.
    /// </summary>
    public sealed record Config(Kind Kind, bool Enabled, string Folder, int Port, string Share, string User, string Password, bool ReadOnly, string Key, bool EncryptedOnly = false);

    /// <summary>
    /// TCP ports run from 1 to 65535. Port 0 would mean any free port.
    /// </summary>
    public static bool IsPort(int port) => port >= 1 && port <= 65535;

    public static string NameOf(Kind kind) => kind switch { Kind.Smb => "SMB", Kind.Ftp => "FTP", _ => "SFTP" };

    /// <summary>What the person asked one server to be.</summary>
    public static Config Read(Settings s, Kind kind) => kind switch
    {
        Kind.Smb => new Config(kind, s.SmbServerEnabled, s.SmbServerFolder.Trim(), s.SmbServerPort, s.SmbServerShare.Trim(), s.SmbServerUser.Trim(), s.SmbServerPassword, s.SmbServerReadOnly, "", false),
        Kind.Ftp => new Config(kind, s.FtpServerEnabled, s.FtpServerFolder.Trim(), s.FtpServerPort, "", s.FtpServerUser.Trim(), s.FtpServerPassword, s.FtpServerReadOnly, s.FtpServerCertificate, s.FtpServerEncryptedOnly),
        _ => new Config(kind, s.SftpServerEnabled, s.SftpServerFolder.Trim(), s.SftpServerPort, "", s.SftpServerUser.Trim(), s.SftpServerPassword, s.SftpServerReadOnly, s.SftpServerHostKey, false),
    };

    /// <summary>
    /// Why this server could not be started, in words for a person, or null when it can. Its port is
    /// checked against the other servers that are switched on, FTP's data ports included.
    /// </summary>
    public static string? WhyNot(Config c, IEnumerable<Config>? others = null)
    {
        var what = NameOf(c.Kind);
        if (string.IsNullOrEmpty(c.Folder))
            return $"Choose the folder or drive to share for the {what} server.";
        if (!Path.IsPathFullyQualified(c.Folder))
            return $"The {what} server needs a whole path, such as D:\\Music or G:\\.";
        if (AppleMusic.Is(c.Folder))
            return "Apple Music is not a folder that can be shared.";
        if (!IsPort(c.Port))
            return $"The {what} server's port has to be a number from 1 to 65535.";
        if (string.IsNullOrEmpty(c.User))
            return $"Give the {what} server a user name.";
        if (c.User.IndexOfAny([' ', '\\', '/', ':', '@']) >= 0)
            return $"The {what} server's user name cannot have a space, a slash, a colon or an at sign in it.";
        // Length is counted in UTF-16 characters.
        if (c.Password.Length < ShortestPassword)
            return $"Give the {what} server a password of at least {ShortestPassword} characters. " +
                   "It is what stands between your files and anyone who can reach this PC.";
        if (c.Kind == Kind.Smb)
        {
            if (string.IsNullOrEmpty(c.Share)) return "Give the SMB share a name.";
            // Names longer than 80 characters are refused along with these characters.
            if (c.Share.Length > 80 || c.Share.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) >= 0)
                return "The SMB share's name cannot have a slash, a colon or a wildcard in it.";
        }
        if (others is not null)
            foreach (var o in others)
                if (o.Kind != c.Kind && o.Enabled)
                {
                    if (o.Port == c.Port)
                        return $"The {what} server and the {NameOf(o.Kind)} server cannot both use port {c.Port}.";
                    // Reaching here means the main ports differ, so the clash is with FTP's data
                    // ports. For two servers that are not FTP, PortsOf holds only the main port,
                    // which the check above has already compared. Both directions are checked
                    // because either server may be the FTP one.
                    if (Array.IndexOf(PortsOf(o), c.Port) >= 0 || Array.IndexOf(PortsOf(c), o.Port) >= 0)
                    {
                        // Picks out the FTP server of the pair, whichever of the two it is, so its
                        // data-port range can be named in the sentence.
                        var (ftp, _) = c.Kind == Kind.Ftp ? (c, o) : (o, c);
                        var extra = FtpPassivePorts(ftp.Port);
                        return $"The FTP server on port {ftp.Port} also uses ports {extra[0]} to {extra[^1]} for its transfers, " +
                               $"so the {NameOf((c.Kind == Kind.Ftp ? o : c).Kind)} server needs a port outside those.";
                    }
                }
        return null;
    }

    /// <summary>
    /// Makes the keys a server needs and writes them down, when Preferences has a server switched on
    /// but not its key yet: the FTP server's certificate and the SFTP server's host key. Returns
    /// whether anything was written.
    /// </summary>
    public static bool EnsureKeys(Settings s)
    {
        var changed = false;
        if (s.FtpServerEnabled && string.IsNullOrEmpty(s.FtpServerCertificate))
        {
            // On failure the certificate stays empty. The FTP server then runs without encryption,
            // or refuses to start when it is set to encrypted only.
            try { s.FtpServerCertificate = Convert.ToBase64String(NewCertificate()); changed = true; }
            catch { }
        }
        changed |= EnsureSftpKey(s);
        return changed;
    }

    /// <summary>A certificate for the FTP server's security, made by the person's own PC and never used to identify anyone.</summary>
    internal static byte[] NewCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Explorer Native FTP server", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, false));
        // Valid from a day back, so a client whose clock runs a little behind does not see the
        // certificate as not yet valid.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        // Exported with its key, so the server can load it back from the settings.
        return certificate.Export(X509ContentType.Pfx);
    }

    // ---------------------------------------------------------------- firewall

    /// <summary>
    /// Adds the <c>Explorer Native file servers</c> rule to Windows Firewall for this program, so a
    /// device on the network may reach the servers. Returns null once it is done or was there anyway,
    /// else why not, in words for a person.
    /// </summary>
    public static string? AllowThroughFirewall()
    {
        var exe = Environment.ProcessPath;
        // The path is placed inside quotes in the netsh arguments. A quote inside it would break
        // them up.
        if (string.IsNullOrEmpty(exe) || exe.Contains('"')) return "Explorer Native could not tell where it is running from.";
        if (FirewallAllows(exe)) return null;
        return RunNetsh(true, $"advfirewall firewall add rule name=\"{FirewallRule}\" dir=in action=allow program=\"{exe}\" protocol=TCP enable=yes profile=any", out _) switch
        {
            0 => null,
            -1223 => "The administrator question was answered No.",
            -1 => "Windows did not finish the change.",
            _ => "Windows Firewall refused the new rule.",
        };
    }

    /// <summary>Takes the rule back off. Removing one that is not there is not a failure.</summary>
    public static string? RemoveFromFirewall()
    {
        // Deleting by name removes the rule whichever program it was made for. Checking first
        // avoids an administrator question when there is nothing to remove.
        if (!FirewallAllows(Environment.ProcessPath ?? "", true)) return null;
        return RunNetsh(true, $"advfirewall firewall delete rule name=\"{FirewallRule}\"", out _) switch
        {
            0 => null,
            -1223 => "The administrator question was answered No.",
            -1 => "Windows did not finish the change.",
            _ => "Windows Firewall would not remove the rule.",
        };
    }

    /// <summary>
    /// Whether the rule is there for this program, read without asking for elevation. With
    /// <paramref name="anyProgram"/>, whether the rule is there at all.
    /// </summary>
    public static bool FirewallAllows(string? exe, bool anyProgram = false)
    {
        if (RunNetsh(false, $"advfirewall firewall show rule name=\"{FirewallRule}\" verbose", out var output) != 0)
            return false;
        // With anyProgram the path is not read, so an empty path from RemoveFromFirewall is enough
        // there.
        return anyProgram || output.Contains(exe!, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One run of netsh. Returns its exit code, -1 when it did not run or did not finish within a
    /// minute, and -1223 when the administrator question was answered No. An elevated run goes
    /// through the shell, so its output is not read.
    /// </summary>
    private static int RunNetsh(bool elevated, string arguments, out string output)
    {
        output = "";
        var netsh = Path.Combine(Environment.SystemDirectory, "netsh.exe");
        try
        {
            var start = new ProcessStartInfo(netsh, arguments);
            if (elevated)
            {
                // The runas verb only works through the shell. For the same reason the output of
                // an elevated run cannot be redirected.
                start.UseShellExecute = true;
                start.Verb = "runas";
                start.WindowStyle = ProcessWindowStyle.Hidden;
            }
            else
            {
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                start.RedirectStandardOutput = true;
            }
            using var netshProcess = Process.Start(start);
            if (netshProcess is null) return -1;
            // Output is read to the end before waiting. A full pipe could otherwise keep netsh
            // from exiting.
            if (!elevated) output = netshProcess.StandardOutput.ReadToEnd();
            return netshProcess.WaitForExit(60_000) ? netshProcess.ExitCode : -1;
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223) // ERROR_CANCELLED: the elevation prompt was answered No
        {
            // The code -1223 stands apart from netsh's own exit codes so callers can tell a No at
            // the prompt from a failure.
            return -1223;
        }
        catch { return -1; }
    }

    // ---------------------------------------------------------------- running

    private readonly object _gate = new();
    private readonly Dictionary<Kind, (Config Config, IDisposable Server)> _running = new();
    private readonly Dictionary<Kind, string> _problems = new();
    private readonly HashSet<Kind> _waitingForFolder = new();
    private readonly Dictionary<Kind, DateTime> _waitingSince = new();
    private readonly HashSet<Kind> _saidWaiting = new();
    private System.Threading.Tasks.Task _work = System.Threading.Tasks.Task.CompletedTask;
    private Settings? _wanted;
    private System.Threading.Timer? _retry;
    private bool _disposed;

    /// <summary>
    /// A server that could not start because its folder is not there is looked at again this often,
    /// so that the drive going in, the folder coming back or a network share appearing does not need
    /// Save or a restart.
    /// </summary>
    internal static TimeSpan LookAgainEvery { get; set; } = TimeSpan.FromSeconds(15);
    /// <summary>A folder that stays away is said to have stayed away once, after this time, but never again.</summary>
    internal static TimeSpan SayWaitingAfter { get; set; } = TimeSpan.FromMinutes(2);
    /// <summary>The fewest characters a server will share a PC with: enough that a script cannot guess it.</summary>
    public const int ShortestPassword = 8;

    /// <summary>The name of the Windows Firewall rule that lets this program's servers be reached from the network.</summary>
    internal const string FirewallRule = "Explorer Native file servers";
    /// <summary>How many data ports an FTP server keeps for its transfers.</summary>
    public const int FtpTransfersAtOnce = 8;

    /// <summary>Whether a started server's ports are also forwarded through Tailscale.</summary>
    public bool UseTailscale { get; set; }
    /// <summary>
    /// Whether each server's ports were forwarded through Tailscale: true when they were, false when
    /// Tailscale did not take them, null when Tailscale is not there.
    /// </summary>
    private readonly Dictionary<Kind, bool?> _tailnet = new();
    private string? _tailnetName;

    /// <summary>
    /// Sent with an id and a sentence for a person when a server starts, stops, cannot start or waits
    /// for its folder.
    /// </summary>
    public Action<string, string>? Said;
    /// <summary>
    /// Sent after a reconcile that changed which servers are running or what is wrong with them, so
    /// the window can lay out what it shows of them again.
    /// </summary>
    public Action? Changed;

    /// <summary>Every port a running server listens on: the one the person chose, and the FTP data ports that go with it.</summary>
    internal static int[] PortsOf(Config c) =>
        c.Kind == Kind.Ftp ? [c.Port, .. FtpPassivePorts(c.Port)] : [c.Port];

    /// <summary>
    /// The ports an FTP server uses to carry its uploads and downloads over: the eight above the
    /// person's own port if there is room for them, otherwise the eight below it.
    /// </summary>
    public static int[] FtpPassivePorts(int port)
    {
        var ports = new int[FtpTransfersAtOnce];
        // The eight ports follow the chosen port when they fit, otherwise they sit just below it.
        // For example, 2121 gives 2122 to 2129. 65527 still fits, giving 65528 to 65535. 65530
        // does not fit, so it gives 65522 to 65529. The chosen port itself is never one of them.
        var first = port + FtpTransfersAtOnce <= 65535 ? port + 1 : port - FtpTransfersAtOnce;
        for (var i = 0; i < ports.Length; i++) ports[i] = first + i;
        return ports;
    }

    /// <summary>How a port is forwarded through Tailscale and taken back, and the name this PC has there.</summary>
    internal Func<int, bool?> StartForward { get; set; } = TailscaleForward.Start;
    internal Action<int> StopForward { get; set; } = TailscaleForward.Stop;
    internal Func<string?> TailnetName { get; set; } = TailscaleForward.Name;

    private string TailnetSentence(Config c)
    {
        // No entry means Tailscale was not asked to forward this server's ports, so nothing is
        // added.
        if (!_tailnet.TryGetValue(c.Kind, out var through)) return "";
        if (through is not true)
            return through is false
                ? " Tailscale is installed but did not take it: check that Tailscale is running and signed in."
                : "";
        return _tailnetName is null
            ? " Devices on your Tailscale network reach it with nothing more to set up."
            : $" Devices on your Tailscale network reach it at {_tailnetName}, port {c.Port}, with nothing more to set up.";
    }

    /// <summary>
    /// Starts what Preferences asks for, stops what it no longer asks for, replaces a server whose
    /// settings the person changed, and retries one whose folder was not there after a while. Returns
    /// at once and does the work in the background, one Apply after another.
    /// </summary>
    public System.Threading.Tasks.Task Apply(Settings settings, bool announce)
    {
        lock (_gate)
        {
            if (_disposed) return System.Threading.Tasks.Task.CompletedTask;
            _wanted = settings;
            var configs = All.Select(kind => Read(settings, kind)).ToList();
            // Each Apply is chained onto the one before, so two reconciles never run at once and
            // they finish in the order they were asked. The settings are read into configs here,
            // under the lock, so a later edit to Settings cannot change work that is already
            // queued. TaskScheduler.Default keeps the work off the window's thread.
            return _work = _work.ContinueWith(_ => Reconcile(configs, announce), TaskScheduler.Default);
        }
    }

    /// <summary>Brings each server into line on its own: one that throws gets that as its problem, and the rest go on.</summary>
    private void Reconcile(List<Config> configs, bool announce)
    {
        var changed = false;
        foreach (var c in configs)
        {
            try { changed |= ReconcileOne(c, configs, announce); }
            catch (Exception e)
            {
                // One server throwing sets its own problem and leaves the others to be reconciled.
                SetProblem(c.Kind, $"The {NameOf(c.Kind)} server could not start: {e.Message}");
                changed = true;
            }
        }
        lock (_gate)
        {
            if (_disposed) return;
            if (_waitingForFolder.Count > 0)
            {
                _retry ??= new System.Threading.Timer(_ => LookAgain());
                // The timer fires once. Every reconcile that leaves a server still waiting arms it
                // again, and a reconcile with nothing waiting leaves it unarmed.
                _retry.Change(LookAgainEvery, System.Threading.Timeout.InfiniteTimeSpan);
            }
        }
        // The window is told, so it can lay out what it shows of the servers again.
        if (changed)
            try { Changed?.Invoke(); } catch { }
    }

    /// <summary>Looks again at a folder that was not there, with the settings last asked for.</summary>
    private void LookAgain()
    {
        Settings? wanted;
        lock (_gate)
        {
            if (_disposed || _waitingForFolder.Count == 0) return;
            wanted = _wanted;
        }
        // Retries reuse the settings last given to Apply, with announce off. The waiting sentence
        // then comes only after SayWaitingAfter.
        if (wanted is not null) _ = Apply(wanted, false);
    }

    private bool ReconcileOne(Config config, List<Config> all, bool announce)
    {
        var kind = config.Kind;
        var what = NameOf(kind);
        (Config Config, IDisposable Server) running;
        bool exists;

        // The lock covers only the lookup. Reconciles are already serialized by the task chain, so
        // the entry cannot change under this method. The lock is for IsRunning, StatusOf and
        // Dispose on other threads.
        // _tailnet holds an entry for a server whose ports were given to Tailscale.
        bool forwarded;
        lock (_gate) { exists = _running.TryGetValue(kind, out running); forwarded = _tailnet.ContainsKey(kind); }

        if (exists)
        {
            // Records compare every field, the password and key included. Any change in
            // Preferences therefore stops the running server and starts a new one.
            if (!config.Enabled || running.Config != config)
            {
                try { running.Server.Dispose(); } catch { }
                lock (_gate) { _running.Remove(kind); _tailnet.Remove(kind); }
                exists = false;
                // Ports the server no longer uses are taken back from Tailscale.
                if (forwarded)
                {
                    // Only ports the new config no longer uses are taken back from Tailscale.
                    // Ports it keeps are forwarded again once the new server has started.
                    var now = config.Enabled && UseTailscale ? PortsOf(config) : [];
                    foreach (var port in PortsOf(running.Config)) if (Array.IndexOf(now, port) < 0) try { StopForward(port); } catch { }
                }
                if (!config.Enabled)
                {
                    lock (_gate) { _problems.Remove(kind); NotWaiting(kind); }
                    if (announce) Say("server.stopped", $"The {what} server is off");
                    return true;
                }
            }
        }
        if (!config.Enabled)
        {
            bool hadProblem;
            // Returns true only when a problem was cleared, so the window lays out again just when
            // what it shows has changed.
            lock (_gate) { hadProblem = _problems.Remove(kind); NotWaiting(kind); }
            return hadProblem;
        }
        // Here the server is still in _running, which means its config matched and it is switched
        // on. Only the Tailscale switch may have changed: its forwards follow it at once.
        if (exists)
        {
            if (forwarded == UseTailscale) return false; // Already running, and nothing about it has changed.
            if (UseTailscale) Forward(config);
            else
            {
                lock (_gate) _tailnet.Remove(kind);
                foreach (var port in PortsOf(config)) try { StopForward(port); } catch { }
            }
            return true;
        }


        var problem = WhyNot(config, all);
        if (problem is not null)
        {
            lock (_gate) NotWaiting(kind);
            return Fail(kind, $"The {what} server is not on. {problem}", true);
        }

        // A folder that is away at this moment, such as a drive taken out or a network share out of
        // sight, is waited for: the server starts once it is there again.
        bool there;
        try { there = Directory.Exists(config.Folder); }
        catch { there = false; }
        if (!there)
        {
            var sentence = $"The {what} server is waiting for {config.Folder}, which is not there right now. " +
                           "It starts by itself once it is.";
            bool sayIt;
            lock (_gate)
            {
                _waitingForFolder.Add(kind);
                // The first time the folder is found missing sets the start of the wait. Later
                // retries keep that time so SayWaitingAfter can be measured from it.
                if (!_waitingSince.TryGetValue(kind, out var since)) _waitingSince[kind] = since = DateTime.UtcNow;
                // _saidWaiting.Add is false once the wait has been said, so the waiting sentence
                // is said at most once per stretch of waiting. NotWaiting resets this.
                sayIt = (announce || DateTime.UtcNow - since >= SayWaitingAfter) && _saidWaiting.Add(kind);
            }
            // Said once: when a change was asked for, or when the folder has stayed away for SayWaitingAfter.
            var changedNow = SetProblem(kind, sentence);
            if (sayIt) Say("server.failed", sentence);
            return changedNow;
        }
        // The folder is there again, so the next time it goes away counts as a new wait.
        lock (_gate) NotWaiting(kind);
        IDisposable server;
        try
        {
            server = Make(config);
        }
        catch (Exception e)
        {
            return Fail(kind, $"The {what} server could not start. {e.Message}", true);
        }

        bool disposed;
        lock (_gate)
        {
            // Dispose may have run while Make was starting the server. The server is then shut
            // down here rather than stored where nothing would ever stop it.
            disposed = _disposed;
            if (!disposed)
            {
                _running[kind] = (config, server);
                _problems.Remove(kind);
            }
        }
        if (disposed) { try { server.Dispose(); } catch { } return false; }

        // Once the server is running, its ports are forwarded through Tailscale when asked to.
        if (UseTailscale) Forward(config);

        if (announce) Say("server.started", Sentence(config));
        return true;
    }

    /// <summary>Forwards a running server's ports through Tailscale, and records how that went.</summary>
    private void Forward(Config config)
    {
        var kind = config.Kind;
        // All of a server's ports have to be taken for it to be reachable: null when Tailscale is
        // not there, false when any port was refused.
        bool? through = true;
        try
        {
            foreach (var port in PortsOf(config))
            {
                var forwarded = StartForward(port);
                // Null means Tailscale is not there, so the other ports are not tried. False
                // is remembered but the loop goes on, so the remaining ports are still
                // forwarded.
                if (forwarded is null) { through = null; break; }
                if (forwarded is false) through = false;
            }
        }
        catch { through = false; }
        string? name = null;
        if (through is true)
            try { name = TailnetName(); } catch { }
        lock (_gate)
        {
            _tailnet[kind] = through;
            // A failed name lookup keeps the name from an earlier server.
            if (name is not null) _tailnetName = name;
        }
    }

    /// <summary>Forgets that a server waits for its folder. Called under _gate.</summary>
    private void NotWaiting(Kind kind) { _waitingForFolder.Remove(kind); _waitingSince.Remove(kind); _saidWaiting.Remove(kind); }

    internal static string Sentence(Config c) =>
        $"The {NameOf(c.Kind)} server is on, sharing {c.Folder} on port {c.Port}{(c.ReadOnly ? ", read only" : "")}";

    /// <summary>Records why a server could not be brought up, and says so when asked to and it is new.</summary>
    private bool Fail(Kind kind, string sentence, bool announce)
    {
        var became = SetProblem(kind, sentence);
        if (announce && became) Say("server.failed", sentence);
        return became;
    }

    /// <returns>Whether that is a problem the picture has not said already.</returns>
    private bool SetProblem(Kind kind, string sentence)
    {
        lock (_gate)
        {
            // Repeating the same sentence reports no change, so Fail does not say it again and the
            // window is not laid out again.
            if (_problems.TryGetValue(kind, out var before) && before == sentence) return false;
            _problems[kind] = sentence;
            return true;
        }
    }

    private void Say(string id, string sentence)
    {
        try { Said?.Invoke(id, sentence); } catch { }
    }

    // ---------------------------------------------------------------- starting

    private static IDisposable Make(Config c) => c.Kind switch
    {
        Kind.Smb => Smb(c),
        Kind.Ftp => Ftp(c),
        _ => Sftp(c),
    };

    private static SmbFileServer Smb(Config c)
    {
        var server = new SmbFileServer(c.Folder, c.Port, c.Share, c.User, c.Password, c.ReadOnly);
        server.Start();
        return server;
    }

    /// <summary>
    /// Ties the certificate's lifetime to the server, so stopping FTP frees both.
    /// </summary>
    private sealed class WithCertificate(IDisposable server, X509Certificate2? certificate) : IDisposable
    {
        public void Dispose()
        {
            try { server.Dispose(); } catch { }
            try { certificate?.Dispose(); } catch { }
        }
    }

    private static IDisposable Ftp(Config c)
    {
        X509Certificate2? certificate = null;
        // A key that is not valid Base64 or PKCS#12 ends up here as no certificate.
        try { if (c.Key.Length > 0) certificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(c.Key), null); }
        catch { certificate = null; } // A certificate that cannot be read leaves the server without encryption, unless it is set to encrypted only.
        if (certificate is null && c.EncryptedOnly)
            throw new InvalidOperationException("It is set to encrypted connections only, and its certificate could not be read. Turn it off and on again in Preferences to make a new one.");
        var server = new FtpServer(c.Folder, c.Port, c.User, c.Password, c.ReadOnly, certificate, FtpPassivePorts(c.Port), c.EncryptedOnly);
        // Until it is wrapped in WithCertificate, the certificate belongs to this method. It is
        // disposed here if the start fails.
        try { server.Start(); } catch { certificate?.Dispose(); throw; }
        return new WithCertificate(server, certificate);
    }

    private static IDisposable Sftp(Config c)
    {
        IDisposable? made = null;
        MakeSftp(c, ref made);
        return made ?? throw new InvalidOperationException("This build has no SFTP server.");
    }

    private static void MakeSftp(Config c, ref IDisposable? made)
    {
        byte[] hostKey;
        // A key that is not valid Base64 counts as no key at all.
        try { hostKey = Convert.FromBase64String(c.Key); } catch { hostKey = []; }
        if (hostKey.Length == 0)
            throw new InvalidOperationException("It has no key of its own yet. Turn it off and on again in Preferences.");
        var server = new SftpServer(c.Folder, c.Port, c.User, c.Password, c.ReadOnly, hostKey);
        // A server that fails to start is disposed here, because the caller never receives it.
        try { server.Start(); } catch { server.Dispose(); throw; }
        made = server;
    }

    /// <summary>
    /// Makes the SFTP server a host key when it is switched on and has none. Returns whether one was
    /// written.
    /// </summary>
    private static bool EnsureSftpKey(Settings s)
    {
        var changed = false;
        NewSftpKey(s, ref changed);
        return changed;
    }

    private static void NewSftpKey(Settings s, ref bool changed)
    {
        // An existing key is never replaced, which keeps the fingerprint clients have stored
        // valid.
        if (!s.SftpServerEnabled || !string.IsNullOrEmpty(s.SftpServerHostKey)) return;
        try { s.SftpServerHostKey = Convert.ToBase64String(SftpServer.NewHostKey()); changed = true; }
        catch { }
    }

    /// <summary>
    /// The fingerprint of the SFTP server's host key as Preferences shows it, read from the key the
    /// settings hold, or empty when there is no key or it cannot be read.
    /// </summary>
    public static string FingerprintOf(Settings s)
    {
        var print = "";
        try { SftpFingerprint(s, ref print); }
        catch { print = ""; }
        return print;
    }

    private static void SftpFingerprint(Settings s, ref string print)
    {
        if (s.SftpServerHostKey.Length == 0) return;
        print = SftpServer.Fingerprint(Convert.FromBase64String(s.SftpServerHostKey));
    }

    // ---------------------------------------------------------------- the answer

    /// <summary>Whether the server is running now.</summary>
    public bool IsRunning(Kind kind)
    {
        lock (_gate) return _running.ContainsKey(kind);
    }

    /// <summary>The words said or shown for a server's state.</summary>
    public string StatusOf(Kind kind)
    {
        lock (_gate)
        {
            // A running server's sentence takes precedence, and any stored problem is ignored.
            // After a successful start, ReconcileOne removes it anyway.
            if (_running.TryGetValue(kind, out var r)) return Sentence(r.Config) + "." + TailnetSentence(r.Config);
            if (_problems.TryGetValue(kind, out var p)) return p;
        }
        return $"The {NameOf(kind)} server is off.";
    }

    public void Dispose()
    {
        List<IDisposable> all;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // The servers are collected under the lock but disposed outside it. A slow shutdown
            // then does not hold up IsRunning or StatusOf.
            all = _running.Values.Select(r => r.Server).ToList();
            _running.Clear();
            _retry?.Dispose();
            _retry = null;
        }
        foreach (var server in all) { try { server.Dispose(); } catch { } }
    }
}
