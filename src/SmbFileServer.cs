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

    /// <summary>Starts listening on the port and taking clients. Throws when the port can't be had.</summary>
    public void Start() => throw new NotImplementedException("File servers");

    // Nothing is listening until Start has run, so there is nothing to stop yet.
    public void Dispose() { }
}
