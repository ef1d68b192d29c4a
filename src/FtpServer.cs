using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ExplorerNative;

/// <summary>
/// A small FTP server for one shared folder. Passive mode only, explicit FTP
/// over TLS when a certificate is given, and read-only sharing when asked for.
/// </summary>
internal sealed class FtpServer : IDisposable
{
    // A busy share does not need hundreds of threads.
    private const int MaxConnections = 64;
    private const int MaxLineBytes = 8 * 1024;
    private const int IdleTimeoutMs = 5 * 60 * 1000;

    // Any single read or write that goes quiet for this long gets the connection
    // dropped, so a client that freezes or walks away cannot hold a slot forever.
    // It covers each send or receive, not a whole transfer, so a large file that
    // is still moving never runs into it.
    private const int IoTimeoutMs = 60 * 1000;
    private const int MaxWrongTriesPerConnection = 3;
    private const int CopyBufferBytes = 65536;

    private readonly string _root;
    private readonly int _port;
    private readonly string _user;
    private readonly string _password;
    private readonly bool _readOnly;

    // Present when secure FTP is offered. Without it the server still works;
    // anyone whose client insists on FTPS just cannot connect.
    private readonly X509Certificate2? _tls;

    private TcpListener? _listener;
    private int _connections;
    private volatile bool _disposed;

    // Every socket handed out by accept. Dispose closes each one still here.
    // Finished sockets leave the dictionary themselves.
    private readonly ConcurrentDictionary<Socket, byte> _sockets = new();

    // Every data listener opened for a passive transfer, whether or not a client has
    // arrived yet, so Dispose can close them too.
    private readonly ConcurrentDictionary<Socket, byte> _passiveListeners = new();

    // Where a client in passive mode gets to connect to. Any port at all most of
    // the time; with a range chosen in Settings, only those, so the router can
    // forward exactly the ports named there.
    private readonly int[]? _passivePorts;
    private readonly bool _requireTls;

    /// <summary>How long a passive data connection is allowed to sit waiting for
    /// its client. A test lowers it so the timeout is measurable without holding
    /// a socket for half a minute.</summary>
    internal int PassiveWaitMs { get; set; } = 30_000;

    /// <summary>Wrong passwords across the whole share, not over one connection:
    /// three attempts there and three more on a fresh connection would otherwise
    /// never run out.</summary>
    internal SignInThrottle Throttle { get; } = new(null);

    /// <summary>How long a connection has to get signed in before the server lets
    /// it go. An idle timeout never fires while a client keeps sending
    /// commands, so a login held open with NOOPs and retries would
    /// hold its slot indefinitely.</summary>
    internal int SignInWithinMs { get; set; } = 60_000;

    /// <summary>Connections held at any one time, per address — enough that one
    /// address cannot take every slot.</summary>
    internal const int MaxPerAddress = 16;

    /// <summary>
    /// Commands a connection may send before signing in. Any more and it is
    /// hung up on.
    /// </summary>
    private const int CommandsBeforeSignIn = 20;
    private readonly ConcurrentDictionary<IPAddress, int> _perAddress = new();

    /// <summary>The port actually bound. Differs from the one asked for when port
    /// zero was given — which is what a test does to get a port nothing else holds.</summary>
    internal int Port { get; private set; }

    public FtpServer(string folder, int port, string user, string password,
                     bool readOnly, X509Certificate2? tls = null,
                     int[]? passivePorts = null, bool requireTls = false)
    {
        _root = folder ?? "";
        _port = port;
        _user = user ?? "";
        _password = password ?? "";
        _readOnly = readOnly;
        _tls = tls;
        _passivePorts = passivePorts is { Length: > 0 } ? (int[])passivePorts.Clone() : null;
        _requireTls = requireTls;
    }

