/*
 * Serves one folder over SSH, where clients sign in with a password and then speak SFTP on a
 * session channel. Start loads the host key, binds the port and runs an accept thread, which
 * counts connections overall and per address and hands each accepted socket to a Link on its own
 * thread. A Link trades version lines, does an ECDH P-256 key exchange signed by the shared host
 * key, checks the password against the shared SignInThrottle, and then loops: read one message,
 * act on it, then pump every channel. Pumping turns buffered channel bytes into SFTP requests,
 * answers them against the disk through ServedFolder, and sends the answers within the client's
 * window. The socket set, the connection counters and the host key are shared by all threads, and
 * every signature is made under a lock on the key.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace ExplorerNative;

/// An SFTP server for one served folder: SSH with the SFTP subsystem, which is
/// what WinSCP, CuteFTP and FileZilla-over-SFTP speak.
///
/// Every name a client sends goes through <see cref="ServedFolder.Resolve"/>
/// before it touches the disk.
///
/// Key exchange is ecdh-sha2-nistp256, the host key is ECDSA P-256, ciphers are
/// aes-ctr, and the integrity checks are HMAC-SHA2, with the -etm
/// encrypt-then-MAC forms offered first. Only password sign-in is offered.
internal sealed class SftpServer : IDisposable
{
    /// <summary>
    /// Used twice: as the listen backlog in Listen, and as the cap on connections counted at once
    /// in AcceptLoop, where the 65th live connection is dropped.
    /// </summary>
    private const int MaxConnections = 64;

    /// <summary>
    /// Live connections allowed from one address; AcceptLoop does not apply it to loopback
    /// addresses, though those still count toward MaxConnections.
    /// </summary>
    internal const int MaxPerAddress = 16;

    /// <summary>
    /// Upper bound on a packet's length field, checked in CheckedLength. It sits above the 32 KiB
    /// channel data limit, so a full data message with its headers and padding still fits.
    /// </summary>
    private const int MaxPacketBytes = 35000;
    /// <summary>
    /// Receive timeout once a client has signed in; a connection that sends nothing for this long
    /// ends in Serve's catch.
    /// </summary>
    private const int IdleTimeoutMs = 300000;
    /// <summary>
    /// Send and receive timeout set on each accepted socket, and before sign-in also the most a
    /// single receive may wait in ReadExact.
    /// </summary>
    private const int IoTimeoutMs = 60000;
    /// <summary>
    /// How long SignIn keeps taking requests, measured from the start of SignIn and checked after
    /// each message arrives.
    /// </summary>
    private const int SignInGraceMs = 120000;
    /// <summary>
    /// Wrong passwords tolerated on one connection before SignIn disconnects, whatever the throttle
    /// says.
    /// </summary>
    private const int MaxWrongTriesPerConnection = 3;
    /// <summary>
    /// Messages SignIn will read before giving up, counting service requests and anything that is
    /// not a sign-in request.
    /// </summary>
    private const int MaxSignInRequests = 20;

    /// <summary>
    /// Open session channels allowed at once on one connection; OpenChannel refuses further ones.
    /// </summary>
    private const int MaxChannels = 4;
    /// <summary>
    /// Open files and folder listings allowed at once; it is checked against each channel's own
    /// handle table.
    /// </summary>
    private const int MaxHandles = 64;
    /// <summary>
    /// The receive window advertised for each channel. Pump gives window back once a quarter of it,
    /// 512 KiB, has been used.
    /// </summary>
    private const int WindowBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Advertised as the largest data packet this side accepts, and the largest chunk Pump puts
    /// into one outgoing data message.
    /// </summary>
    private const int MaxDataPerPacket = 32 * 1024;
    /// <summary>
    /// Largest SFTP message length Pump accepts; a length of 0 or above this closes the channel
    /// with exit status 1.
    /// </summary>
    private const int MaxSftpMessageBytes = 300000;
    /// <summary>
    /// Caps one SFTP read, sizes the FileStream buffer and the first channel input buffer, and
    /// bounds how much HangUpGently drains.
    /// </summary>
    private const int MaxReadBytes = 65536;
    /// <summary>
    /// While this much answer data is queued unsent, Pump answers no further requests, so a client
    /// that stops granting window cannot grow the queue without end.
    /// </summary>
    private const int PendingOutputLimit = 1024 * 1024;

    /// <summary>
    /// Sent with CRLF as this side's version line and hashed, without the line ending, into every
    /// exchange hash.
    /// </summary>
    private const string ServerVersion = "SSH-2.0-ExplorerNative";
    private const string KexName = "ecdh-sha2-nistp256";
    private const string HostKeyName = "ecdsa-sha2-nistp256";

    // The only ciphers offered: AES in counter mode, built on one-block ECB encryption.
    private static readonly string[] Ciphers = ["aes256-ctr", "aes128-ctr"];
    /// <summary>
    /// The order here is only the order advertised: Pick walks the client's list, so the client's
    /// first choice that appears here wins.
    /// </summary>
    private static readonly string[] Macs =
        ["hmac-sha2-256-etm@openssh.com", "hmac-sha2-512-etm@openssh.com",
         "hmac-sha2-256", "hmac-sha2-512"];

    /// <summary>
    /// The served folder, handed to ServedFolder.Resolve and ServedFolder.List for every client
    /// path.
    /// </summary>
    private readonly string _root;
    private readonly int _port;
    private readonly string _user;
    private readonly string _password;
    private readonly bool _readOnly;
    /// <summary>
    /// Kept unparsed until Start; empty if none was given, in which case Start fails when importing
    /// it.
    /// </summary>
    private readonly byte[] _hostKeyPkcs8;

    /// <summary>
    /// Set by Start and shared by every connection thread; ExchangeKeys locks on it while signing.
    /// </summary>
    private ECDsa _hostKey;
    /// <summary>
    /// The SSH public key blob, built once in Start and hashed and sent in every key exchange.
    /// </summary>
    private byte[] _hostKeyBlob = [];
    private TcpListener _listener;
    /// <summary>
    /// Every socket that is not yet dropped, so Dispose can close them all; the byte value carries
    /// nothing.
    /// </summary>
    private readonly ConcurrentDictionary<Socket, byte> _sockets = new();
    /// <summary>
    /// Live connections per client address; Uncount removes an address once its count would reach
    /// zero.
    /// </summary>
    private readonly ConcurrentDictionary<IPAddress, int> _perAddress = new();
    /// <summary>
    /// Read without locks by the accept thread and every connection thread; once set, loops stop
    /// and HangUpGently skips its wait.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Live connections overall, changed only through Interlocked.
    /// </summary>
    private int _connections;

    /// See SignInThrottle.
    internal SignInThrottle Throttle { get; } = new(null);

    /// The port actually bound. Read it to tell the user the address.
    internal int Port { get; private set; }

    /// <summary>
    /// The time a client has from the start of Serve until sign-in completes; ReadExact enforces it
    /// through the Link's deadline.
    /// </summary>
    internal int BeforeSignInMs { get; set; } = IoTimeoutMs;

    /// <summary>
    /// Null arguments become empty values, and nothing is opened or parsed until Start.
    /// </summary>
    public SftpServer(string folder, int port, string user, string password,
                      bool readOnly, byte[] hostKeyPkcs8)
    {
        _root = folder ?? "";
        _port = port;
        _user = user ?? "";
        _password = password ?? "";
        _readOnly = readOnly;
        _hostKeyPkcs8 = hostKeyPkcs8 ?? [];
    }

    /// <summary>A fresh signing key, for the user to take away and keep. PKCS#8 is what this
    /// reads back, so the file says BEGIN PRIVATE KEY — the form every SSH tool accepts.</summary>
    public static byte[] NewHostKey()
    {
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Exported as PKCS#8, the same form LoadHostKey imports.
        return key.ExportPkcs8PrivateKey();
    }

    /// <summary>The fingerprint form OpenSSH users are accustomed to, so it
    /// can be put on a slip and checked by anyone who knows that format.</summary>
    public static string Fingerprint(byte[] hostKeyPkcs8)
    {
        using ECDsa key = LoadHostKey(hostKeyPkcs8);
        // The SHA-256 of the public key blob in base64 with the padding removed; a 32-byte hash
        // gives 44 characters, one of them a trailing '=', which leaves 43.
        return "SHA256:" + Convert.ToBase64String(
            SHA256.HashData(PublicBlob(key))).TrimEnd('=');
    }

    /// <summary>
    /// Imports a PKCS#8 private key and disposes of it again if the import fails or the key is not
    /// 256 bits, so a failure leaks no key object.
    /// </summary>
    private static ECDsa LoadHostKey(byte[] pkcs8)
    {
        ECDsa key = ECDsa.Create();
        try
        {
            key.ImportPkcs8PrivateKey(pkcs8, out _);
            if (key.KeySize != 256) throw new CryptographicException("Not a P-256 key.");
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The SSH form of an ECDSA public key: the algorithm name, the curve name and the uncompressed
    /// point, each written as a length-prefixed string.
    /// </summary>
    private static byte[] PublicBlob(ECDsa key)
    {
        ECParameters p = key.ExportParameters(false);
        return new Wire().Str(HostKeyName).Str("nistp256").Str(PointBytes(p.Q)).ToArray();
    }

    /// <summary>
    /// Builds the 65-byte uncompressed point: 0x04, then X and Y, each right-aligned in its 32
    /// bytes. A 31-byte X is copied from offset 2, leaving byte 1 zero, which keeps the point at
    /// its fixed length.
    /// </summary>
    private static byte[] PointBytes(ECPoint q)
    {
        byte[] point = new byte[65];
        point[0] = 4;
        q.X.CopyTo(point, 33 - q.X.Length);
        q.Y.CopyTo(point, 65 - q.Y.Length);
        return point;
    }

    /// <summary>Starts listening on the port and taking clients.</summary>
    public void Start()
    {
        // The key is read before the port is taken, so a key that can't be read leaves nothing open.
        _hostKey = LoadHostKey(_hostKeyPkcs8);
        // Built once here, because every exchange on every connection hashes and sends the same
        // blob.
        _hostKeyBlob = PublicBlob(_hostKey);
        // ServedFolder.TakePort is handed Listen to create the listener for an address.
        var listener = ServedFolder.TakePort(_port, Listen);
        _listener = listener;
        // Read back from the bound endpoint, so a port of 0 reports the port the system chose.
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // A background thread, so it does not keep the process alive; Dispose stops it by stopping
        // the listener.
        new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "SFTP server" }.Start();
    }

    /// <summary>
    /// Creates and starts one listener, stopping it again if any step fails so a failed attempt
    /// leaves no socket bound.
    /// </summary>
    private TcpListener Listen(IPAddress address)
    {
        var listener = new TcpListener(address, _port);
        try
        {
            // On an IPv6 address, dual mode lets the same listener accept IPv4 clients as well.
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
                listener.Server.DualMode = true;
            // Keeps another socket from binding the same port while this one holds it.
            listener.ExclusiveAddressUse = true;
            listener.Start(MaxConnections);
            return listener;
        }
        catch
        {
            try { listener.Stop(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Sets the flag first, so the accept loop treats the exception from the stopped listener as
    /// the end rather than a hiccup. A second call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _listener?.Stop(); } catch { }
        // Close(0) ends each connection without waiting to send, which fails the blocked read on
        // that Link's thread so its finally runs.
        foreach (var socket in _sockets.Keys)
            try { socket.Close(0); } catch { }
        _sockets.Clear();
    }

    /// <summary>
    /// Accepts until disposed. An accept that fails while the server is still running is retried
    /// after 50 ms, so a failing listener does not spin the processor.
    /// </summary>
    private void AcceptLoop(TcpListener listener)
    {
        while (!_disposed)
        {
            Socket socket;
            try { socket = listener.AcceptSocket(); }
            catch
            {
                if (_disposed) break;
                Thread.Sleep(50);
                continue;
            }

            try
            {
                socket.NoDelay = true;
                socket.SendTimeout = IoTimeoutMs;
                socket.ReceiveTimeout = IoTimeoutMs;
                // Registered before the disposed check, so a Dispose running at the same moment
                // either closes this socket or is seen by the check below.
                _sockets[socket] = 0;
                if (_disposed) { Drop(socket); break; }

                // Goes through ServedFolder.Plain like the address in Link's constructor, so the
                // Uncount in Link.Serve finds the same entry.
                IPAddress from = ServedFolder.Plain(((IPEndPoint)socket.RemoteEndPoint!).Address);
                // Both counters go up before the checks, so a refused connection has to be undone
                // through Uncount. The 65th connection raises the count to 65, is dropped, and
                // Uncount brings it back to 64.
                bool tooMany = Interlocked.Increment(ref _connections) > MaxConnections;
                // AddOrUpdate starts an address at 1 and adds one on each later connection; the
                // 17th live connection from one address is refused unless that address is
                // loopback.
                bool tooManyFromHere = _perAddress.AddOrUpdate(from, 1, (_, n) => n + 1)
                                       > MaxPerAddress && !IPAddress.IsLoopback(from);
                if (tooMany || tooManyFromHere)
                {
                    Uncount(from);
                    Drop(socket);
                    continue;
                }

                // From here the Link owns the socket and the counts: its Serve releases both in
                // its finally.
                var link = new Link(this, socket);
                try
                {
                    new Thread(link.Serve) { IsBackground = true, Name = "SFTP connection" }.Start();
                }
                catch
                {
                    // The thread never ran, so its finally will not uncount; this does it, and the
                    // outer catch drops the socket.
                    Uncount(from);
                    throw;
                }
            }
            catch { Drop(socket); }
        }
    }

    /// <summary>
    /// Takes one connection off both counters. Compare-and-swap steps retry until one succeeds, so
    /// threads ending at the same moment for the same address never lose a decrement, and an
    /// address whose last connection ends is removed from the map.
    /// </summary>
    private void Uncount(IPAddress from)
    {
        Interlocked.Decrement(ref _connections);
        // If the address is not in the map, only the overall count was lowered.
        while (_perAddress.TryGetValue(from, out int n))
        {
            // The count is removed only if it still has the value just read; otherwise the loop
            // reads it again.
            if (n <= 1)
            {
                if (_perAddress.TryRemove(new KeyValuePair<IPAddress, int>(from, n))) return;
            }
            else if (_perAddress.TryUpdate(from, n - 1, n)) break;
        }
    }

    /// <summary>
    /// Forgets the socket before closing it, so Dispose never closes the same socket twice.
    /// </summary>
    private void Drop(Socket socket)
    {
        _sockets.TryRemove(socket, out _);
        try { socket.Close(); } catch { }
    }

    // ===== wire formats =====

    private sealed class Malformed : Exception { public Malformed(string what) : base(what) { } }
    /// <summary>
    /// Ends a connection without an error message; it is thrown on disconnects, expired deadlines
    /// and a closed stream.
    /// </summary>
    private sealed class HangUp : Exception { }

    /// <summary>Builds a packet that is grown as written.</summary>
    private sealed class Wire
    {
        /// <summary>
        /// Starts at 128 bytes; Room grows it as needed.
        /// </summary>
        private byte[] _bytes = new byte[128];
        private int _length;

        public int Length => _length;

        /// <summary>
        /// Grows the buffer to twice its size or to exactly what is needed, whichever is larger:
        /// 120 bytes used of 128, and 16 more requested, gives 256.
        /// </summary>
        private Span<byte> Room(int count)
        {
            if (_length + count > _bytes.Length)
                Array.Resize(ref _bytes, Math.Max(_bytes.Length * 2, _length + count));
            Span<byte> room = _bytes.AsSpan(_length, count);
            _length += count;
            return room;
        }

        public Wire U8(byte value) { Room(1)[0] = value; return this; }
        public Wire Bool(bool value) => U8(value ? (byte)1 : (byte)0);
        public Wire U32(uint value) { BinaryPrimitives.WriteUInt32BigEndian(Room(4), value); return this; }
        public Wire U64(ulong value) { BinaryPrimitives.WriteUInt64BigEndian(Room(8), value); return this; }
        public Wire Raw(ReadOnlySpan<byte> bytes) { bytes.CopyTo(Room(bytes.Length)); return this; }

        /// <summary>
        /// An SSH string: a 32-bit big-endian length, then the bytes.
        /// </summary>
        public Wire Str(ReadOnlySpan<byte> bytes) { U32((uint)bytes.Length); return Raw(bytes); }
        public Wire Str(string text) => Str(Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// An SSH mpint from an unsigned big-endian magnitude: leading zeros are stripped, and a
        /// zero byte goes in front if the top bit is set, so the number never reads as negative. 00
        /// 80 01 becomes length 3 followed by 00 80 01, and an all-zero magnitude becomes length 0
        /// with no bytes.
        /// </summary>
        public Wire MpInt(ReadOnlySpan<byte> magnitude)
        {
            while (magnitude.Length > 0 && magnitude[0] == 0) magnitude = magnitude[1..];
            bool pad = magnitude.Length > 0 && (magnitude[0] & 0x80) != 0;
            U32((uint)(magnitude.Length + (pad ? 1 : 0)));
            if (pad) U8(0);
            return Raw(magnitude);
        }

        /// <summary>
        /// A copy of the written bytes, without the unused tail of the buffer.
        /// </summary>
        public byte[] ToArray() => _bytes.AsSpan(0, _length).ToArray();
    }

    /// <summary>Reading within one packet — a bound that runs off the end is
    /// malformed rather than an exception that reaches the user.</summary>
    private sealed class Reader
    {
        /// <summary>
        /// The reader's position and end stay inside one message, even when the array holds more
        /// bytes.
        /// </summary>
        private readonly byte[] _bytes;
        private readonly int _end;
        private int _at;

        /// <summary>
        /// Reads count bytes from start; no field may read past start plus count.
        /// </summary>
        public Reader(byte[] bytes, int start, int count) { _bytes = bytes; _at = start; _end = start + count; }
        public Reader(byte[] bytes) : this(bytes, 0, bytes.Length) { }

        public int Left => _end - _at;

        /// <summary>
        /// Every read passes through here, so a length that is negative or runs past the end
        /// becomes Malformed rather than an index exception.
        /// </summary>
        private int Take(int count)
        {
            if (count < 0 || count > _end - _at) throw new Malformed("A message was shorter than it said.");
            int start = _at;
            _at += count;
            return start;
        }

        public byte U8() => _bytes[Take(1)];

        public uint U32() => BinaryPrimitives.ReadUInt32BigEndian(_bytes.AsSpan(Take(4), 4));

        public ulong U64() => BinaryPrimitives.ReadUInt64BigEndian(_bytes.AsSpan(Take(8), 8));

        public void Skip(int count) => Take(count);

        /// <summary>
        /// A length of 2^31 or more is refused before the cast to int, where it would turn
        /// negative.
        /// </summary>
        public ReadOnlySpan<byte> Bytes()
        {
            uint length = U32();
            if (length > int.MaxValue) throw new Malformed("A message was shorter than it said.");
            // A view into the message array, not a copy; it holds only while that array is
            // unchanged.
            return _bytes.AsSpan(Take((int)length), (int)length);
        }

        /// <summary>
        /// Throws on bytes that are not valid UTF-8 instead of replacing them; the decoder's
        /// exception is an ArgumentException.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new(false, true);

        /// <summary>
        /// For protocol fields, where bad text is Malformed: it ends the connection in the SSH
        /// layer, and becomes a BadMessage status inside an SFTP request.
        /// </summary>
        public string Text()
        {
            try
            {
                return StrictUtf8.GetString(Bytes());
            }
            catch (ArgumentException)
            {
                throw new Malformed("Text that is not UTF-8.");
            }
        }

        /// <summary>For a file or folder name, where a bad one is an answer and not a reason to hang up.</summary>
        public string? Name()
        {
            // Null here reaches Locate, which refuses it, so the client gets a NotAllowed status
            // and the session stays up.
            ReadOnlySpan<byte> bytes = Bytes();
            try { return StrictUtf8.GetString(bytes); }
            catch (ArgumentException) { return null; }
        }
    }

    // ===== ciphers and MACs =====

    /// <summary>Counter mode out of one-block encryption, with the keystream
    /// for a whole packet encrypted in one call.</summary>
    private sealed class CounterMode : IDisposable
    {
        /// <summary>
        /// One AES object, keyed once; only its one-block ECB encryption is used.
        /// </summary>
        private readonly Aes _aes;
        /// <summary>
        /// The running counter, advanced in place, so it carries on from packet to packet and
        /// packets must pass through Apply in wire order.
        /// </summary>
        private readonly byte[] _counter;
        private byte[] _counters = new byte[1024];
        private byte[] _stream = new byte[1024];

        /// <summary>
        /// Takes ownership of the derived IV array and changes it; the caller must not reuse it.
        /// </summary>
        public CounterMode(byte[] key, byte[] counter)
        {
            _aes = Aes.Create();
            _aes.Key = key;
            _counter = counter;
        }

        /// <summary>
        /// Works both ways: it XORs the data with the keystream, so it encrypts on send and
        /// decrypts on receive.
        /// </summary>
        public void Apply(Span<byte> data)
        {
            if (data.Length % 16 != 0) throw new Malformed("A packet that is not whole cipher blocks.");
            if (_counters.Length < data.Length)
            {
                _counters = new byte[data.Length];
                _stream = new byte[data.Length];
            }
            // One counter block for each 16 bytes of data, with the counter incremented after
            // each, as a 128-bit big-endian number.
            for (int at = 0; at < data.Length; at += 16)
            {
                _counter.CopyTo(_counters, at);
                // Adds one with carry from the last byte: a counter ending 00 FF becomes 01 00; it
                // stops at the first byte that does not wrap to zero.
                for (int i = 15; i >= 0; i--) if (++_counter[i] != 0) break;
            }
            // Encrypts all the counter blocks in one call, which gives the keystream for the whole
            // span.
            _aes.EncryptEcb(_counters.AsSpan(0, data.Length), _stream.AsSpan(0, data.Length), PaddingMode.None);
            // The scratch arrays only grow, so a smaller packet uses just their first part.
            for (int i = 0; i < data.Length; i++) data[i] ^= _stream[i];
        }

        public void Dispose() => _aes.Dispose();
    }

    /// <summary>One direction of the connection: a cipher and what signs it,
    /// built from whatever was chosen in the key exchange.</summary>
    private sealed class Keys : IDisposable
    {
        /// <summary>
        /// The cipher for one direction; its counter state carries over from packet to packet.
        /// </summary>
        public readonly CounterMode Cipher;
        public readonly IncrementalHash Mac;
        /// <summary>
        /// 64 for the SHA-512 MACs, 32 for SHA-256; also the MAC key length asked of derive.
        /// </summary>
        public readonly int MacBytes;
        /// <summary>
        /// True for the -etm MACs, where the MAC covers the encrypted bytes and the length is sent
        /// in the clear.
        /// </summary>
        public readonly bool MacFirst;

        /// <summary>
        /// The caller picks the letters: _out uses B, D and F, and _in uses A, C and E, for the IV,
        /// the cipher key and the MAC key. Cipher keys are 32 bytes for aes256-ctr and 16
        /// otherwise.
        /// </summary>
        public Keys(string cipher, string mac,
                    Func<char, int, byte[]> derive, char ivLetter, char keyLetter, char macLetter)
        {
            // The counter's starting value is the 16 derived IV bytes.
            Cipher = new CounterMode(derive(keyLetter, cipher == "aes256-ctr" ? 32 : 16),
                                     derive(ivLetter, 16));
            // Only the hash size is taken from the name: any MAC name starting this way uses
            // SHA-512, and every other one uses SHA-256.
            bool sha512 = mac.StartsWith("hmac-sha2-512", StringComparison.Ordinal);
            MacBytes = sha512 ? 64 : 32;
            MacFirst = mac.EndsWith("-etm@openssh.com", StringComparison.Ordinal);
            Mac = IncrementalHash.CreateHMAC(sha512 ? HashAlgorithmName.SHA512
                                                    : HashAlgorithmName.SHA256,
                                             derive(macLetter, MacBytes));
        }

        /// <summary>Over the sequence number and the bytes as they went down the wire — which for -etm are encrypted, so they are not hashed twice.</summary>
        public byte[] Sign(uint sequence, ReadOnlySpan<byte> first, ReadOnlySpan<byte> second)
        {
            // The sequence number goes in first as 4 big-endian bytes; GetHashAndReset leaves the
            // MAC ready for the next packet.
            Span<byte> s = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(s, sequence);
            Mac.AppendData(s);
            Mac.AppendData(first);
            Mac.AppendData(second);
            return Mac.GetHashAndReset();
        }

        public void Dispose() { Cipher.Dispose(); Mac.Dispose(); }
    }

    // ===== one connection =====

    private sealed class Link
    {
        /// <summary>
        /// SFTP status codes, the ones this server sends.
        /// </summary>
        private const uint Ok = 0, EndOfFile = 1, NoSuchFile = 2, PermissionDenied = 3,
                           Failure = 4, BadMessage = 5, Unsupported = 8;

        /// <summary>SSH message numbers.</summary>
        private static class Message
        {
            public const byte Disconnect = 1, Ignore = 2, Unimplemented = 3, Debug = 4,
                              ServiceRequest = 5, ServiceAccept = 6,
                              KexInit = 20, NewKeys = 21, KeyExchangeInit = 30, KeyExchangeReply = 31,
                              UserauthRequest = 50, UserauthFailure = 51, UserauthSuccess = 52,
                              GlobalRequest = 80, RequestFailure = 82,
                              ChannelOpen = 90, ChannelOpenConfirmation = 91, ChannelOpenFailure = 92,
                              WindowAdjust = 93, ChannelData = 94, ChannelExtendedData = 95,
                              ChannelEof = 96, ChannelClose = 97, ChannelRequest = 98,
                              ChannelSuccess = 99, ChannelFailure = 100;
        }

        /// <summary>SFTP requests.</summary>
        private static class Files
        {
            public const byte Init = 1, Open = 3, Close = 4, Read = 5, Write = 6, Lstat = 7,
                              Fstat = 8, SetStat = 9, Fsetstat = 10, Opendir = 11, Readdir = 12,
                              Remove = 13, Mkdir = 14, Rmdir = 15, Realpath = 16, Stat = 17,
                              Rename = 18, Readlink = 19, Symlink = 20, Extended = 200;
        }

        /// <summary>SFTP answers.</summary>
        private static class Reply
        {
            public const byte Version = 2, Status = 101, Handle = 102, Data = 103,
                              Names = 104, Attributes = 105;
        }

        /// <summary>The flags of an SFTP open request.</summary>
        private static class OpenFlags
        {
            public const uint Read = 1, Write = 2, Append = 4, Create = 8, Trunc = 16, Excl = 32;
        }

        private readonly SftpServer _server;
        private readonly Socket _socket;
        private readonly IPAddress _remote;
        /// <summary>
        /// Bytes received but not yet consumed sit between _receivedAt and _receivedEnd, so the
        /// version line and packets can come from the same read.
        /// </summary>
        private readonly byte[] _received = new byte[16 * 1024];
        private int _receivedAt, _receivedEnd;
        /// <summary>
        /// Null until the first key exchange; while null, packets travel unencrypted and without a
        /// MAC.
        /// </summary>
        private Keys _in, _out;
        /// <summary>
        /// Counts packets in each direction, wrapping as uint. _lastInSequence is the number of the
        /// last packet read, which Unimplemented reports.
        /// </summary>
        private uint _inSequence, _outSequence, _lastInSequence;

        /// <summary>
        /// The client's line as sent; ExchangeKeys hashes it with the line ending removed.
        /// </summary>
        private string _clientVersion = "";
        /// <summary>
        /// The first exchange hash; it stays the session id through later key exchanges.
        /// </summary>
        private byte[] _sessionId;
        /// <summary>
        /// Decided only in the first exchange; when set, sequence numbers restart at 0 after each
        /// NEWKEYS, and the first exchange accepts no interleaved ignore, debug or unimplemented
        /// messages.
        /// </summary>
        private bool _strict;
        /// <summary>
        /// Local channel numbers only go up, so none is reused on one connection.
        /// </summary>
        private uint _nextChannel;
        /// <summary>
        /// A TickCount64 instant until sign-in ends; 0 means no deadline, and Next uses 0 to mean
        /// that a new key exchange is allowed.
        /// </summary>
        private long _deadline;
        /// <summary>
        /// Open channels by local number; a channel stays here after this side closes it until the
        /// client's close arrives.
        /// </summary>
        private readonly Dictionary<uint, Channel> _channels = new();

        public Link(SftpServer server, Socket socket)
        {
            _server = server;
            _socket = socket;
            _remote = ServedFolder.Plain(((IPEndPoint)socket.RemoteEndPoint!).Address);
        }

        /// <summary>
        /// Runs one connection from version line to hang-up. The order matters: versions, the first
        /// key exchange, sign-in, then the message loop; any exception ends the connection, and the
        /// finally always releases what it holds.
        /// </summary>
        public void Serve()
        {
            try
            {
                // The deadline covers everything up to the end of sign-in, including a client that
                // never sends a version line.
                _deadline = Environment.TickCount64 + _server.BeforeSignInMs;
                // This side's version line goes out first, without waiting for the client's.
                SendRaw(Encoding.ASCII.GetBytes(ServerVersion + "\r\n"));
                _clientVersion = ReadVersion();
                // A blocked address is turned away only after the version exchange, with the
                // reason sent as an unencrypted disconnect message.
                if (_server.Throttle.IsBlocked(_remote))
                    Disconnect(11, "Too many wrong passwords from your address. Try again in a few minutes.");
                // The KEXINIT bytes are kept because the exchange hash includes them exactly as
                // sent.
                byte[] sentInit = OurKexInit();
                Send(sentInit);

                // Anything other than KEXINIT first ends the connection.
                byte[] first = ReadPacket();
                if (first[0] != Message.KexInit)
                    throw new Malformed("The first message was not a key exchange.");
                ExchangeKeys(first, sentInit, true);

                SignIn();
                // Sign-in is done: clearing the deadline stops ReadExact from shortening receives
                // and lets Next accept a new key exchange.
                _deadline = 0;
                // Also replaces any shorter timeout ReadExact set while the deadline ran.
                _socket.ReceiveTimeout = IdleTimeoutMs;

                // Each message is handled, then every open channel is pumped, because one message
                // can both add input and free window.
                while (!_server._disposed)
                {
                    byte[] message = Next();
                    Handle(message);
                    // Pumps a copy of the channel list, so a channel can be pumped while it is
                    // closing.
                    foreach (Channel channel in new List<Channel>(_channels.Values)) Pump(channel);
                }
            }
            catch { /* the connection ending is how it usually ends */ }
            finally
            {
                // Every channel's open files and listings are closed even when the connection ends
                // abruptly.
                foreach (Channel channel in _channels.Values) channel.CloseHandles();
                _channels.Clear();
                // Runs before the keys are disposed; it only reads and discards, so it needs no
                // keys.
                HangUpGently();
                _in?.Dispose();
                _out?.Dispose();
                _server.Drop(_socket);
                _server.Uncount(_remote);
            }
        }

        /// <summary>End from this end and read until the client's own end:
        /// closing with unread data is a reset, and a reset right after the
        /// exit-status packet can throw that packet away.</summary>
        private void HangUpGently()
        {
            // After Dispose the socket is already closed, so waiting would be pointless.
            if (_server._disposed) return;
            try
            {
                // Sends a FIN so the client sees the end of the stream, then reads until it closes
                // its side, for at most 2 seconds and 64 KiB.
                _socket.Shutdown(SocketShutdown.Send);
                var clock = Stopwatch.StartNew();
                var sink = new byte[4096];
                int read = 0;
                while (read < MaxReadBytes && clock.ElapsedMilliseconds < 2000)
                {
                    // Each receive may wait only for what is left of the 2 seconds, and at least 1
                    // ms: after 1500 ms the timeout is 500.
                    _socket.ReceiveTimeout = (int)Math.Max(1, 2000 - clock.ElapsedMilliseconds);
                    int n = _socket.Receive(sink);
                    if (n <= 0) break;
                    read += n;
                }
            }
            catch { }
        }

        // ----- versions and kex -----

        private void SendRaw(ReadOnlySpan<byte> bytes)
        {
            // Send may take only part of the buffer, so this loops until every byte is gone.
            while (bytes.Length > 0)
            {
                int n = _socket.Send(bytes);
                if (n <= 0) throw new IOException("The connection closed.");
                bytes = bytes[n..];
            }
        }

        /// <summary>
        /// Fills the span from the buffer, refilling it from the socket when it runs empty; a
        /// closed stream or a passed deadline throws HangUp.
        /// </summary>
        private void ReadExact(Span<byte> into)
        {
            while (into.Length > 0)
            {
                if (_receivedAt == _receivedEnd)
                {
                    // Before sign-in, each receive is limited to the time left: 30 s left gives
                    // 30000 ms, and 90 s left gives the 60000 ms cap.
                    if (_deadline != 0)
                    {
                        long left = _deadline - Environment.TickCount64;
                        if (left <= 0) throw new HangUp();
                        _socket.ReceiveTimeout = (int)Math.Min(left, IoTimeoutMs);
                    }
                    _receivedAt = 0;
                    _receivedEnd = _socket.Receive(_received);
                    // Zero bytes means the client closed its side.
                    if (_receivedEnd <= 0) { _receivedEnd = 0; throw new HangUp(); }
                }
                int take = Math.Min(into.Length, _receivedEnd - _receivedAt);
                _received.AsSpan(_receivedAt, take).CopyTo(into);
                _receivedAt += take;
                into = into[take..];
            }
        }

        /// <summary>
        /// Reads bytes up to a newline through ReadExact, so any bytes after the line stay buffered
        /// for ReadPacket. A line over 255 characters, or one not starting SSH-2.0- or SSH-1.99-,
        /// ends the connection.
        /// </summary>
        private string ReadVersion()
        {
            var line = new StringBuilder();
            Span<byte> one = stackalloc byte[1];
            while (true)
            {
                ReadExact(one);
                if (one[0] == '\n') break;
                if (line.Length >= 255) throw new Malformed("A version line that never ends.");
                // Each byte becomes the char of the same value, which Encoding.Latin1 turns back
                // into the same byte when the line is hashed.
                line.Append((char)one[0]);
            }
            string text = line.ToString().TrimEnd('\r');
            // The trailing CR is already gone, so a line ending in CRLF and one ending in LF alone
            // give the same text.
            if (text.StartsWith("SSH-2.0-", StringComparison.Ordinal) ||
                text.StartsWith("SSH-1.99-", StringComparison.Ordinal)) return text;
            throw new Malformed("Not an SSH-2 client.");
        }

        /// <summary>
        /// Reads, checks and unwraps one binary packet, returning only the payload. Before keys:
        /// length, then body. With -etm: the length is in the clear and the MAC is checked before
        /// decrypting. Otherwise the first block is decrypted to learn the length, and the MAC
        /// covers the plaintext.
        /// </summary>
        private byte[] ReadPacket()
        {
            Span<byte> head = stackalloc byte[16];
            byte[] body;
            int length;

            if (_in == null)
            {
                ReadExact(head[..4]);
                length = CheckedLength(head, 8, true);
                body = new byte[length];
                ReadExact(body);
            }
            else if (_in.MacFirst) // -etm: the length travels in the clear
            {
                // With -etm the length is not encrypted and does not count toward the 16-byte
                // blocks.
                ReadExact(head[..4]);
                length = CheckedLength(head, 16, false);
                body = new byte[length];
                ReadExact(body);
                byte[] got = new byte[_in.MacBytes];
                ReadExact(got);
                // The MAC covers the clear length and the encrypted body, and is compared in fixed
                // time before anything is decrypted.
                if (!CryptographicOperations.FixedTimeEquals(got, _in.Sign(_inSequence, head[..4], body)))
                    throw new Malformed("A packet failed its integrity check.");
                _in.Cipher.Apply(body);
            }
            else
            {
                // Without -etm the length is encrypted, so one whole 16-byte block is read and
                // decrypted to find it.
                ReadExact(head);
                _in.Cipher.Apply(head);
                // The block check makes length plus 4 a multiple of 16 and length at least 5, so
                // length is at least 12 and the 12 body bytes already decrypted fit.
                length = CheckedLength(head, 16, true);
                body = new byte[length];
                // Those 12 bytes are the start of the body; only the rest still has to be read and
                // decrypted.
                head[4..].CopyTo(body);
                ReadExact(body.AsSpan(12));
                // Only the part not yet decrypted; decrypting the first 12 bytes again would
                // advance the counter twice.
                _in.Cipher.Apply(body.AsSpan(12));
                byte[] got = new byte[_in.MacBytes];
                ReadExact(got);
                // Here the MAC covers the decrypted length and body.
                if (!CryptographicOperations.FixedTimeEquals(got, _in.Sign(_inSequence, head[..4], body)))
                    throw new Malformed("A packet failed its integrity check.");
            }

            // Counted only after the packet passes its checks; every packet counts, including
            // ignore and debug.
            _lastInSequence = _inSequence;
            _inSequence++;
            // The first body byte is the padding length. A length of 28 with padding 10 leaves a
            // 17-byte payload, and padding under 4 or an empty payload ends the connection.
            int padding = body[0];
            int inside = length - 1 - padding;
            if (padding < 4 || inside < 1) throw new Malformed("A packet with impossible padding.");
            return body.AsSpan(1, inside).ToArray();
        }

        /// <summary>
        /// Refuses lengths under 5 or over MaxPacketBytes, and lengths that do not give whole
        /// blocks. lengthCounts adds the 4-byte length field: length 28 gives 32, whole 16-byte
        /// blocks, while an -etm length must itself be a multiple of 16.
        /// </summary>
        private static int CheckedLength(ReadOnlySpan<byte> head, int block, bool lengthCounts)
        {
            uint length = BinaryPrimitives.ReadUInt32BigEndian(head);
            if (length < 5 || length > MaxPacketBytes)
                throw new Malformed("A packet of an impossible size.");
            if ((length + (lengthCounts ? 4u : 0u)) % (uint)block != 0)
                throw new Malformed("A packet that is not whole blocks.");
            return (int)length;
        }

        private void Send(Wire message) => Send(message.ToArray());

        /// <summary>
        /// Wraps a payload into a packet with padding, encrypts it and adds the MAC for whatever
        /// keys are current, then sends it. Packets must go out in order, because the sequence
        /// number and cipher counter move with each one.
        /// </summary>
        private void Send(ReadOnlySpan<byte> payload)
        {
            // 8-byte blocks before keys, the AES block size after.
            int block = _out == null ? 8 : 16;
            bool etm = _out?.MacFirst == true;
            // With -etm the 4-byte length is not encrypted, so it is left out of the block count.
            int unpadded = payload.Length + 1 + (etm ? 0 : 4);
            // Padding brings the total to whole blocks and is never under 4 bytes. A 10-byte
            // payload without -etm: 15 unpadded bytes, padding 1, raised to 17, so length 28 and
            // 32 bytes in all.
            int padding = block - unpadded % block;
            if (padding < 4) padding += block;

            int length = 1 + payload.Length + padding;
            byte[] packet = new byte[4 + length + (_out?.MacBytes ?? 0)];
            BinaryPrimitives.WriteUInt32BigEndian(packet, (uint)length);
            packet[4] = (byte)padding;
            payload.CopyTo(packet.AsSpan(5));
            if (_out != null)
            {
                // Padding is random once keys are in use; before that it stays zero.
                RandomNumberGenerator.Fill(packet.AsSpan(5 + payload.Length, padding));
                if (etm)
                {
                    // -etm: the body is encrypted first, then the MAC is taken over the clear
                    // length and the ciphertext.
                    _out.Cipher.Apply(packet.AsSpan(4, length));
                    _out.Sign(_outSequence, packet.AsSpan(0, 4), packet.AsSpan(4, length))
                        .CopyTo(packet, 4 + length);
                }
                else
                {
                    // Otherwise the MAC is taken over the plaintext first, and then the length is
                    // encrypted along with the body.
                    byte[] tag = _out.Sign(_outSequence, packet.AsSpan(0, 4), packet.AsSpan(4, length));
                    _out.Cipher.Apply(packet.AsSpan(0, 4 + length));
                    tag.CopyTo(packet, 4 + length);
                }
            }
            // Counts every packet, unencrypted ones too, because the MAC sequence numbers count
            // from the first packet of the connection.
            _outSequence++;
            SendRaw(packet);
        }

        /// <summary>
        /// Tries to tell the client why, ignores any failure to send, and always throws HangUp, so
        /// a caller never continues past it.
        /// </summary>
        private void Disconnect(uint reason, string sentence)
        {
            try
            {
                Send(new Wire().U8(Message.Disconnect).U32(reason)
                               .Str(sentence).Str(""));
            }
            catch { }
            // Thrown even when the message went out, so the connection ends either way.
            throw new HangUp();
        }

        /// <summary>The next message that needs an answer: ignore, debug and
        /// unimplemented are skipped, and a new key exchange is done here.</summary>
        private byte[] Next()
        {
            // Skips ignore, unimplemented and debug messages, ends on a client disconnect, and
            // handles a client's new key exchange here, so callers only see messages that need an
            // answer.
            while (true)
            {
                byte[] message = ReadPacket();

                switch (message[0])
                {
                    case Message.Ignore: case Message.Unimplemented: case Message.Debug:
                        continue;

                    case Message.Disconnect:
                        throw new HangUp();

                    // After sign-in this side answers with its own KEXINIT and does the exchange;
                    // before it, a second exchange ends the connection.
                    case Message.KexInit:
                        if (_deadline != 0)
                            throw new Malformed("A second key exchange before signing in.");
                        byte[] sentInit = OurKexInit();
                        Send(sentInit);
                        ExchangeKeys(message, sentInit, false);
                        break;

                    default:
                        return message;
                }
            }
        }

        /// <summary>
        /// Tells the client that the last packet read was not understood, by its sequence number.
        /// </summary>
        private void Unimplemented() => Send(new Wire().U8(Message.Unimplemented)
                                                        .U32(_lastInSequence));

        /// <summary>
        /// A KEXINIT: 16 random cookie bytes, then the ten name-lists in order; the key exchange
        /// list also carries the strict-mode marker. It ends with no guessed packet and a zero
        /// reserved field.
        /// </summary>
        private static byte[] OurKexInit()
        {
            string symmetric = string.Join(',', Ciphers);
            string signing = string.Join(',', Macs);
            var w = new Wire().U8(Message.KexInit)
                .Raw(RandomNumberGenerator.GetBytes(16));
            w.Str($"{KexName},kex-strict-s-v00@openssh.com").Str(HostKeyName);
            // Ciphers and MACs are listed for both directions; compression is "none" only, and the
            // language lists are empty.
            w.Str(symmetric).Str(symmetric).Str(signing).Str(signing)
                .Str("none").Str("none").Str("").Str("");
            return w.Bool(false).U32(0).ToArray();
        }

        /// <summary>
        /// Returns the client's first choice that this side also offers: a client listing
        /// aes128-ctr before aes256-ctr gets aes128-ctr. Null means nothing in common.
        /// </summary>
        private static string? Pick(string[] theirs, params string[] ours)
        {
            foreach (string candidate in theirs)
                if (Array.IndexOf(ours, candidate) >= 0) return candidate;
            return null;
        }

        /// <summary>
        /// Does one full key exchange: choose algorithms, read the client's point, sign the
        /// exchange hash, send the reply and NEWKEYS, then switch each direction to its new keys.
        /// The same code serves the first exchange and later ones; only strict mode and the session
        /// id are fixed by the first.
        /// </summary>
        private void ExchangeKeys(byte[] theirInit, byte[] ourInit, bool initial)
        {
            var r = new Reader(theirInit);
            // Skips the message number and the 16-byte cookie.
            r.Skip(17);
            var announced = new string[10][];
            for (int i = 0; i < 10; i++) announced[i] = r.Text().Split(',');
            // Set when the client has already sent a packet for the method it guessed.
            bool guessed = r.U8() != 0;

            // Strict mode is chosen once, from the client's first KEXINIT; later exchanges keep
            // it.
            if (initial) _strict = Array.IndexOf(announced[0], "kex-strict-c-v00@openssh.com") >= 0;

            // Each direction gets its own choice: announced[2] and [4] are the client's lists for
            // what it sends, [3] and [5] for what it receives.
            string? kex = Pick(announced[0], KexName);
            string? hostKey = Pick(announced[1], HostKeyName);
            string? cipherIn = Pick(announced[2], Ciphers), cipherOut = Pick(announced[3], Ciphers);
            string? macIn = Pick(announced[4], Macs), macOut = Pick(announced[5], Macs);
            if (kex == null || hostKey == null || cipherIn == null || cipherOut == null ||
                macIn == null || macOut == null ||
                Pick(announced[6], "none") == null || Pick(announced[7], "none") == null)
            {
                Disconnect(3, "This server and your SFTP program have no way of encrypting in common.");
                return;
            }

            // A guessed packet is kept only if both guesses match what was chosen; otherwise it is
            // read and thrown away.
            if (guessed && (announced[0][0] != kex || announced[1][0] != hostKey))
                ReadPacket(); // a guessed first packet the server does not want

            // The client's ephemeral public key as a length-prefixed string after the message
            // number.
            byte[] init = ReadKexPacket(initial);
            if (init[0] != Message.KeyExchangeInit) throw new Malformed("Expected the client's half of the key exchange.");
            byte[] theirPoint = new Reader(init, 1, init.Length - 1).Bytes().ToArray();
            // Only an uncompressed 65-byte point is taken; a point that is not on the curve fails
            // in Create and becomes Malformed below.
            if (theirPoint.Length != 65 || theirPoint[0] != 4) throw new Malformed("Not a P-256 point.");

            byte[] shared;
            byte[] ourPoint;
            try
            {
                using ECDiffieHellman local = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
                using ECDiffieHellman remote = ECDiffieHellman.Create(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = theirPoint[1..33], Y = theirPoint[33..65] }
                });
                // The raw shared X coordinate, which is hashed as an mpint.
                shared = local.DeriveRawSecretAgreement(remote.PublicKey);
                ourPoint = PointBytes(local.ExportParameters(false).Q);
            }
            catch (CryptographicException) { throw new Malformed("The client's key exchange value was not usable."); }

            // The exchange hash.
            byte[] hash = SHA256.HashData(new Wire()
                .Str(Encoding.Latin1.GetBytes(_clientVersion)).Str(ServerVersion)
                .Str(theirInit).Str(ourInit)
                .Str(_server._hostKeyBlob)
                .Str(theirPoint).Str(ourPoint)
                .MpInt(shared)
                .ToArray());
            // Only the first exchange sets the session id; later exchanges reuse it in Derive.
            _sessionId ??= hash;

            byte[] signature;
            // The key object is shared by every connection thread, so signing is done under a lock
            // on it.
            lock (_server._hostKey) signature = _server._hostKey.SignData(hash, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            // The signature's two halves, r and s, become two mpints inside a string, after the
            // key type name.
            byte[] wire = new Wire().Str(HostKeyName).Str(new Wire()
                .MpInt(signature.AsSpan(0, signature.Length / 2))
                .MpInt(signature.AsSpan(signature.Length / 2)).ToArray()).ToArray();

            // The reply carries the host key blob, this side's point and the signature.
            Send(new Wire().U8(Message.KeyExchangeReply)
                           .Str(_server._hostKeyBlob).Str(ourPoint).Str(wire));
            // After sending NEWKEYS, every packet this side sends uses the new keys, which is why
            // _out changes right after.
            Send(new Wire().U8(Message.NewKeys));

            byte[] sharedAsNumber = new Wire().MpInt(shared).ToArray();
            byte[] sessionId = _sessionId;
            // Key derivation: hash the shared secret, the exchange hash, the letter and the
            // session id; while that is too short, append the hash of the secret, the exchange
            // hash and everything so far. A 32-byte AES key takes one hash, and a 64-byte
            // HMAC-SHA512 key takes one extension.
            byte[] Derive(char letter, int count)
            {
                byte[] output = SHA256.HashData(new Wire().Raw(sharedAsNumber).Raw(hash).U8((byte)letter).Raw(sessionId).ToArray());
                while (output.Length < count)
                {
                    byte[] more = SHA256.HashData(new Wire().Raw(sharedAsNumber).Raw(hash).Raw(output).ToArray());
                    var grown = new byte[output.Length + more.Length];
                    output.CopyTo(grown, 0);
                    more.CopyTo(grown, output.Length);
                    output = grown;
                }
                return output[..count];
            }

            _out?.Dispose();
            // Replaced straight after NEWKEYS goes out, so nothing else is sent under the old
            // keys.
            _out = new Keys(cipherOut, macOut, Derive, 'B', 'D', 'F');
            // Strict mode restarts the outgoing sequence at the switch.
            if (_strict) _outSequence = 0;

            // The client's NEWKEYS still arrives under the old keys, so _in changes only after it
            // is read.
            if (ReadKexPacket(initial)[0] != Message.NewKeys)
                throw new Malformed("Expected the client to switch to the new keys.");
            _in?.Dispose();
            // Strict mode restarts the incoming sequence here as well.
            _in = new Keys(cipherIn, macIn, Derive, 'A', 'C', 'E');
            if (_strict) _inSequence = 0;

            // The secret is cleared once both key sets exist; the Derive closure is not used after
            // this.
            CryptographicOperations.ZeroMemory(shared);
            CryptographicOperations.ZeroMemory(sharedAsNumber);
        }

        /// <summary>
        /// Reads the next key exchange packet. A disconnect ends the connection, and ignore, debug
        /// and unimplemented messages are skipped, except during the first exchange in strict mode,
        /// where they are returned and fail the caller's type check.
        /// </summary>
        private byte[] ReadKexPacket(bool initial)
        {
            byte[] packet;
            do
            {
                packet = ReadPacket();
                if (packet[0] == Message.Disconnect) throw new HangUp();
            }
            while ((packet[0] == Message.Ignore || packet[0] == Message.Unimplemented ||
                    packet[0] == Message.Debug) && (!initial || !_strict));
            return packet;
        }

        // ----- signing in -----

        private void SignIn()
        {
            // A deadline of its own, on top of BeforeSignInMs; the loop ends on whichever limit
            // comes first, and then disconnects.
            long signInDeadline = Environment.TickCount64 + SignInGraceMs;
            int wrongTries = 0;

            // Every message read counts toward MaxSignInRequests, service requests and unanswered
            // messages included.
            for (int seen = 0; seen < MaxSignInRequests; seen++)
            {
                byte[] message = Next();
                // Checked after the read, so a message arriving late is not acted on.
                if (Environment.TickCount64 > signInDeadline) break;
                var r = new Reader(message, 1, message.Length - 1);

                // Only the ssh-userauth service is accepted; any other ends the connection.
                if (message[0] == Message.ServiceRequest)
                {
                    string asked = r.Text();
                    if (asked != "ssh-userauth") Disconnect(7, "This server only does SFTP.");
                    Send(new Wire().U8(Message.ServiceAccept).Str(asked));
                    continue;
                }
                // Anything else before sign-in gets an unimplemented reply and counts as a try.
                if (message[0] != Message.UserauthRequest) { Unimplemented(); continue; }

                string user = r.Text();
                string service = r.Text();
                string method = r.Text();
                // The change flag is read only when the method and service match; any other
                // method, "none" included, gets the failure reply that lists password as the only
                // method.
                if (method == "password" && service == "ssh-connection"
                    && r.U8() == 0) // not a change
                {
                    string password = r.Text();
                    // Checked again for each attempt, so an address blocked by another connection
                    // is stopped here as well.
                    if (_server.Throttle.IsBlocked(_remote))
                        Disconnect(14, "Too many wrong passwords from your address. Try again in a few minutes.");
                    // Both the name and the password are compared before either result is used.
                    bool nameOk = ServedFolder.SameSecret(user, _server._user);
                    bool passwordOk = ServedFolder.SameSecret(password, _server._password);
                    // Called for every password attempt, right or wrong, before the result is
                    // acted on.
                    _server.Throttle.Slow();
                    if (nameOk && passwordOk)
                    {
                        // Success clears the address with the throttle and ends SignIn; the caller
                        // then clears the deadline.
                        _server.Throttle.Succeeded(_remote);
                        Send(new Wire().U8(Message.UserauthSuccess));
                        return;
                    }
                    wrongTries++;
                    // Failed returning true means the address is now blocked, which ends this
                    // connection at once.
                    if (_server.Throttle.Failed(_remote))
                        Disconnect(14, "Too many wrong passwords from your address. Try again in a few minutes.");
                    // The third wrong password on one connection ends it even if the address is
                    // not blocked.
                    if (wrongTries >= MaxWrongTriesPerConnection) Disconnect(14, "The user name or password is wrong.");
                }
                // Names password as the only method that can go on, with no partial success.
                Send(new Wire().U8(Message.UserauthFailure)
                               .Str("password").Bool(false));
            }
            // Reached when the request count runs out or the grace time passes.
            Disconnect(14, "Signing in took too long.");
        }

        // ----- channels -----

        private void Handle(byte[] packet)
        {
            // The reader starts after the message number; each case reads the fields that follow.
            var r = new Reader(packet, 1, packet.Length - 1);
            switch (packet[0])
            {
                // Global requests are refused, and a reply is sent only when the client asked for
                // one.
                case Message.GlobalRequest:
                    r.Text();
                    if (r.U8() != 0) Send(new Wire().U8(Message.RequestFailure));
                    return;

                case Message.ChannelOpen:
                    OpenChannel(r);
                    return;

                // RemoteWindow is a long, so adding to it cannot overflow and a total over 2^32 -
                // 1 can be caught.
                case Message.WindowAdjust:
                {
                    Channel channel = ChannelFor(r);
                    channel.RemoteWindow += r.U32();
                    if (channel.RemoteWindow > uint.MaxValue) throw new Malformed("A window larger than SSH allows.");
                    return;
                }

                // Both kinds of data use up the window; extended data carries an extra type field
                // that is read and then ignored.
                case Message.ChannelData:
                case Message.ChannelExtendedData:
                {
                    Channel channel = ChannelFor(r);
                    if (packet[0] == Message.ChannelExtendedData) r.U32();
                    ReadOnlySpan<byte> data = r.Bytes();
                    // The client may not send more than the window this side gave it; doing so
                    // ends the connection.
                    if (data.Length > channel.LocalWindow) throw new Malformed("More data than the window allowed.");
                    channel.LocalWindow -= data.Length;
                    // Only plain data on an SFTP channel that is still open for input is kept;
                    // anything else is counted as consumed at once so its window comes back.
                    if (packet[0] == Message.ChannelData && channel.Sftp && !channel.CloseSent && !channel.EndOfInput)
                    {
                        // When the new bytes do not fit at the end, the unread bytes move to the
                        // front, into a larger array only if needed. An input of 65536 bytes with
                        // 5000 waiting and 2000 arriving reuses the same array.
                        if (channel.InputEnd + data.Length > channel.Input.Length)
                        {
                            int waiting = channel.InputEnd - channel.InputAt;
                            byte[] room = waiting + data.Length > channel.Input.Length
                                ? new byte[Math.Max(channel.Input.Length * 2, waiting + data.Length)]
                                : channel.Input;
                            // BlockCopy copes with source and destination overlapping in the same
                            // array.
                            Buffer.BlockCopy(channel.Input, channel.InputAt, room, 0, waiting);
                            channel.Input = room;
                            channel.InputAt = 0;
                            channel.InputEnd = waiting;
                        }
                        data.CopyTo(channel.Input.AsSpan(channel.InputEnd));
                        channel.InputEnd += data.Length;
                        return;
                    }
                    // Discarded bytes are still counted, so Pump returns their window.
                    channel.Consumed += data.Length;
                    return;
                }

                // Once input has ended, Pump closes the channel when its answers are all sent.
                case Message.ChannelEof:
                    ChannelFor(r).EndOfInput = true;
                    return;

                // The client's close: answered with a close unless this side already sent one, and
                // the channel is dropped.
                case Message.ChannelClose:
                {
                    Channel channel = ChannelFor(r);
                    if (!channel.CloseSent) Send(new Wire().U8(Message.ChannelClose).U32(channel.Remote));
                    channel.CloseHandles();
                    _channels.Remove(channel.Local);
                    return;
                }

                // Only a subsystem request for "sftp" is accepted, and once per channel; shell,
                // exec and the rest are refused when a reply is wanted.
                case Message.ChannelRequest:
                {
                    Channel channel = ChannelFor(r);
                    string request = r.Text();
                    bool wantReply = r.U8() != 0;
                    // The subsystem name is read only when the earlier tests pass, which
                    // short-circuiting makes sure of.
                    bool accepted = request == "subsystem" && !channel.Sftp && !channel.CloseSent && r.Text() == "sftp";
                    if (accepted) channel.Sftp = true;
                    if (wantReply)
                        Send(new Wire().U8(accepted ? Message.ChannelSuccess : Message.ChannelFailure).U32(channel.Remote));
                    return;
                }

                // Replies to requests this side made need no action.
                case Message.ChannelSuccess:
                case Message.ChannelFailure:
                    return;

                default:
                    Unimplemented();
                    return;
            }
        }

        /// <summary>
        /// Reads the recipient channel number; a number that is not open ends the connection.
        /// </summary>
        private Channel ChannelFor(Reader message)
        {
            if (!_channels.TryGetValue(message.U32(), out Channel channel))
                throw new Malformed("A message for a channel that is not open.");
            return channel;
        }

        /// <summary>
        /// Reads the open request in full, then refuses it with a failure reply if it is not a
        /// session or the channel limit is reached; otherwise it records the client's window and
        /// packet limit and confirms with this side's own.
        /// </summary>
        private void OpenChannel(Reader message)
        {
            string kind = message.Text();
            uint remote = message.U32();
            uint window = message.U32();
            uint maxPacket = message.U32();
            // Channel types other than session are refused.
            if (kind != "session")
            {
                Send(new Wire().U8(Message.ChannelOpenFailure).U32(remote).U32(1)
                               .Str("This server only does SFTP.").Str(""));
                return;
            }
            // At MaxChannels, further sessions are refused while the connection stays up.
            if (_channels.Count >= MaxChannels)
            {
                Send(new Wire().U8(Message.ChannelOpenFailure).U32(remote).U32(4)
                               .Str("Too many sessions on one connection.").Str(""));
                return;
            }
            // The local number comes from the per-connection counter, so it never repeats on this
            // connection.
            var channel = new Channel
            {
                Local = _nextChannel++,
                Remote = remote,
                RemoteWindow = window,
                RemoteMaxPacket = maxPacket
            };
            _channels[channel.Local] = channel;
            // Advertises WindowBytes of window and MaxDataPerPacket as the largest packet.
            Send(new Wire().U8(Message.ChannelOpenConfirmation).U32(remote).U32(channel.Local)
                           .U32(WindowBytes).U32(MaxDataPerPacket));
        }

        /// <summary>Sends what the window allows, answers whole requests while
        /// not too much is waiting to go, and gives window back as it is used.</summary>
        private void Pump(Channel channel)
        {
            // A channel removed by the client's close while this pass was running is left alone.
            if (!_channels.ContainsKey(channel.Local)) return;

            // Sending and answering alternate until neither makes progress, so one call can send a
            // queued answer, answer a waiting request, and send that answer too.
            bool progress = true;
            while (progress && !channel.CloseSent)
            {
                progress = false;
                // Sends only what the client's window still allows, from the front of the queue.
                while (channel.OutputBytes > 0 && channel.RemoteWindow > 0)
                {
                    byte[] first = channel.Output.Peek();
                    // Chunk size is the least of what is left of the first answer, the window, and
                    // MaxDataPerPacket or the client's packet limit, taking at least 1 from the
                    // limit. A 50000-byte answer with a large window goes as 32768 bytes, then
                    // 17232.
                    int count = (int)Math.Min(Math.Min(first.Length - channel.OutputAt, channel.RemoteWindow),
                                              Math.Min((uint)MaxDataPerPacket, Math.Max(1u, channel.RemoteMaxPacket)));
                    Send(new Wire().U8(Message.ChannelData).U32(channel.Remote)
                                   .Str(first.AsSpan(channel.OutputAt, count)));
                    channel.OutputAt += count;
                    channel.OutputBytes -= count;
                    channel.RemoteWindow -= count;
                    if (channel.OutputAt == first.Length)
                    {
                        channel.Output.Dequeue();
                        channel.OutputAt = 0;
                    }
                    progress = true;
                }

                // New requests are answered only while less than PendingOutputLimit is queued and
                // a length prefix is buffered.
                if (channel.OutputBytes < PendingOutputLimit && channel.InputEnd - channel.InputAt >= 4)
                {
                    uint length = BinaryPrimitives.ReadUInt32BigEndian(channel.Input.AsSpan(channel.InputAt));
                    // An impossible length closes the channel rather than waiting for bytes that
                    // could never make sense.
                    if (length < 1 || length > MaxSftpMessageBytes)
                    {
                        CloseChannel(channel, 1);
                        return;
                    }
                    // Waits for the whole request; a partial one stays buffered until more data
                    // arrives.
                    if (channel.InputEnd - channel.InputAt - 4 >= length)
                    {
                        // The request is read in place from the input buffer, which does not
                        // change until after the answer is made.
                        byte[] answer = Sftp(channel, new Reader(channel.Input, channel.InputAt + 4, (int)length));
                        channel.InputAt += 4 + (int)length;
                        channel.Consumed += 4 + (int)length;
                        // When nothing is left, both indices go back to 0 so the next data starts
                        // at the front.
                        if (channel.InputAt == channel.InputEnd) channel.InputAt = channel.InputEnd = 0;

                        // Each answer gets its own 4-byte length prefix, which together make the
                        // SFTP stream.
                        byte[] framed = new byte[4 + answer.Length];
                        BinaryPrimitives.WriteUInt32BigEndian(framed, (uint)answer.Length);
                        answer.CopyTo(framed, 4);
                        channel.Output.Enqueue(framed);
                        channel.OutputBytes += framed.Length;
                        progress = true;
                    }
                }
            }

            if (channel.CloseSent) return;
            // Window goes back in batches of 512 KiB or more rather than after each request.
            if (channel.Consumed >= WindowBytes / 4)
            {
                Send(new Wire().U8(Message.WindowAdjust).U32(channel.Remote).U32((uint)channel.Consumed));
                channel.LocalWindow += channel.Consumed;
                channel.Consumed = 0;
            }
            // The channel closes once input has ended and every answer has gone out.
            if (channel.EndOfInput && channel.OutputBytes == 0) CloseChannel(channel, 0);
        }

        /// <summary>
        /// Closes the channel from this side: its handles are closed, then exit-status, EOF and
        /// close go out in that order, and any unsent answers are thrown away.
        /// </summary>
        private void CloseChannel(Channel channel, uint exitStatus)
        {
            channel.CloseHandles();
            // exit-status asks for no reply.
            Send(new Wire().U8(Message.ChannelRequest).U32(channel.Remote)
                           .Str("exit-status").Bool(false).U32(exitStatus));
            Send(new Wire().U8(Message.ChannelEof).U32(channel.Remote));
            Send(new Wire().U8(Message.ChannelClose).U32(channel.Remote));
            channel.CloseSent = true;
            channel.Output.Clear();
            channel.OutputBytes = 0;
        }

        /// <summary>
        /// One session channel's state: both windows, the buffered input, the queued output and the
        /// open handles, all touched only by the Link's own thread.
        /// </summary>
        private sealed class Channel
        {
            public uint Local, Remote;
            /// <summary>
            /// A long, so a client's window adjustments can be summed and checked against the
            /// 32-bit limit.
            /// </summary>
            public long RemoteWindow;
            public uint RemoteMaxPacket;
            /// <summary>
            /// The window the client may still use; it drops as data arrives and grows again when
            /// Pump sends a window adjust.
            /// </summary>
            public int LocalWindow = WindowBytes;
            /// <summary>
            /// Bytes taken out of the window and not yet given back.
            /// </summary>
            public int Consumed;
            public bool Sftp, EndOfInput, CloseSent;

            /// <summary>Read out of the stream, not yet answered — bounded by the window we advertised.</summary>
            public byte[] Input = new byte[MaxReadBytes];
            /// <summary>
            /// Unread input lies between InputAt and InputEnd.
            /// </summary>
            public int InputAt, InputEnd;

            /// <summary>Answers still to go down, and how much of the first one is already sent.</summary>
            public readonly Queue<byte[]> Output = new();
            /// <summary>
            /// How much of the queue's first answer has already gone out.
            /// </summary>
            public int OutputAt;
            /// <summary>
            /// Total unsent bytes across the queue, compared with PendingOutputLimit.
            /// </summary>
            public long OutputBytes;

            /// <summary>
            /// Handle numbers count up within a channel; handles belong to the channel that opened
            /// them.
            /// </summary>
            public uint NextHandle;
            public readonly Dictionary<uint, OpenHandle> Handles = new();

            public void CloseHandles()
            {
                foreach (OpenHandle handle in Handles.Values) handle.Dispose();
                Handles.Clear();
            }
        }

        /// <summary>One open file or folder listing. <see cref="Path"/> is the
        /// name it was opened by.</summary>
        private sealed class OpenHandle : IDisposable
        {
            /// <summary>
            /// The full local path, used again for Fstat, Fsetstat and the time fallback.
            /// </summary>
            public string Path = "";
            public FileStream File;
            public bool Append;
            public IEnumerator<ServedEntry> Rows;
            public bool RowsDone;

            /// <summary>
            /// Swallows errors from either resource and clears both, so calling it again does
            /// nothing.
            /// </summary>
            public void Dispose()
            {
                try { File?.Dispose(); } catch { }
                try { Rows?.Dispose(); } catch { }
                File = null;
                Rows = null;
            }
        }

        /// <summary>
        /// Registers the handle under the next number and answers with that number as a 4-byte
        /// big-endian string.
        /// </summary>
        private static byte[] NewHandle(Channel channel, uint id, OpenHandle handle)
        {
            uint name = channel.NextHandle++;
            channel.Handles[name] = handle;
            Span<byte> encoded = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(encoded, name);
            return new Wire().U8(Reply.Handle).U32(id).Str(encoded).ToArray();
        }

        /// <summary>
        /// A handle string that is not exactly 4 bytes becomes uint.MaxValue instead of failing the
        /// read.
        /// </summary>
        private static uint HandleKey(Reader message)
        {
            ReadOnlySpan<byte> key = message.Bytes();
            return key.Length == 4 ? BinaryPrimitives.ReadUInt32BigEndian(key) : uint.MaxValue;
        }

        /// <summary>
        /// Null when the channel has no handle by that number.
        /// </summary>
        private static OpenHandle AnyHandle(Channel channel, Reader message)
            => channel.Handles.TryGetValue(HandleKey(message), out OpenHandle handle) ? handle : null;

        /// <summary>
        /// Null for a folder listing, so file requests cannot work on it.
        /// </summary>
        private static OpenHandle FileHandle(Channel channel, Reader message)
        {
            OpenHandle handle = AnyHandle(channel, message);
            return handle?.File != null ? handle : null;
        }

        // ===== SFTP =====

        private byte[] Sftp(Channel channel, Reader message)
        {
            // Stays 0 until the request id is read, so a message too short to hold one gets a
            // status for id 0.
            uint id = 0;
            try
            {
                byte type = message.U8();
                // Init has no request id; it answers version 3 and names the one extension
                // offered, posix-rename.
                if (type == Files.Init)
                    return new Wire().U8(Reply.Version).U32(3)
                                     .Str("posix-rename@openssh.com").Str("1").ToArray();
                // Exceptions from file work become status replies; any exception not listed below
                // leaves Pump and ends the connection.
                id = message.U32();
                return SftpRequest(channel, type, id, message);
            }
            catch (Malformed) { return Status(id, BadMessage, "That request could not be understood."); }
            catch (Exception fault) when (fault is IOException or UnauthorizedAccessException or
                                          NotSupportedException or ArgumentException or
                                          InvalidOperationException or System.Security.SecurityException)
            { return Problem(id, fault); }
        }

        /// <summary>
        /// Carries out one SFTP request, given the type and id Sftp has already read, and returns
        /// the answer without its length prefix.
        /// </summary>
        private byte[] SftpRequest(Channel channel, byte type, uint id, Reader message)
        {
            bool readOnly = _server._readOnly;

            switch (type)
            {
                case Files.Open:
                {
                    // Fields are read in the order the client sent them, so the reader stays
                    // aligned even when the request is refused.
                    string path = message.Name();
                    uint flags = message.U32();
                    // Attributes sent with an open are read to keep the reader aligned, then
                    // dropped.
                    ReadAttributes(message);
                    // Any of write, append, truncate or create counts as writing.
                    bool wantsWriting = (flags & (OpenFlags.Write | OpenFlags.Append | OpenFlags.Trunc | OpenFlags.Create)) != 0;
                    // A read-only share refuses writing before the path is even looked at.
                    if (wantsWriting && readOnly) return ReadOnly(id);
                    if (!Locate(path, out List<string> parts, out string target)) return NotAllowed(id);
                    // The served folder itself, or any folder, cannot be opened as a file.
                    if (parts.Count == 0 || Directory.Exists(target))
                        return Status(id, Failure, "That is a folder, not a file.");
                    if (channel.Handles.Count >= MaxHandles)
                        return Status(id, Failure, "Too many files are open on this connection.");

                    // The flags map to a FileMode: create with excl makes CreateNew, create with
                    // trunc makes Create, create alone makes OpenOrCreate, trunc alone makes
                    // Truncate, and neither makes Open. Write, create and trunc together give
                    // Create.
                    var mode = (flags & OpenFlags.Create) != 0
                                   ? (flags & OpenFlags.Excl) != 0 ? FileMode.CreateNew
                                   : (flags & OpenFlags.Trunc) != 0 ? FileMode.Create : FileMode.OpenOrCreate
                             : (flags & OpenFlags.Trunc) != 0 ? FileMode.Truncate
                             : FileMode.Open;
                    // Read-write only when reading is also asked for with writing.
                    var access = !wantsWriting ? FileAccess.Read : (flags & OpenFlags.Read) != 0 ? FileAccess.ReadWrite : FileAccess.Write;
                    // A writer lets others read and delete the file; a reader also lets others
                    // write.
                    var share = wantsWriting ? FileShare.Read | FileShare.Delete : FileShare.ReadWrite | FileShare.Delete;
                    var handle = new OpenHandle
                    {
                        Path = target,
                        Append = (flags & OpenFlags.Append) != 0,
                        File = new FileStream(target, mode, access, share, MaxReadBytes)
                    };
                    return NewHandle(channel, id, handle);
                }

                case Files.Close:
                {
                    uint key = HandleKey(message);
                    // The number is removed first, so a close that fails still leaves the handle
                    // gone.
                    if (!channel.Handles.Remove(key, out OpenHandle handle)) return Status(id, Failure, "That file is not open.");
                    // The stream is taken out before Dispose swallows errors, then disposed on its
                    // own, so a failure to flush reaches the client as a status.
                    FileStream end = handle.File;
                    handle.File = null;
                    handle.Dispose();
                    end?.Dispose();
                    return Status(id, Ok, "Closed.");
                }

                case Files.Read:
                {
                    OpenHandle handle = FileHandle(channel, message);
                    ulong offset = message.U64();
                    // At most 64 KiB per read, whatever the client asks for.
                    int wanted = (int)Math.Min(message.U32(), MaxReadBytes);
                    if (handle?.File == null || !handle.File.CanRead) return Status(id, Failure, "That file is not open for reading.");
                    // An offset past the largest long is treated as past the end.
                    if (offset > long.MaxValue) return Status(id, EndOfFile, "That is the end of the file.");

                    byte[] data = new byte[wanted];
                    int filled = 0;
                    // Each read seeks to the offset given, so reads can come in any order.
                    handle.File.Position = (long)offset;
                    // Reads until the count is filled or the file ends. A 100-byte file read at 80
                    // for 64 bytes returns 20, and the next read at 100 gets EndOfFile.
                    while (filled < wanted)
                    {
                        int n = handle.File.Read(data, filled, wanted - filled);
                        if (n <= 0) break;
                        filled += n;
                    }
                    // A zero-byte request returns empty data rather than EndOfFile.
                    if (filled == 0 && wanted > 0) return Status(id, EndOfFile, "That is the end of the file.");
                    return new Wire().U8(Reply.Data).U32(id).Str(data.AsSpan(0, filled)).ToArray();
                }

                case Files.Write:
                {
                    OpenHandle handle = FileHandle(channel, message);
                    ulong offset = message.U64();
                    // The data is read before any refusal, so the reader stays aligned.
                    ReadOnlySpan<byte> data = message.Bytes();
                    if (readOnly) return ReadOnly(id);
                    if (handle?.File == null || !handle.File.CanWrite)
                        return Status(id, Failure, "That file is not open for writing.");
                    // Offset plus data length must still fit in a long.
                    if (offset > (ulong)(long.MaxValue - data.Length))
                        return Status(id, Failure, "That is past the largest file there can be.");
                    // Append handles always write at the current end and ignore the offset.
                    handle.File.Position = handle.Append ? handle.File.Length : (long)offset;
                    handle.File.Write(data);
                    return Status(id, Ok, "Written.");
                }

                case Files.Stat:
                case Files.Lstat:
                {
                    // Stat and Lstat give the same answer, since this server has no links.
                    if (!Locate(message.Name(), out _, out string target)) return NotAllowed(id);
                    if (ServedFolder.Describe(target) is not { } info)
                        return Status(id, NoSuchFile, "That file or folder is not there.");
                    return Attributes(new Wire().U8(Reply.Attributes).U32(id), info).ToArray();
                }

                case Files.Fstat:
                {
                    OpenHandle open = AnyHandle(channel, message);
                    if (open == null) return Status(id, Failure, "That file is not open.");
                    // Flushed first, so the size on disk is current.
                    open.File?.Flush();
                    if (ServedFolder.Describe(open.Path) is not { } result)
                        return Status(id, NoSuchFile, "That file or folder is not there.");
                    // For an open file the stream's length is reported, including anything the
                    // flush could not yet show.
                    if (open.File != null) result = result with { Length = open.File.Length };
                    return Attributes(new Wire().U8(Reply.Attributes).U32(id), result).ToArray();
                }

                case Files.SetStat:
                {
                    string path = message.Name();
                    ClientAttributes set = ReadAttributes(message);
                    if (readOnly) return ReadOnly(id);
                    if (!Locate(path, out _, out string target)) return NotAllowed(id);
                    if (!File.Exists(target) && !Directory.Exists(target))
                        return Status(id, NoSuchFile, "That file or folder is not there.");
                    // A size is set by opening the file and calling SetLength, which cuts it down
                    // or extends it.
                    if (set.Size is { } size)
                    {
                        if (size > long.MaxValue) return Status(id, Failure, "That is past the largest file there can be.");
                        // Shares read, write and delete access, so handles already open on the
                        // file do not block the resize.
                        using var stream = new FileStream(target, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                        stream.SetLength((long)size);
                    }
                    // Only the modified time is set; permissions, owner and access time were
                    // dropped by ReadAttributes.
                    if (set.Modified is { } when)
                    {
                        if (Directory.Exists(target)) Directory.SetLastWriteTimeUtc(target, when);
                        else File.SetLastWriteTimeUtc(target, when);
                    }
                    return Status(id, Ok, "Done.");
                }

                case Files.Fsetstat:
                {
                    // Read before the read-only check so the attributes are consumed either way.
                    OpenHandle open = AnyHandle(channel, message);
                    ClientAttributes set = ReadAttributes(message);
                    if (readOnly) return ReadOnly(id);
                    if (open == null) return Status(id, Failure, "That file is not open.");
                    if (open.File != null)
                    {
                        if (set.Size is { } size)
                        {
                            if (size > long.MaxValue || open.File.CanWrite is false)
                                return Status(id, Failure, "The size of that file cannot be set.");
                            open.File.SetLength((long)size);
                        }
                        if (set.Modified is { } when)
                        {
                            open.File.Flush();
                            // The time is set through the open handle; if that is refused, it is
                            // set through the path instead.
                            try { File.SetLastWriteTimeUtc(open.File.SafeFileHandle, when); }
                            catch (UnauthorizedAccessException) { File.SetLastWriteTimeUtc(open.Path, when); }
                        }
                    }
                    else if (set.Modified is { } when)
                        Directory.SetLastWriteTimeUtc(open.Path, when);
                    return Status(id, Ok, "Done.");
                }

                case Files.Opendir:
                {
                    // The folder must exist now; its entries are listed lazily, as Readdir asks.
                    if (!Locate(message.Name(), out _, out string target)) return NotAllowed(id);
                    if (!Directory.Exists(target)) return Status(id, NoSuchFile, "There is no folder by that name.");
                    if (channel.Handles.Count >= MaxHandles) return Status(id, Failure, "Too many files are open on this connection.");
                    // The listing is an enumerator from ServedFolder.List, moved forward by each
                    // Readdir.
                    return NewHandle(channel, id, new OpenHandle { Path = target, Rows = ServedFolder.List(_server._root, target).GetEnumerator() });
                }

                case Files.Readdir:
                {
                    OpenHandle handle = AnyHandle(channel, message);
                    if (handle?.Rows == null) return Status(id, Failure, "That folder is not open.");
                    // After the enumerator has run out, every later Readdir answers EndOfFile.
                    if (handle.RowsDone) return Status(id, EndOfFile, "That is the whole list.");

                    var names = new Wire();
                    uint count = 0;
                    // Taken once, so every row in one reply formats its date against the same
                    // moment.
                    var now = DateTime.Now;
                    // Up to 100 entries, stopping once the reply has reached 16 KiB; the size is
                    // checked before each entry, so the last one may go a little over.
                    for (; count < 100 && names.Length < 16 * 1024; count++)
                    {
                        if (!handle.Rows.MoveNext()) { handle.RowsDone = true; break; }
                        ServedEntry row = handle.Rows.Current;
                        names.Str(row.Name).Str(LongName(row, now));
                        Attributes(names, row);
                    }
                    // No entries in this batch means the list is complete.
                    if (count == 0) return Status(id, EndOfFile, "That is the whole list.");
                    return new Wire().U8(Reply.Names).U32(id).U32(count).Raw(names.ToArray()).ToArray();
                }

                case Files.Remove:
                {
                    string path = message.Name();
                    if (readOnly) return ReadOnly(id);
                    if (!Locate(path, out _, out string target)) return NotAllowed(id);
                    // Folders go through Rmdir, never through Remove.
                    if (Directory.Exists(target)) return Status(id, Failure, "That is a folder, not a file.");
                    if (!File.Exists(target)) return Status(id, NoSuchFile, "There is no file by that name.");
                    File.Delete(target);
                    return Status(id, Ok, "Deleted.");
                }

                case Files.Mkdir:
                {
                    string path = message.Name();
                    ReadAttributes(message);
                    if (readOnly) return ReadOnly(id);
                    if (!Locate(path, out List<string> parts, out string target)) return NotAllowed(id);
                    // The served folder itself and names already taken are refused.
                    if (parts.Count == 0 || Directory.Exists(target) || File.Exists(target))
                        return Status(id, Failure, "Something by that name is already there.");
                    // The parent must already exist, so CreateDirectory never makes folders in
                    // between.
                    if (!Directory.Exists(Path.GetDirectoryName(target)!))
                        return Status(id, NoSuchFile, "The folder to make that in is not there.");
                    Directory.CreateDirectory(target);
                    return Status(id, Ok, "Folder made.");
                }

                case Files.Rmdir:
                {
                    string path = message.Name();
                    if (readOnly) return ReadOnly(id);
                    if (!Locate(path, out List<string> parts, out string target)) return NotAllowed(id);
                    // The served folder itself cannot be removed.
                    if (parts.Count == 0) return Status(id, PermissionDenied, "The shared folder itself cannot be removed.");
                    if (!Directory.Exists(target)) return Status(id, NoSuchFile, "There is no folder by that name.");
                    // Non-recursive, so only an empty folder is removed.
                    try { Directory.Delete(target, false); }
                    catch (IOException fault) when ((fault.HResult & 0xFFFF) == 145)
                    { return Status(id, Failure, "That folder is not empty."); }
                    return Status(id, Ok, "Folder removed.");
                }

                case Files.Realpath:
                {
                    // With stopAtTop, ".." above the top stays at the top, so "/../a" gives "/a"
                    // and "a/./b/../c" gives "/a/c".
                    if (!Locate(message.Name(), out List<string> parts, out _, stopAtTop: true)) return NotAllowed(id);
                    // The answer is one name, used as both the name and the long name, with no
                    // attributes.
                    string where = "/" + string.Join('/', parts);
                    return new Wire().U8(Reply.Names).U32(id).U32(1)
                                     .Str(where).Str(where).U32(0).ToArray();
                }

                case Files.Rename:
                {
                    string from = message.Name();
                    string to = message.Name();
                    // Plain rename never replaces an existing file.
                    return Rename(id, from, to, replace: false);
                }

                case Files.Extended: // posix-rename, a rename that replaces
                {
                    // Any other extension name is refused; this one replaces the target.
                    if (message.Text() != "posix-rename@openssh.com")
                        return Status(id, Unsupported, "This server does not know that request.");
                    string from = message.Name();
                    string to = message.Name();
                    return Rename(id, from, to, replace: true);
                }

                // Links are refused in either direction.
                case Files.Readlink:
                case Files.Symlink:
                    return Status(id, Unsupported, "Links are not available on this server.");

                default:
                    return Status(id, Unsupported, "This server does not know that request.");
            }
        }

        private byte[] Rename(uint id, string from, string to, bool replace)
        {
            // Both rename forms share this: the served folder is never moved, a name is never
            // moved onto a folder, and only posix-rename replaces an existing file.
            if (_server._readOnly) return ReadOnly(id);
            if (!Locate(from, out List<string> sourceParts, out string source)) return NotAllowed(id);
            if (!Locate(to, out List<string> targetParts, out string target)) return NotAllowed(id);
            // The served folder can be neither the source nor the target.
            if (sourceParts.Count == 0 || targetParts.Count == 0)
                return Status(id, PermissionDenied, "The shared folder itself cannot be renamed.");
            // Names that differ only in case count as the same spelling, so a rename that only
            // changes case passes the checks for a target that already exists.
            bool sameSpelling = string.Equals(source, target, StringComparison.OrdinalIgnoreCase);

            if (Directory.Exists(source))
            {
                // Renaming a folder never replaces anything, except the folder itself under a new
                // case.
                if (!sameSpelling && (Directory.Exists(target) || File.Exists(target)))
                    return Status(id, Failure, "Something by that name is already there.");
                // The separator keeps "a" moving to "ab" allowed, while moving "a" into "a\b" is
                // refused.
                if (target.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return Status(id, Failure, "A folder cannot be moved inside itself.");
                // Only an exact match is skipped; a change of case is still moved.
                if (!string.Equals(source, target, StringComparison.Ordinal))
                    Directory.Move(source, target);
                return Status(id, Ok, "Renamed.");
            }
            if (!File.Exists(source)) return Status(id, NoSuchFile, "That file or folder is not there.");
            // A file is never moved onto a folder.
            if (Directory.Exists(target)) return Status(id, Failure, "A folder by that name is already there.");

            // "Report.txt" to "report.txt" passes here even though the target exists, and goes to
            // File.Move.
            if (!replace && !sameSpelling && File.Exists(target))
                return Status(id, Failure, "Something by that name is already there.");
            // The replacing form goes through ServedFolder.MoveIntoPlace.
            if (replace) ServedFolder.MoveIntoPlace(source, target);
            else File.Move(source, target);
            return Status(id, Ok, "Renamed.");
        }

        private static byte[] Status(uint id, uint code, string sentence)
            => new Wire().U8(Reply.Status).U32(id).U32(code).Str(sentence).Str("").ToArray();

        /// <summary>
        /// The exception's class from ServedFolder.Classify picks the status code and message;
        /// anything unclassified becomes a general failure.
        /// </summary>
        private static byte[] Problem(uint id, Exception error) => ServedFolder.Classify(error) switch
        {
            ServedProblem.NotFound => Status(id, NoSuchFile, "That file or folder is not there."),
            ServedProblem.Denied => Status(id, PermissionDenied, "Windows would not allow that."),
            ServedProblem.InUse => Status(id, Failure, "That file is in use by another program. Try again in a moment."),
            ServedProblem.DiskFull => Status(id, Failure, "The disk is full."),
            _ => Status(id, Failure, "That did not work because of a problem on this PC."),
        };

        private static byte[] NotAllowed(uint id) => Status(id, PermissionDenied, "That name is not allowed here.");

        private static byte[] ReadOnly(uint id) => Status(id, PermissionDenied, "This folder is shared for reading only.");

        /// <summary>Where a path the client sends is allowed to go. It has to
        /// have come through <see cref="ServedFolder.Resolve"/>.</summary>
        private bool Locate(string path, out List<string> parts, out string local,
                            bool stopAtTop = false)
        {
            // Turns a client path into parts and a local path. It splits on '/', drops empty and
            // "." parts, and lets ".." remove the last part. ".." at the top refuses the path
            // unless stopAtTop. The joined parts must then pass ServedFolder.Resolve.
            parts = new List<string>();
            local = "";
            if (path == null) return false;
            // Only '/' splits here; anything else within a part is left for Resolve.
            foreach (string element in path.Split('/'))
            {
                if (element.Length == 0 || element == ".") continue;
                // "/docs/../x" gives ["x"], while "../x" is refused.
                if (element == "..")
                {
                    if (parts.Count > 0) parts.RemoveAt(parts.Count - 1);
                    else if (!stopAtTop) return false; // already at the top
                    continue;
                }
                parts.Add(element);
            }
            // Resolve has the last word; null refuses the path.
            string where = ServedFolder.Resolve(_server._root, string.Join('/', parts));
            if (where == null) return false;
            local = where;
            return true;
        }

        // ===== attributes and names =====

        /// <summary>What a client may ask to set. Permissions, owner and times
        /// of <b>access</b> are read and dropped — Unix bits mean nothing on a
        /// FAT stick, and last-access turns every read into a disk write.</summary>
        private readonly record struct ClientAttributes(ulong? Size, DateTime? Modified);

        /// <summary>
        /// Reads SFTP version 3 attributes in wire order and keeps only the size and the modified
        /// time. Every present field is read even when dropped, so whatever follows in the message
        /// lines up.
        /// </summary>
        private static ClientAttributes ReadAttributes(Reader message)
        {
            uint flags = message.U32();
            ulong? size = null;
            DateTime? modified = null;
            // Flag 1 is the size; flag 2 is the user and group ids, flag 4 the permissions.
            if ((flags & 0x00000001) != 0) size = message.U64();
            if ((flags & 0x00000002) != 0) { message.U32(); message.U32(); } // UIDGID
            if ((flags & 0x00000004) != 0) message.U32();                    // permissions
            // Both times are 32-bit unsigned seconds since 1970; the access time comes first and
            // is dropped.
            if ((flags & 0x00000008) != 0) // ACMODTIME: access time, then modified time
            {
                message.U32();
                // 86400 gives 1970-01-02 00:00 UTC.
                modified = DateTime.UnixEpoch.AddSeconds(message.U32());
            }
            // Extended attributes are skipped pair by pair.
            if ((flags & 0x80000000) != 0) // extended: a count of name and value pairs
            {
                uint count = message.U32();
                for (uint i = 0; i < count; i++) { message.Bytes(); message.Bytes(); }
            }
            return new ClientAttributes(size, modified);
        }

        private Wire Attributes(Wire into, ServedEntry entry)
        {
            // Permissions come from the folder and read-only flags alone; the entry's own rights
            // are not looked at.
            uint permissions = (uint)(entry.IsFolder
                ? 0x4000 | (_server._readOnly ? 0x16D : 0x1ED)    // 0555 or 0755
                : 0x8000 | (_server._readOnly ? 0x124 : 0x1A4));  // 0444 or 0644
            // Seconds since 1970, clamped to the 32-bit range, so a time before 1970 is sent as 0.
            uint time = (uint)Math.Clamp((entry.ModifiedUtc - DateTime.UnixEpoch).TotalSeconds, 0,
                                         4294967295.0);
            // Size, user and group 0, permissions, then the same time as both access and modified
            // time; a negative length is sent as 0.
            return into.U32(0x0F)                        // SIZE | UIDGID | PERMISSIONS | ACMODTIME
                       .U64((ulong)Math.Max(0L, entry.Length))
                       .U32(0).U32(0).U32(permissions).U32(time).U32(time);
        }

        private string LongName(ServedEntry row, DateTime now)
        {
            // An ls -l style line built from the same rights as Attributes, with a fixed link
            // count, owner and group.
            string rights = (row.IsFolder ? "d" : "-") +
                            (_server._readOnly ? (row.IsFolder ? "r-xr-xr-x" : "r--r--r--")
                                               : (row.IsFolder ? "rwxr-xr-x" : "rw-r--r--"));
            DateTime local = row.ModifiedUtc.ToLocalTime();
            // Times from the last 180 days, or up to a day ahead, show the hour and minute; others
            // show the year, so a file 200 days old reads like "Jan 05  2023".
            string when = local > now.AddDays(-180) && local <= now.AddDays(1)
                ? local.ToString("MMM dd HH:mm", CultureInfo.InvariantCulture)
                : local.ToString("MMM dd  yyyy", CultureInfo.InvariantCulture);
            // The length is right-aligned in 12 characters.
            return $"{rights}    1 owner    group    " +
                   row.Length.ToString(CultureInfo.InvariantCulture).PadLeft(12) + " " +
                   when + " " + row.Name;
        }
    }
}
