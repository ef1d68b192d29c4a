using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using SMBLibrary;
using SMBLibrary.Authentication.GSSAPI;
using SMBLibrary.Authentication.NTLM;
using SMBLibrary.Server;

namespace ExplorerNative.Smb;

/// <summary>
/// A small SMB server for one shared folder, under one share name, on a port of its own, with one
/// user and password, and read-only sharing when asked for.
/// </summary>
internal sealed class SmbFileServer : IDisposable
{
    private readonly string _root;
    private readonly int _port;
    private readonly string _share;
    private readonly string _user;
    private readonly string _password;
    private readonly bool _readOnly;

    public SmbFileServer(string folder, int port, string share, string user, string password, bool readOnly)
    {
        _root = folder ?? "";
        _port = port;
        _share = share ?? "";
        _user = user ?? "";
        _password = password ?? "";
        _readOnly = readOnly;
    }

    private SMBServer? _server;
    private SmbFolderStore? _store;

    // SMBLibrary listens again after each connection it takes, unguarded, on a pool thread: a
    // listener closed by Stop in that moment throws there, which would end the whole program. That
    // one exception is let go; the server is stopping anyway.
    static SmbFileServer()
    {
        ExceptionHandling.SetUnhandledExceptionHandler(e => e is ObjectDisposedException
            && e.StackTrace?.Contains("SMBLibrary.Server.SMBServer.ConnectRequestCallback") == true);
    }

    // SMBLibrary's public Start always takes port 445, which Windows keeps for its own file
    // sharing; this overload takes a port of its own, and is found by what it takes.
    private static readonly MethodInfo? StartOnPort = typeof(SMBServer).GetMethod("Start",
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
        [typeof(IPAddress), typeof(SMBTransportType), typeof(int), typeof(bool), typeof(bool), typeof(bool), typeof(TimeSpan?)], null);

    /// <summary>Starts listening on the port and taking clients. Throws when the port can't be had.</summary>
    public void Start()
    {
        if (StartOnPort is null) throw new InvalidOperationException("This build's SMB library cannot listen on a port of its own.");
        var store = new SmbFolderStore(_root, _share, _readOnly);
        var shares = new SMBShareCollection { new FileSystemShare(_share, store) };
        // NTLM sign-in with the one user; any other name has no password and is turned away.
        var signIn = new IndependentNTLMAuthenticationProvider(name =>
            string.Equals(name, _user, StringComparison.OrdinalIgnoreCase) ? _password : null!);
        var server = new SMBServer(shares, new GSSProvider(signIn));
        try
        {
            // SMB 2 and 3 only: SMB 1 is the old dialect Windows itself no longer turns on.
            StartOnPort.Invoke(server, [IPAddress.Any, SMBTransportType.DirectTCPTransport, _port, false, true, true, null]);
        }
        catch (TargetInvocationException e) when (e.InnerException is SocketException { SocketErrorCode: SocketError.AddressAlreadyInUse or SocketError.AccessDenied } taken)
        {
            throw new IOException($"Port {_port} is already in use by another program. Choose another port.", taken);
        }
        catch (TargetInvocationException e) when (e.InnerException is not null)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
        _store = store;
        _server = server;
    }

    public void Dispose()
    {
        // Nothing is listening until Start has run, so there is nothing to stop then.
        try { _server?.Stop(); } catch { }
        _server = null;
        _store?.CloseAll();
        _store = null;
    }
}