    /// <summary>Starts listening on the port and taking clients.</summary>
    public void Start()
    {
        var listener = ServedFolder.TakePort(_port, Listen);
        _listener = listener;
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "FTP server" }.Start();
    }

    private TcpListener Listen(IPAddress address)
    {
        var listener = new TcpListener(address, _port);
        try
        {
            // An IPv6 listener also takes IPv4 clients, which arrive IPv4-mapped.
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                listener.Server.DualMode = true;
            }
            listener.ExclusiveAddressUse = true;
            listener.Start(MaxConnections);
            return listener;
        }
        catch
        {
            // Binding passed but listening failed (a port already in use, antivirus
            // refusing a fresh listening socket). The half-started listener must not
            // stay open behind the caller's back.
            try { listener.Stop(); } catch { }
            throw;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _listener?.Stop(); } catch { }
        foreach (var listener in _passiveListeners.Keys)
        {
            try { listener.Close(0); } catch { }
        }
        foreach (var s in _sockets.Keys)
        {
            try { s.Close(0); } catch { }
        }
        _passiveListeners.Clear();
        _sockets.Clear();
    }

    private void AcceptLoop(TcpListener listener)
    {
        while (!_disposed)
        {
            Socket socket;
            try { socket = listener.AcceptSocket(); }
            catch
            {
                if (_disposed) break;
                // A short pause keeps a listener that keeps failing from spinning the CPU.
                Thread.Sleep(50);
                continue;
            }

            try
            {
                socket.NoDelay = true;
                // Bounds any single send or receive, so a client that stalls — or one
                // a person walks away from — cannot hold the connection open and waste
                // slots until the app stops taking new ones.
                socket.SendTimeout = IoTimeoutMs;
                socket.ReceiveTimeout = IoTimeoutMs;
                // The byte value is unused; the dictionary serves as a concurrent set.
                _sockets[socket] = 0; // closed by Dispose until a path drops it

                // An accept that was already running when the server stopped must not
                // leave its socket behind.
                if (_disposed) { Drop(socket); break; }

                var from = ServedFolder.Plain(((IPEndPoint)socket.RemoteEndPoint!).Address);

                // Both counts are always taken, since Uncount always gives both back.
                var overTotal = Interlocked.Increment(ref _connections) > MaxConnections;
                // Both the total and the per-address count are taken before the refusal is
                // decided. That keeps Uncount's rule simple: every accepted socket gives back
                // exactly one of each, refused or served.
                var overAddress = _perAddress.AddOrUpdate(from, 1, (_, n) => n + 1) > MaxPerAddress
                                  && !IPAddress.IsLoopback(from);
                // A single '|' rather than '||' makes no difference here because both counts were
                // already taken above; it only combines the two results.
                if (overTotal | overAddress)
                {
                    // Loopback counts against the total slots the same as anyone
                    // else's, but is never refused for its own address alone, so
                    // this machine's own user is not shut out.
                    try
                    {
                        socket.SendTimeout = 2000;
                        socket.Send("421 Too many connections at the moment. Try again shortly.\r\n"u8.ToArray());
                    }
                    catch { }
                    Uncount(from);
                    Drop(socket);
                    continue; // refusing one client must never take down the rest of the server
                }

                var session = new Session(socket);
                try
                {
                    var thread = new Thread(() => Serve(session)) { IsBackground = true, Name = "FTP connection" };
                    thread.Start();
                }
                catch
                {
                    // No thread could be started. Nothing would ever serve this
                    // session, so its slot is given back and the connection dropped.
                    Uncount(from);
                    // Rethrown so the outer catch drops the socket. The counts are given back here
                    // because the outer catch does not know they were taken.
                    throw;
                }
            }
            catch
            {
                // This connection broke before it was served. The next one must
                // still be accepted — an escape would end the whole accept loop.
                Drop(socket);
            }
        }
    }

    /// <summary>Give back the two counts a connection took: its place in the total
    /// and its place against its own address.</summary>
    private void Uncount(IPAddress from)
    {
        Interlocked.Decrement(ref _connections);
        while (_perAddress.TryGetValue(from, out var n))
        {
            // The count is changed only if it still holds the value just read; if another thread
            // moved it in between, the loop reads again and retries. At one the entry is removed
            // outright, so addresses that have gone away do not pile up in the dictionary.
            if (n <= 1 ? _perAddress.TryRemove(new(from, n)) : _perAddress.TryUpdate(from, n - 1, n))
            {
                break;
            }
        }
    }

    /// <summary>Shut a socket and forget it, so Dispose no longer has to close it.</summary>
    private void Drop(Socket socket)
    {
        _sockets.TryRemove(socket, out _);
        try { socket.Close(); } catch { }
    }

    // ------------------------------------------------------------------ sessions

    private void Serve(Session s)
    {
        try
        {
            if (Throttle.IsBlocked(s.Remote))
            {
                Reply(s, 421, "Too many wrong passwords from your address. Try again in a few minutes.");
                return;
            }
            Reply(s, 220, "Explorer Native file sharing is ready.");
            while (!_disposed)
            {
                if (!s.SignedIn)
                {
                    // TickCount64 is monotonic and 64-bit, so the subtraction cannot wrap or jump
                    // with the wall clock. For example, 45 000 ms after Began with the default 60
                    // 000 leaves 15 000 ms for the next read.
                    var left = SignInWithinMs - (Environment.TickCount64 - s.Began);
                    if (left <= 0 || s.Unsigned > CommandsBeforeSignIn)
                    {
                        Reply(s, 421, "Sign in sooner next time.");
                        return;
                    }
                    // Each read may wait only as long as the sign-in budget has left, capped at
                    // the usual I/O timeout, and at least 1 ms because a timeout of zero would
                    // mean wait forever.
                    s.Control.ReceiveTimeout = (int)Math.Clamp(left, 1L, IoTimeoutMs);
                }
                var line = s.ReadLine(out var tooLong);
                if (tooLong) { Reply(s, 500, "That command is too long."); return; }
                if (line == null) return; // the other end hung up
                if (line.Length == 0) continue;
                // Blank lines are skipped before this point, so they do not count toward
                // CommandsBeforeSignIn, though they still use up the sign-in clock.
                if (!s.SignedIn) s.Unsigned++;

                var space = line.IndexOf(' ');
                // FTP verbs are case-insensitive, so "retr" and "RETR" reach the same case below.
                var verb = (space < 0 ? line : line[..space]).ToUpperInvariant();
                // Keep the raw rest of the line: file names can be any Unicode text.
                var argument = space < 0 ? "" : line[(space + 1)..];

                try { Run(s, verb, argument); }
                catch (HangUp) { return; }
                // A command can fail for a hundred reasons and none of them should
                // cost the person using it their whole session. Only losing the
                // client is worth stopping for.
                catch (Exception e) when (e is not (IOException or SocketException or ObjectDisposedException
                                                   or AuthenticationException))
                {
                    // Replying here keeps the session alive. Transport failures are left out of
                    // the filter so they reach the outer catch and end the session.
                    ReplyProblem(s, e);
                }
            }
        }
        catch (Exception)
        {
            // Whatever killed this connection, the others carry on.
        }
        finally
        {
            // A passive listener still waiting when this session ends is closed
            // along with it.
            ClosePassive(s);
            // The data socket order matters: HangUpGently runs first, while the stream is still
            // open, then the stream is disposed, then the socket is dropped and the counts
            // returned last.
            HangUpGently(s.Control);
            // Disposing the stream also ends a TLS session; the NetworkStream underneath does not
            // own the socket, which Drop closes next.
            try { s.Stream.Dispose(); } catch { }
            Drop(s.Control);
            Uncount(s.Remote);
        }
    }

    /// <summary>
    /// Hang up knowing the end: send our FIN and wait for the other side's
    /// before letting the socket close for real.
    ///
    /// Closing a socket that still has arriving data pending makes Windows
    /// reset the connection — and a reset overtakes whatever the peer has
    /// not read yet. So after a protocol error or a refused login the 421
    /// line could be thrown away unseen, which is exactly the moment a
    /// person needs to be told what happened.
    ///
    /// The wait ends after two seconds or once enough has been read, so a
    /// client that never sends a FIN cannot hang the server.
    /// </summary>
    private void HangUpGently(Socket socket)
    {
        if (_disposed) return; // the server stopped; let the socket close as it likes
        try
        {
            socket.Shutdown(SocketShutdown.Send);
            var waited = Stopwatch.StartNew();
            var scratch = new byte[4096];
            var received = 0;
            // The wait stops at 2 seconds or after CopyBufferBytes bytes have been discarded,
            // whichever comes first, so a peer that keeps streaming data cannot keep this thread
            // reading.
            while (received < CopyBufferBytes && waited.ElapsedMilliseconds < 2000)
            {
                // Each read waits only for what is left of the two seconds, never less than 1 ms,
                // so the total wait cannot run past the limit.
                socket.ReceiveTimeout = (int)Math.Max(1, 2000 - waited.ElapsedMilliseconds);
                var n = socket.Receive(scratch);
                // Zero bytes read is the peer's FIN, which is what this method waits for.
                if (n <= 0) break;
                received += n;
            }
        }
        catch { } // a peer that never answers just means the close stays abrupt
    }

    private void Reply(Session s, int code, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(code.ToString(CultureInfo.InvariantCulture) + " " + text + "\r\n");
        s.Stream.Write(bytes, 0, bytes.Length);
        s.Stream.Flush();
    }

    /// <summary>A reply that runs over several lines — the code twice, once with a
    /// dash after it, once with a space.</summary>
    private void ReplyLines(Session s, int code, string first, IEnumerable<string> middle, string last)
    {
        var text = new StringBuilder();
        text.Append(code).Append('-').Append(first).Append("\r\n");
        foreach (var line in middle)
        {
            text.Append(' ').Append(line).Append("\r\n");
        }
        text.Append(code).Append(' ').Append(last).Append("\r\n");
        var bytes = Encoding.UTF8.GetBytes(text.ToString());
        s.Stream.Write(bytes, 0, bytes.Length);
        s.Stream.Flush();
    }

    /// <summary>
    /// Say what went wrong without saying where it was on this PC.
    /// </summary>
    private void ReplyProblem(Session s, Exception error)
    {
        switch (ServedFolder.Classify(error))
        {
            case ServedProblem.NotFound:
                Reply(s, 550, "That file or folder is not there.");
                break;
            case ServedProblem.Denied:
                Reply(s, 550, "Windows would not allow that.");
                break;
            case ServedProblem.InUse:
                Reply(s, 450, "That file is in use by another program. Try again in a moment.");
                break;
            case ServedProblem.DiskFull:
                Reply(s, 552, "The disk is full.");
                break;
            default:
                Reply(s, 451, "That did not work because of a problem on this PC.");
                break;
        }
    }

    // ----------------------------------------------------------------- commands

    private void Run(Session s, string verb, string argument)
    {
        // A restart point or a rename in progress survives only the commands that
        // set up a transfer; anything else forgets it.
        var restartAt = s.RestartAt;
        // These values are taken before they are reset below, so RETR, STOR and RNTO still see
        // what the previous command set.
        var renameFrom = s.RenameFrom;
        // A client typically sends REST or RNFR, then PASV or TYPE, then the transfer or RNTO;
        // these verbs may sit in between without losing the pending state.
        var keeps = verb is "PASV" or "PBSZ" or "PROT" or "EPSV" or "TYPE" or "MODE"
                         or "STRU" or "SYST" or "NOOP" or "ALLO" or "OPTS" or "FEAT";
        if (!keeps)
        {
            s.RestartAt = 0;
            s.RenameFrom = null;
        }

        switch (verb)
        {
            // HangUp leaves the loop without going through ReplyProblem, and the finally block in
            // Serve still closes the connection cleanly.
            case "QUIT": Reply(s, 221, "Goodbye."); throw new HangUp();
            case "NOOP": Reply(s, 200, "Still here."); break;
            case "FEAT": Features(s); break;
            case "OPTS":
                // UTF-8 is the only encoding offered, so there is nothing to choose.
                if (argument.StartsWith("UTF8", StringComparison.OrdinalIgnoreCase))
                    Reply(s, 200, "Names are always sent as UTF-8.");
                else if (argument.StartsWith("MLST", StringComparison.OrdinalIgnoreCase))
                    Reply(s, 200, "MLST OPTS type;size;modify;");
                else Reply(s, 501, "That option is not one this server has.");
                break;
            case "SYST": Reply(s, 215, "UNIX Type: L8"); break;

            // -------------------------------------------------------- secure FTP

            case "AUTH":
                StartTls(s, argument);
                break;
            case "PBSZ":
                // Only meaningful after AUTH TLS, and always zero there.
                if (!s.Secure) { Reply(s, 503, "Send AUTH TLS first."); break; }
                Reply(s, 200, "PBSZ=0");
                break;
            case "PROT":
                Protect(s, argument);
                break;

            case "USER":
                // A new user name on a connection already signed in signs it out
                // and starts the sign-in clock again.
                if (s.SignedIn)
                {
                    // Signing out also puts the receive timeout back from the longer signed-in
                    // idle limit to the per-read limit.
                    s.SignedIn = false;
                    s.Began = Environment.TickCount64;
                    s.Unsigned = 0;
                    s.Control.ReceiveTimeout = IoTimeoutMs;
                }
                // When encryption is required, a password may not go over
                // anything that could be read on the way.
                if (_requireTls && !s.Secure)
                {
                    Reply(s, 530, "This server only takes encrypted connections. "
                                  + "Turn on explicit FTP over TLS and try again.");
                    break;
                }
                // A user name given with no argument is stored as an empty string, not null, so
                // PASS still runs the comparison and counts as a wrong try if it fails.
                s.UserName = argument;
                Reply(s, 331, "Now send the password.");
                break;
            case "PASS":
                if (_requireTls && !s.Secure)
                {
                    Reply(s, 530, "This server only takes encrypted connections. "
                                  + "Turn on explicit FTP over TLS and try again.");
                    break;
                }
                SignIn(s, argument);
                break;

            default:
                if (!s.SignedIn) { Reply(s, 530, "Sign in first."); break; }
                switch (verb)
                {
                    case "PWD":
                    case "XPWD":
                        Reply(s, 257, Quoted(VirtualPath(s.Folder)) + " is the current folder."); break;
                    case "CWD":
                    case "XCWD":
                        ChangeFolder(s, argument); break;
                    case "XCUP":
                    case "CDUP":
                        ChangeFolder(s, ".."); break;
                    case "TYPE":
                        // Everything goes byte for byte, whichever type is asked for.
                        if (argument.StartsWith("A", StringComparison.OrdinalIgnoreCase)
                            || argument.StartsWith("I", StringComparison.OrdinalIgnoreCase)
                            || argument.StartsWith("L", StringComparison.OrdinalIgnoreCase))
                            Reply(s, 200, "Files are sent exactly as they are.");
                        else Reply(s, 504, "Only types A and I are known here.");
                        break;
                    case "MODE":
                        if (argument.Equals("S", StringComparison.OrdinalIgnoreCase))
                            Reply(s, 200, "Stream mode.");
                        else Reply(s, 504, "Only stream mode is known here.");
                        break;
                    case "STRU":
                        if (argument.Equals("F", StringComparison.OrdinalIgnoreCase))
                            Reply(s, 200, "File structure.");
                        else Reply(s, 504, "Only file structure is known here.");
                        break;
                    case "ALLO":
                        Reply(s, 202, "No need to reserve space."); break;
                    case "PASV": Passive(s, extended: false, argument); break;
                    case "EPSV": Passive(s, extended: true, argument); break;

                    // Active mode makes the server call back into whatever address a
                    // client writes down, which is exactly the behaviour a firewall
                    // exists to stop.
                    case "EPRT":
                    case "PORT":
                        Reply(s, 502, "This server only does passive mode. Switch your FTP program to passive mode.");
                        break;

                    case "LIST": SendListing(s, argument, ListingKind.Unix); break;
                    case "NLST": SendListing(s, argument, ListingKind.Names); break;
                    case "MLSD": SendListing(s, argument, ListingKind.Facts); break;
                    case "MLST": FactsForOne(s, argument); break;
                    case "SIZE": SizeOf(s, argument); break;
                    case "MDTM": ModifiedOf(s, argument); break;

                    case "REST":
                        // Only a plain number of bytes — no sign, point or thousands
                        // separator.
                        if (long.TryParse(argument.Trim(), NumberStyles.None,
                                          CultureInfo.InvariantCulture, out var position))
                        {
                            s.RestartAt = position;
                            Reply(s, 350, "The next transfer starts at byte "
                                          + position.ToString(CultureInfo.InvariantCulture) + ".");
                        }
                        else Reply(s, 501, "REST needs a number of bytes.");
                        break;
                    case "RETR": Send(s, argument, restartAt); break;
                    case "STOR": Receive(s, argument, restartAt, append: false); break;
                    case "APPE": Receive(s, argument, 0, append: true); break;
                    case "DELE": DeleteFile(s, argument); break;
                    case "RMD":
                    case "XRMD": RemoveFolder(s, argument); break;
                    case "MKD":
                    case "XMKD": MakeFolder(s, argument); break;
                    case "RNFR": RenameFrom(s, argument); break;
                    case "RNTO": RenameTo(s, renameFrom, argument); break;

                    case "ABOR":
                        // There is no transfer in flight to stop — every one finishes
                        // before the next command is read.
                        Reply(s, 226, "Nothing is being transferred.");
                        break;

                    default:
                        Reply(s, 502, "This server does not know the command " + Printable(verb) + ".");
                        break;
                }
                break;
        }
    }

    private void Features(Session s)
    {
        // Everything listed here is one this server genuinely does — a client
        // uses what it sees here.
        var lines = new List<string>
        {
            "UTF8",
            "EPSV",
            "PASV",
            "MLST type*;size*;modify*;",
            "REST STREAM",
            "SIZE",
            "MDTM",
        };
        if (_tls != null)
        {
            lines.Add("AUTH TLS");
            lines.Add("PBSZ");
            lines.Add("PROT");
        }

        ReplyLines(s, 211, "This server can do:", lines, "End");
    }

    private void SignIn(Session s, string password)
    {
        if (s.UserName == null) { Reply(s, 503, "Send the user name first."); return; }

        if (Throttle.IsBlocked(s.Remote))
        {
            // Without this a share's password would fall to enough attempts.
            Reply(s, 421, "Too many wrong passwords from your address. Try again in a few minutes.");
            throw new HangUp();
        }

        // Both comparisons run before either result is looked at, so a wrong user name and a wrong
        // password take the same path.
        var user = ServedFolder.SameSecret(s.UserName, _user);
        var pass = ServedFolder.SameSecret(password, _password);
        // The user name is cleared after one PASS, whatever the outcome, so every retry needs USER
        // again.
        s.UserName = null;
        // Slow is called on every attempt, whether it succeeds or fails, so the time taken gives
        // nothing away about which one it was.
        Throttle.Slow();

        if (user && pass)
        {
            Throttle.Succeeded(s.Remote);
            s.SignedIn = true;
            // Signing in always starts at the top of the shared folder.
            s.Folder.Clear();
            // Signed in, a connection may sit quiet for longer between commands.
            s.Control.ReceiveTimeout = IdleTimeoutMs;
            Reply(s, 230, "Signed in.");
            return;
        }

        // The share-wide throttle is told first; reaching its limit hangs up even when this
        // connection has tries left.
        var blocked = Throttle.Failed(s.Remote);
        s.WrongTries++;
        if (blocked)
        {
            Reply(s, 421, "Too many wrong passwords from your address. Try again in a few minutes.");
            throw new HangUp();
        }
        // With MaxWrongTriesPerConnection at 3, the third wrong password gets a 421 and a hang-up
        // instead of a 530.
        if (s.WrongTries >= MaxWrongTriesPerConnection)
        {
            // A connection that keeps guessing is hung up on, so it has to
            // connect again for another go.
            Reply(s, 421, "The user name or password is wrong. Connect again to have another go.");
            throw new HangUp();
        }
        Reply(s, 530, "The user name or password is wrong.");
    }

    /// <summary>
    /// TLS options shared by the control connection and every data connection.
    /// No client certificate is asked for on either.
    /// </summary>
    private SslServerAuthenticationOptions TlsOptions(bool forData = false) => new()
    {
        ServerCertificate = _tls,
        ClientCertificateRequired = false,

        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,

        // Data connections get a full handshake every time.
        AllowTlsResume = !forData,
    };

    /// <summary>
    /// AUTH TLS — the client asks for the conversation behind a lock, the server
    /// hands over its certificate, and everything after that point travels
    /// encrypted. Refused outright when no certificate was given.
    /// </summary>
    private void StartTls(Session s, string argument)
    {
        if (_tls == null) { Reply(s, 502, "This server is not set up for secure FTP."); return; }

        var mode = argument.Trim().ToUpperInvariant();
        if (mode != "TLS" && mode != "TLS-C" && mode != "SSL")
        {
            Reply(s, 504, "Only AUTH TLS is known here.");
            return;
        }
        if (s.Secure) { Reply(s, 503, "This connection is already secure."); return; }

        // Nothing read ahead is allowed to survive it: a command pipelined
        // behind the AUTH line may already be sitting in the buffer, and
        // acting on one of them after the upgrade would let text that
        // arrived in the clear decide what the encrypted connection does.
        s.ForgetBuffered();

        Reply(s, 234, "Starting TLS.");

        var secure = new SslStream(s.Stream, leaveInnerStreamOpen: false);
        // A failed handshake throws an AuthenticationException or IOException, which Serve treats
        // as losing the client and ends the session.
        secure.AuthenticateAsServer(TlsOptions());

        s.Stream = secure;
        s.Secure = true;

        // A sign-in made in the clear does not carry over: the client signs in
        // again, inside TLS, against the sign-in clock.
        s.SignedIn = false;
        s.UserName = null;
        // The signed-in idle timeout is put back to the per-read limit now that the connection is
        // signed out.
        s.Control.ReceiveTimeout = IoTimeoutMs;
    }

    /// <summary>
    /// PROT — choose whether file transfers and listings travel encrypted.
    /// Private (P) or Clear (C).
    /// </summary>
    private void Protect(Session s, string argument)
    {
        if (!s.Secure) { Reply(s, 503, "Send AUTH TLS first."); return; }

        switch (argument.Trim().ToUpperInvariant())
        {
            case "P":
                s.ProtectData = true;
                Reply(s, 200, "Files and listings will be sent inside TLS.");
                break;
            case "C":
                // When encryption is required, nothing goes out unsealed.
                if (_requireTls)
                {
                    Reply(s, 534, "This server only sends files inside TLS.");
                    break;
                }
                s.ProtectData = false;
                Reply(s, 200, "Files and listings will be sent without TLS.");
                break;
            default:
                Reply(s, 504, "Only PROT P and PROT C are known here.");
                break;
        }
    }

    // -------------------------------------------------------------- file paths

    /// <summary>A virtual path from the client, resolved against this connection's
    /// current folder. False when it tries to climb out of the shared one.</summary>
    private bool Locate(Session s, string argument, out List<string> parts, out string local)
    {
        local = "";
        // An argument starting with the separator is measured from the top of the
        // shared folder.
        parts = argument.StartsWith('/') ? new List<string>() : new List<string>(s.Folder);
        // Both backslashes and the actual path check are left to ServedFolder.Resolve; this loop
        // only handles '/' pieces, '.' and '..'.
        foreach (var piece in argument.Split('/'))
        {
            switch (piece)
            {
                // Empty pieces come from doubled or trailing slashes, so "a//b/" resolves the same
                // as "a/b".
                case "": case ".": continue;
                case "..":
                    // Going above the shared folder is refused.
                    if (parts.Count == 0) return false;
                    parts.RemoveAt(parts.Count - 1);
                    break;
                default: parts.Add(piece); break;
            }
        }

        // The pieces are joined with '/', whatever the local separator is; a null result from
        // Resolve also counts as a refusal.
        var path = ServedFolder.Resolve(_root, string.Join('/', parts));
        if (path == null) return false;
        local = path;
        return true;
    }

    private bool LocateOrRefuse(Session s, string argument, out List<string> parts, out string local)
    {
        if (!Locate(s, argument, out parts, out local))
        {
            Reply(s, 550, "That name is not allowed here.");
            return false;
        }
        return true;
    }

    private bool RefuseWrite(Session s)
    {
        if (!_readOnly) return false;
        Reply(s, 550, "This folder is shared for reading only.");
        return true;
    }

    private static string VirtualPath(List<string> parts) => "/" + string.Join('/', parts);

    private static string Quoted(string text) => "\"" + text.Replace("\"", "\"\"") + "\"";

    /// <summary>The argument of an unknown command goes into the reply, so whatever
    /// it held must not be able to write a control character there.</summary>
    private static string Printable(string text)
    {
        var plain = new StringBuilder();
        foreach (var ch in text)
        {
            // At most 16 characters are echoed back, so a long unknown verb cannot swell the
            // reply.
            if (plain.Length >= 16) break;
            // Anything outside printable ASCII becomes '?', which also keeps a CR or LF from
            // starting a reply line of its own.
            plain.Append(ch is >= ' ' and < '\u007f' ? ch : '?');
        }
        return plain.ToString();
    }

    // ----------------------------------------------------------- folder changes

    private void ChangeFolder(Session s, string argument)
    {
        if (!Locate(s, argument, out var parts, out var local)
            || !Directory.Exists(local))
        {
            Reply(s, 550, "There is no folder by that name.");
            return;
        }

        // The new folder list replaces the old one rather than being changed in place; Locate made
        // its own copy.
        s.Folder = parts;
        Reply(s, 250, "Now in " + VirtualPath(parts) + ".");
    }

    // ------------------------------------------------------ passive data links

    /// <summary>Stop listening for a connection that was asked for and abandoned —
    /// by the client, by running out of time, or by the whole session ending.</summary>
    private void ClosePassive(Session s)
    {
        var listener = s.Passive;
        // The field is cleared before the timer and listener are closed, so a second call finds
        // nothing left to close.
        s.Passive = null;
        try { s.PassiveTimer?.Dispose(); } catch { }
        s.PassiveTimer = null;
        if (listener == null) return;
        _passiveListeners.TryRemove(listener, out _);
        try { listener.Close(0); } catch { }
    }

    /// <summary>"Any port" — a single zero, which lets the system choose.</summary>
    private static readonly int[] AnyPort = new int[1];

    /// <summary>Open a port for this connection's data connection. Any port by
    /// default, and only from the chosen range when one has been set.</summary>
    private void Passive(Session s, bool extended, string argument)
    {
        // EPSV ALL only promises that every transfer will be passive, which is
        // all this server does anyway.
        if (extended && argument.Trim().Equals("ALL", StringComparison.OrdinalIgnoreCase))
        {
            Reply(s, 200, "Passive mode it is.");
            return;
        }

        // IPv4 in the old form: address and port in one comma-separated list.
        if (!extended && s.Local.AddressFamily != AddressFamily.InterNetwork)
        {
            Reply(s, 522, "PASV cannot carry an IPv6 address. Use EPSV.");
            return;
        }

        // Each PASV or EPSV closes the previous listener first, so a session never has more than
        // one open at a time.
        ClosePassive(s);

        Socket? listener = null;
        foreach (var wanted in _passivePorts ?? AnyPort)
        {
            var candidate = new Socket(s.Local.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                candidate.ExclusiveAddressUse = true;
                // Binding to the control connection's own local address means the port is opened
                // on the same interface the client already reached.
                candidate.Bind(new IPEndPoint(s.Local, wanted));
                // A backlog of one is enough: only the first caller from the right address is
                // kept.
                candidate.Listen(1);
                listener = candidate;
            }
            catch
            {
                try { candidate.Close(0); } catch { }
            }
            // The first port in the range that binds is used; a port already in use is closed and
            // the next one tried.
            if (listener != null) break;
        }
        if (listener == null)
        {
            Reply(s, 425, _passivePorts == null ? "No port could be opened for the transfer."
                : "Every transfer port is busy at the moment. Try again shortly.");
            return;
        }
        // Tracked from the moment the listener is open, so Dispose can close it.
        _passiveListeners[listener] = 0;

        // A server that stopped while this listener was being opened must not keep it.
        if (_disposed)
        {
            try { listener.Close(0); } catch { }
            // Hanging up here ends the session; Serve's finally block closes what remains.
            throw new HangUp();
        }

        // Nobody connecting before the deadline closes the listener.
        var waited = Math.Max(1, PassiveWaitMs);
        s.Passive = listener;
        s.PassiveDeadline = Environment.TickCount64 + waited;

        s.PassiveTimer = new System.Threading.Timer(_ =>
        {
            // If the timer closes the listener while OpenData is polling, Poll or Accept throws,
            // the catch there swallows it, and the reply is 425.
            _passiveListeners.TryRemove(listener, out byte _);
            try { listener.Close(0); } catch { }
        }, null, waited, Timeout.Infinite);

        var port = ((IPEndPoint)listener.LocalEndPoint!).Port;
        if (extended)
        {
            Reply(s, 229, "Entering Extended Passive Mode (|||" + port.ToString(CultureInfo.InvariantCulture) + "|)");
        }
        else
        {
            var a = s.Local.GetAddressBytes();
            // The port goes out as two bytes, high then low; for example, port 50000 is sent as
            // 195,80 because 195 × 256 + 80 = 50000.
            Reply(s, 227, $"Entering Passive Mode ({a[0]},{a[1]},{a[2]},{a[3]},{port >> 8},{port & 0xff}).");
        }
    }

    /// <summary>
    /// Take the waiting data connection and set up whatever the conversation was
    /// wrapped in for this transfer — plain, or inside TLS when PROT P was chosen.
    /// Null when nothing arrived in time or the lock could not be agreed.
    /// </summary>
    private Stream? OpenData(Session s)
    {
        var listener = s.Passive;
        if (listener == null) { Reply(s, 425, "Send PASV or EPSV before asking for a transfer."); return null; }

        // The listener is closed before refusing, so a data connection already on its way has
        // nothing waiting for it.
        if (_requireTls && !s.ProtectData)
        {
            ClosePassive(s);
            // The command simply is not carried out; the client keeps the
            // connection it has.
            Reply(s, 521, "This server only sends files inside TLS. Send PROT P first.");
            return null;
        }

        // The 150 reply goes out before the client connects, because many clients only open the
        // data connection once they see it.
        Reply(s, 150, "Here it comes.");

        Socket? data = null;
        try
        {
            while (!_disposed && Environment.TickCount64 < s.PassiveDeadline)
            {
                // Poll rather than Accept, so a server stopping — or this connection
                // given up by its own deadline — is noticed within a tenth of a second
                // instead of whenever a client happens along.
                if (!listener.Poll(100_000, SelectMode.SelectRead)) continue;

                var candidate = listener.Accept();
                var from = ServedFolder.Plain(((IPEndPoint)candidate.RemoteEndPoint!).Address);

                // Only the address that asked for the transfer gets it.
                if (from.Equals(s.Remote))
                {
                    data = candidate;
                    break;
                }
                // A connection from any other address is closed and the wait goes on until the
                // deadline.
                try { candidate.Close(0); } catch { }
            }
        }
        catch { }
        finally { ClosePassive(s); }

        if (data == null) { Reply(s, 425, "No data connection arrived in time."); return null; }

        // The socket is added to the set Dispose closes before the check below, so a Dispose
        // running at the same time either sees it here or is caught by the check.
        _sockets[data] = 0;

        // A server that stopped while this client was still connecting must not keep
        // a socket Dispose already went past.
        if (_disposed)
        {
            Drop(data);
            throw new HangUp();
        }

        try
        {
            data.SendTimeout = IoTimeoutMs;
            data.ReceiveTimeout = IoTimeoutMs;

            var raw = new DataStream(this, data);

            // From here on the DataStream owns the socket, and disposing it also takes the socket
            // out of the set.
            if (!s.ProtectData) return raw;

            var tls = new SslStream(raw, leaveInnerStreamOpen: false);
            try
            {
                // AllowTlsResume is false here, so each data connection gets a full handshake, as
                // TlsOptions sets up.
                tls.AuthenticateAsServer(TlsOptions(forData: true));
            }
            catch
            {
                tls.Dispose(); // the DataStream inside closes the socket itself
                throw;
            }
            return tls;
        }
        // Only the failures this connection's own client can cause — a handshake
        // it abandoned, a socket it lost, a timeout it outran.
        catch (Exception e) when (e is IOException or AuthenticationException
                                     or SocketException or ObjectDisposedException)
        {
            Drop(data);
            Reply(s, 425, "The data connection could not be made secure.");
            return null;
        }
    }

    // ---------------------------------------------- transfers and listings

    /// <summary>
    /// Close the data link and say whether everything got through, so the reply
    /// on the control connection can tell the truth about it.
    /// </summary>
    private static bool CloseData(Stream data)
    {
        var complete = true;

        try
        {
            data.Flush();
            // An encrypting stream must send its own closing message before the
            // socket under it goes away, or the client reads a cut-off file.
            if (data is SslStream secure)
            {
                // If the TLS close does not finish within 5 seconds, the transfer is reported as
                // incomplete rather than left waiting.
                complete = secure.ShutdownAsync().Wait(5000);
            }
        }
        catch
        {
            complete = false;
        }
        // A failure while disposing also counts as an incomplete transfer, because buffered bytes
        // may not have gone out.
        try { data.Dispose(); } catch { complete = false; }
        return complete;
    }

    private enum ListingKind { Unix, Names, Facts }

    private void SendListing(Session s, string argument, ListingKind kind)
    {
        // "LIST -la" and the like — a flag, not a name.
        if (kind != ListingKind.Facts)
        {
            // Every leading word that starts with '-' is skipped, so "-l -a sub" lists "sub". MLSD
            // is left alone, because a name there may itself start with '-'.
            while (argument.StartsWith('-'))
            {
                var end = argument.IndexOf(' ');
                argument = end < 0 ? "" : argument[(end + 1)..];
            }
        }

        if (!LocateOrRefuse(s, argument, out var parts, out var local)) return;

        IEnumerable<ServedEntry> rows;
        try
        {
            if (Directory.Exists(local))
            {
                // The listing is fetched before the data connection opens, so a folder that cannot
                // be read gets an error reply and never a 150.
                rows = ServedFolder.List(_root, local);
            }
            else if (kind != ListingKind.Facts && ServedFolder.Describe(local) is { } single)
            {
                // LIST and NLST are allowed to name a single file, which then lists
                // by itself. MLSD never is; MLST is for that.
                rows = new[] { single };
            }
            else
            {
                Reply(s, 550, "There is no folder by that name.");
                return;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ReplyProblem(s, e);
            return;
        }

        var data = OpenData(s);
        if (data == null) return;

        var transferred = true;
        try
        {
            try
            {
                // The writer uses UTF-8 with no byte-order mark, which would otherwise show up as
                // stray bytes at the start of the first name. leaveOpen lets CloseData shut the
                // stream itself.
                using var writer = new StreamWriter(data, new UTF8Encoding(false), 16 * 1024, leaveOpen: true)
                {
                    NewLine = "\r\n",
                };
                // One "now" is taken for the whole listing, so every row uses the same six-month
                // cutoff.
                var now = DateTime.Now;

                foreach (var row in rows)
                {
                    switch (kind)
                    {
                        case ListingKind.Unix: writer.WriteLine(UnixLine(row, now)); break;
                        case ListingKind.Names: writer.WriteLine(row.Name); break;
                        default: writer.WriteLine(Facts(row) + " " + row.Name); break;
                    }
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ObjectDisposedException)
            {
                // The link broke or the folder could not be read to the end.
                transferred = false;
            }
            if (!CloseData(data)) transferred = false;
        }
        finally { try { data.Dispose(); } catch { } }

        if (transferred)
        {
            Reply(s, 226, "That is the whole list.");
        }
        else
        {
            Reply(s, 426, "The connection closed before the whole list was sent.");
        }
    }

    /// <summary>One row as the classic `ls -l` draws it — what every client knows
    /// how to parse.</summary>
    private string UnixLine(ServedEntry row, DateTime now)
    {
        var mode = (row.IsFolder ? "d" : "-") + (_readOnly
            ? (row.IsFolder ? "r-xr-xr-x" : "r--r--r--")
            : (row.IsFolder ? "rwxr-xr-x" : "rw-r--r--"));

        var local = row.ModifiedUtc.ToLocalTime();
        // `ls` switches from the time to the year for a file older than six months.
        var when = local > now.AddDays(-180) && local <= now.AddDays(1)
            ? local.ToString("MMM dd HH:mm", CultureInfo.InvariantCulture)
            : local.ToString("MMM dd  yyyy", CultureInfo.InvariantCulture);

        return mode + " 1 owner group "
               + row.Length.ToString(CultureInfo.InvariantCulture).PadLeft(12)
               + " " + when + " " + row.Name;
    }

    /// <summary>
    /// The time stays in UTC, in the 14-digit form MDTM and MLSD use; for example, 20240102030405.
    /// </summary>
    private static string Stamp(DateTime utc) =>
        utc.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);

    /// <summary>One row's facts in MLSD's own terms, without the name.</summary>
    private static string Facts(ServedEntry row) => row.IsFolder
        ? "type=dir;modify=" + Stamp(row.ModifiedUtc) + ";"
        : "type=file;size=" + row.Length.ToString(CultureInfo.InvariantCulture)
          + ";modify=" + Stamp(row.ModifiedUtc) + ";";

    private void FactsForOne(Session s, string argument)
    {
        if (!LocateOrRefuse(s, argument, out var parts, out var local)) return;

        if (ServedFolder.Describe(local) is not { } row)
        {
            Reply(s, 550, "That file or folder is not there.");
            return;
        }

        ReplyLines(s, 250, "Here are the details:", new[] { Facts(row) + " " + VirtualPath(parts) }, "End");
    }

    private void SizeOf(Session s, string argument)
    {
        if (!LocateOrRefuse(s, argument, out _, out var local)) return;
        if (ServedFolder.Describe(local) is { IsFolder: false } row)
        {
            Reply(s, 213, row.Length.ToString(CultureInfo.InvariantCulture));
            return;
        }
        Reply(s, 550, "There is no file by that name.");
    }

    private void ModifiedOf(Session s, string argument)
    {
        if (!LocateOrRefuse(s, argument, out _, out var local)) return;
        if (ServedFolder.Describe(local) is { } row)
        {
            Reply(s, 213, Stamp(row.ModifiedUtc));
            return;
        }
        Reply(s, 550, "That file or folder is not there.");
    }

    private void Send(Session s, string argument, long startAt)
    {
        if (!LocateOrRefuse(s, argument, out _, out var path)) return;

        if (Directory.Exists(path))
        {
            Reply(s, 550, "That is a folder, not a file.");
            return;
        }

        FileStream file;
        try
        {
            // The file is opened with sharing for writers and deleters, so a download does not
            // lock other programs out of the file.
            file = new FileStream(path, FileMode.Open, FileAccess.Read,
                                  FileShare.ReadWrite | FileShare.Delete, CopyBufferBytes,
                                  FileOptions.SequentialScan);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ReplyProblem(s, e);
            return;
        }

        using (file)
        {
            // A start exactly at the end is allowed and sends nothing, which is how a finished
            // download is resumed.
            if (startAt > file.Length)
            {
                // Otherwise the client would resume past the end and leave a zero-filled
                // hole in the local file — a corrupted copy that still claims to be whole.
                Reply(s, 550, "The file is shorter than the place you asked to start from.");
                return;
            }
            file.Position = startAt;

            var data = OpenData(s);
            if (data == null) return;

            var finished = true;
            Exception? trouble = null;
            try
            {
                var buffer = new byte[CopyBufferBytes];
                while (true)
                {
                    int read;
                    try { read = file.Read(buffer, 0, buffer.Length); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        trouble = e;
                        break;
                    }
                    if (read <= 0) break;
                    try { data.Write(buffer, 0, read); }
                    catch (Exception e) when (e is IOException or ObjectDisposedException)
                    {
                        finished = false;
                        break;
                    }
                }
                // When the file itself failed, there is no point closing cleanly; the data stream
                // is just disposed below and the 451 reply covers it.
                if (trouble == null && !CloseData(data)) finished = false;
            }
            finally { try { data.Dispose(); } catch { } }

            if (trouble != null)
            {
                Reply(s, 451, "The file could not be read to the end.");
            }
            else if (finished)
            {
                Reply(s, 226, "The whole file was sent.");
            }
            else
            {
                Reply(s, 426, "The connection closed before the whole file was sent.");
            }
        }
    }

    private void Receive(Session s, string argument, long startAt, bool append)
    {
        if (RefuseWrite(s)) return;
        if (!LocateOrRefuse(s, argument, out var parts, out var local)) return;

        // An empty path list is the shared folder itself, which can never be written as a file.
        if (parts.Count == 0 || Directory.Exists(local))
        {
            Reply(s, 550, "That is a folder, not a file.");
            return;
        }
        if (!Directory.Exists(Path.GetDirectoryName(local!)))
        {
            Reply(s, 550, "The folder to put that in is not there.");
            return;
        }
        // This is checked before anything is created, so a STOR without PASV leaves no empty file
        // or temporary copy behind.
        if (s.Passive == null)
        {
            Reply(s, 425, "Send PASV or EPSV before asking for a transfer.");
            return;
        }

        // A new file is written under a temporary name and only given its real name
        // when the whole of it has arrived — otherwise a connection that drops mid-way
        // leaves a half-finished file under the name something was wanting, and
        // anything picking the folder up mid-transfer replaces a whole file with a
        // broken one.
        string? temporary = null;
        string? created = null;

        FileStream file;
        try
        {
            if (append)
            {
                // Whether the file was there before has to be known ahead of time, because opening
                // in Append mode creates it.
                var existed = File.Exists(local);
                file = new FileStream(local!, FileMode.Append, FileAccess.Write,
                                      FileShare.Read, CopyBufferBytes);
                // A file this transfer created must not survive its failure empty.
                if (!existed) created = local;
            }
            else if (startAt > 0)
            {
                file = new FileStream(local!, FileMode.Open, FileAccess.Write,
                                      FileShare.Read, CopyBufferBytes);
                // A resume point exactly at the current length is allowed and just keeps writing
                // from the end.
                if (startAt > file.Length)
                {
                    file.Dispose();
                    // Same reasoning as the download's own refusal: carrying on past
                    // the end would leave a hole in the file.
                    Reply(s, 550, "The file is shorter than the place you asked to carry on from.");
                    return;
                }
                file.Position = startAt;
            }
            else
            {
                temporary = ServedFolder.TempNameFor(local!);
                // CreateNew refuses to overwrite, so a clash with an existing temporary name ends
                // as an error reply rather than writing into another transfer's file.
                file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                                      FileShare.None, CopyBufferBytes);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ReplyProblem(s, e);
            return;
        }

        var finished = false;
        var broken = false;
        var arrived = 0L;
        Exception? trouble = null;
        Stream? data = null;
        try
        {
            data = OpenData(s);
            // The file opened above is still closed by the finally block, which also deletes any
            // temporary or newly created empty file.
            if (data == null) return; // OpenData has already said why

            var buffer = new byte[CopyBufferBytes];
            while (true)
            {
                int read;
                try { read = data.Read(buffer, 0, buffer.Length); }
                catch (Exception e) when (e is IOException or ObjectDisposedException)
                {
                    // A dead data link ends the transfer like an unfinished file.
                    broken = true;
                    break;
                }
                if (read <= 0) break;

                try
                {
                    file.Write(buffer, 0, read);
                    arrived += read;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // A full disk is a trouble to report, not a connection to walk away
                    // from — the client would otherwise sit waiting on a reply that never comes.
                    trouble = e;
                    break;
                }
            }

            if (!broken && trouble == null)
            {
                try
                {
                    // A file being put back may be shorter than the one it replaces, and
                    // without this the old tail would be left dangling on the end.
                    if (startAt > 0) file.SetLength(file.Position);
                    file.Flush();
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    trouble = e;
                }
            }
            finished = !broken && trouble == null;
        }
        finally
        {
            try { file.Dispose(); }
            catch (IOException e)
            {
                // Closing flushes — and that flush is what fails when a full disk only
                // notices at the end, after every write above has gone in. Without this
                // the 226 below would follow a transfer that left nothing behind.
                if (trouble == null) trouble = e;
                finished = false;
            }
            try { data?.Dispose(); } catch { }

            // What got there was never a whole file, so it must not be left behind.
            if (!finished) ServedFolder.DeleteQuietly(temporary);
            // A brand-new file that never got anything in it must not be left
            // behind as a zero-byte file.
            if (!finished && arrived == 0) ServedFolder.DeleteQuietly(created);
        }

        if (trouble != null)
        {
            ReplyProblem(s, trouble);
            return;
        }
        if (broken)
        {
            Reply(s, 426, temporary != null
                ? "The connection broke before the whole file arrived, so nothing was changed."
                : "The connection broke before the whole file arrived.");
            return;
        }
        // The whole file is there; give it its real name in one step. A rename that
        // fails is reported as such, and the temporary copy is taken away.
        if (temporary != null)
        {
            // MoveIntoPlace runs only after the file has been closed and flushed, so the real name
            // only ever points at a complete file.
            try { ServedFolder.MoveIntoPlace(temporary, local!); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                ServedFolder.DeleteQuietly(temporary);
                ReplyProblem(s, e);
                return;
            }
        }
        Reply(s, 226, "The whole file arrived.");
    }

    private void DeleteFile(Session s, string argument)
    {
        if (RefuseWrite(s)) return;
        if (!LocateOrRefuse(s, argument, out _, out var path)) return;

        if (!File.Exists(path))
        {
            Reply(s, 550, "There is no file by that name.");
            return;
        }
        try
        {
            File.Delete(path);
            Reply(s, 250, "Deleted.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ReplyProblem(s, e);
        }
    }

    private void RemoveFolder(Session s, string argument)
    {
        if (RefuseWrite(s)) return;
        if (!LocateOrRefuse(s, argument, out var parts, out var path)) return;

        if (parts.Count == 0)
        {
            // The folder being shared has to stay there to share — removing it
            // would leave the server answering for a folder that no longer exists.
            Reply(s, 550, "The shared folder itself cannot be removed.");
            return;
        }
        if (!Directory.Exists(path))
        {
            Reply(s, 550, "There is no folder by that name.");
            return;
        }
        try
        {
            // Only empty folders are removed; the non-recursive delete fails on anything else.
            Directory.Delete(path, recursive: false);
            Reply(s, 250, "Folder removed.");
        }
        catch (IOException e) when ((e.HResult & 0xFFFF) == 145) // ERROR_DIR_NOT_EMPTY
        {
            Reply(s, 550, "That folder is not empty.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ReplyProblem(s, e);
        }
    }

    private void MakeFolder(Session s, string argument)
    {
        if (RefuseWrite(s)) return;
        if (!LocateOrRefuse(s, argument, out var parts, out var path)) return;

        if (Directory.Exists(path) || File.Exists(path))
        {
            Reply(s, 550, "Something by that name is already there.");
            return;
        }
        // One folder at a time — a client that wants a deep path builds it folder
        // by folder.
        if (!Directory.Exists(Path.GetDirectoryName(path)))
        {
            Reply(s, 550, "The folder to make that in is not there.");
            return;
        }
        try
        {
            Directory.CreateDirectory(path);
            Reply(s, 257, Quoted(VirtualPath(parts)) + " was made.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ReplyProblem(s, e);
        }
    }

    private void RenameFrom(Session s, string argument)
    {
        if (RefuseWrite(s)) return;
        if (!LocateOrRefuse(s, argument, out var parts, out var path)) return;

        if (parts.Count == 0)
        {
            Reply(s, 550, "The shared folder itself cannot be renamed.");
            return;
        }
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            Reply(s, 550, "That file or folder is not there.");
            return;
        }

        // The stored value is the local path, so RNTO does not depend on a CWD sent in between.
        // Any verb not in the keep list clears it first.
        s.RenameFrom = path;
        Reply(s, 350, "Now send the new name.");
    }

    private void RenameTo(Session s, string? from, string argument)
    {
        if (RefuseWrite(s)) return;
        if (from == null) { Reply(s, 503, "Send RNFR with the old name first."); return; }
        if (!LocateOrRefuse(s, argument, out var parts, out var to)) return;
        if (parts.Count == 0) { Reply(s, 550, "That name is not allowed here."); return; }

        try
        {
            // A different spelling of the same letters is a rename wanted.
            var sameSpelling = string.Equals(from, to, StringComparison.OrdinalIgnoreCase);

            if (Directory.Exists(from!))
            {
                if (!sameSpelling && (Directory.Exists(to) || File.Exists(to)))
                {
                    Reply(s, 550, "Something by that name is already there.");
                    return;
                }
                // A folder moved inside itself cannot be finished, and Windows says so
                // in a way that sounds like the folder is at fault.
                if (to!.StartsWith(from + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    Reply(s, 550, "A folder cannot be moved inside itself.");
                    return;
                }
                // When only the letter case differs, the move still runs, so the new spelling
                // takes effect; a name that is exactly the same is skipped.
                if (!string.Equals(from, to, StringComparison.Ordinal))
                {
                    Directory.Move(from, to!);
                }
            }
            else
            {
                // A file can replace another file, but never a folder.
                if (Directory.Exists(to)) { Reply(s, 550, "A folder by that name is already there."); return; }
                // Move replaces the file already there, which is the behaviour a rename
                // onto an existing name asks for.
                File.Move(from!, to!, overwrite: true);
            }
            Reply(s, 250, "Renamed.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ReplyProblem(s, e);
        }
    }

    private sealed class Session
    {
        public readonly Socket Control;
        public Stream Stream;
        public readonly IPAddress Remote;
        public readonly IPAddress Local;
        public bool Secure;
        public bool ProtectData;
        public string? UserName;
        public bool SignedIn;
        public int WrongTries;

        /// <summary>When the sign-in clock started. The receive timeout is per read,
        /// so a client sending a command now and then would otherwise hold a slot
        /// forever without ever signing in.</summary>
        public long Began = Environment.TickCount64;
        public int Unsigned;
        public List<string> Folder = new();
        public long RestartAt;
        public string? RenameFrom;
        public Socket? Passive;
        public System.Threading.Timer? PassiveTimer;
        public long PassiveDeadline;

        private readonly byte[] _buffer = new byte[4096];
        private int _at, _filled;

        public Session(Socket control)
        {
            Control = control;
            Stream = new NetworkStream(control, ownsSocket: false);
            Remote = ServedFolder.Plain(((IPEndPoint)control.RemoteEndPoint!).Address);

            var here = ((IPEndPoint)control.LocalEndPoint!).Address;
            // An IPv4 client on a dual-mode listener shows up IPv4-mapped; PASV
            // needs the plain IPv4 form.
            Local = here.IsIPv4MappedToIPv6 ? here.MapToIPv4() : here;
        }

        /// <summary>The unread remainder of <see cref="_buffer"/> was read before a
        /// change in who is listening, and none of it may be acted on afterwards.</summary>
        public void ForgetBuffered() => _at = _filled = 0;

        /// <summary>
        /// One command line, self-buffered, so a line longer than any command this
        /// server understands can be refused cleanly.
        /// </summary>
        public string? ReadLine(out bool tooLong)
        {
            tooLong = false;
            var line = new List<byte>(128);

            while (true)
            {
                if (_at == _filled)
                {
                    _at = 0;
                    _filled = Stream.Read(_buffer, 0, _buffer.Length);
                    // Zero bytes means the peer closed its side; the buffer is marked empty so a
                    // later call does not replay stale bytes.
                    if (_filled <= 0) { _filled = 0; return null; }
                }

                var b = _buffer[_at++];
                if (b == '\n') break;

                // The limit is checked before adding, so a line of exactly MaxLineBytes bytes plus
                // its newline is accepted and one byte more is refused. The rest of the oversized
                // line stays unread, which is why the caller hangs up rather than carrying on.
                if (line.Count >= MaxLineBytes) { tooLong = true; return null; }
                line.Add(b);
            }

            // Only one trailing carriage return is removed, so a bare "\n" line ending from a lax
            // client works the same as "\r\n".
            if (line.Count > 0 && line[^1] == '\r') line.RemoveAt(line.Count - 1);

            var bytes = line.ToArray();
            // Strict UTF-8 decoding throws on malformed bytes; the fallback to Latin-1 always
            // succeeds, so a client sending names in a legacy single-byte encoding still gets a
            // usable string instead of a dropped session.
            try { return new UTF8Encoding(false, true).GetString(bytes); }
            catch (ArgumentException) { return Encoding.Latin1.GetString(bytes); }
        }
    }

    /// <summary>Thrown to leave a session loop that can no longer be answered.</summary>
    private sealed class HangUp : Exception { }

    /// <summary>
    /// A data connection's stream, which also takes its socket off the list
    /// Dispose closes once it is done with.
    /// </summary>
    private sealed class DataStream : NetworkStream
    {
        private readonly FtpServer _server;
        private readonly Socket _socket;

        /// <summary>
        /// ownsSocket is true, so disposing this stream also closes the data socket.
        /// </summary>
        public DataStream(FtpServer server, Socket socket) : base(socket, ownsSocket: true)
        {
            _server = server;
            _socket = socket;
        }

        protected override void Dispose(bool disposing)
        {
            // The socket is removed before the base class closes it, so Dispose never tries to
            // close a socket that is already gone.
            _server._sockets.TryRemove(_socket, out _);
            base.Dispose(disposing);
        }
    }
}
