/*
 * Turns an internet radio station into an endless, read-only COM IStream of sound. A background
 * worker thread (Run) connects to the station and downloads from it. Along the way it follows
 * playlists, redirects and HLS manifests, strips ICY metadata, and unwraps transport streams or
 * fragmented MP4. It then Pushes plain sound bytes into a list of chunks guarded by _gate. Read
 * and Seek consume that list under the same lock, and the two sides wake each other with
 * Monitor.PulseAll: Push blocks while MaxAhead is exceeded, Read blocks until enough data arrives,
 * and Trim discards sound far behind the play point. Dispose stops the worker and closes its
 * socket, and WaitForKind, Song and SongChanged report what has been learned.
 */
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using Sockets = System.Net.Sockets;

namespace ExplorerNative;

/// <summary>
/// Only Read, Seek and Stat do real work as an IStream; every other IStream member throws
/// NotSupportedException.
/// </summary>
internal sealed class RadioStream : IStream, IDisposable
{
    // A stream has no end, so it claims a fake length of 1 TiB.
    internal const long FakeLength = 1099511627776L;

    // The most sound kept ahead of the play point before the download waits.
    internal static long MaxAhead = 4L * 1024 * 1024;

    // The most sound kept behind the play point, for seeks backwards.
    private const long KeepBehind = 512L * 1024;

    // Until the play point has passed this much, everything from the start of
    // the sound is kept.
    private const long HeadKeep = 1L * 1024 * 1024;

    // How long a station may go without sending anything new before it is
    // given up.
    internal static TimeSpan GiveUpAfter = TimeSpan.FromSeconds(30);

    // How long a connection may go quiet before it is thrown away and tried
    // again.
    internal static int StallMilliseconds = 20000;

    // How many segments in a row may vanish before the error is passed on.
    private const int GoneSegmentsMost = 3;

    /// <summary>
    /// Lock and Monitor object shared by the reader and the downloader. Every field that both sides
    /// touch is read or written only while holding it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Sound in download order, each piece tagged with its absolute offset. Push appends at _end
    /// and Trim removes only from the front, so the pieces stay contiguous and _chunks[0].Offset is
    /// the oldest byte still held.
    /// </summary>
    private readonly List<(long Offset, byte[] Data)> _chunks = [];
    /// <summary>
    /// These are the streams taken from a non-HLS playlist file, or the single address given to
    /// ForUrl.
    /// </summary>
    private readonly List<StreamPlaylists.Entry> _entries;
    /// <summary>
    /// When this is set, Run plays it as HLS instead of trying _entries. It has no base address, so
    /// only absolute addresses inside it can be resolved.
    /// </summary>
    private readonly string? _hlsText;
    private readonly string _fileName;
    private readonly CancellationTokenSource _cancel = new();
    /// <summary>
    /// Set by SetKind, by the end of Run and by Dispose, so WaitForKind never waits past the
    /// worker's life.
    /// </summary>
    private readonly ManualResetEventSlim _kindKnown = new();

    private long _end;      // One past the last byte downloaded.
    /// <summary>
    /// A Seek can move this past _end; Read then waits, or answers with nothing.
    /// </summary>
    private long _position; // What the reader has taken.
    private bool _ended;    // The station stopped and the rest has been said.
    private bool _disposed;
    /// <summary>
    /// Set when a body of known length was fully served or an HLS list carries ENDLIST. Run then
    /// stops without reconnecting and without recording a problem.
    /// </summary>
    private bool _finished; // The station said it has nothing more to play.
    /// <summary>
    /// The latest socket made by HttpGet, so that Dispose can close it and break a blocking connect
    /// or read on the worker.
    /// </summary>
    private Sockets.Socket? _socket;
    private readonly Thread _worker;
    private string? _playlistTitle; // The name a playlist gives the whole station.
    private string? _icyName;
    private string? _song;
    /// <summary>
    /// Read and Kind read this without taking the lock. SetKind writes it only while it is still
    /// Unknown.
    /// </summary>
    private volatile SoundKind _kind;
    /// <summary>
    /// Sequence number of the last HLS segment pushed, or -1 for none. It outlives each RunHls
    /// call, so a reconnect resumes after it instead of repeating sound.
    /// </summary>
    private long _hlsLast = -1;
    /// <summary>
    /// Host and path of the media playlist that _hlsLast belongs to. When a different playlist is
    /// played, _hlsLast is reset.
    /// </summary>
    private string _hlsPlace = "";
    /// <summary>
    /// Read checks this flag: while it is true, even MP3 reads return partial data after 150 ms
    /// instead of waiting for the full count.
    /// </summary>
    public volatile bool Opening = true;
    /// <summary>
    /// Run sets this to a reason a listener can read; it stays empty when the station simply
    /// finished.
    /// </summary>
    public string Problem { get; private set; } = "";
    /// <summary>
    /// Set through Unplayable when the sound format cannot be played, as opposed to a network
    /// failure.
    /// </summary>
    public bool WrongFormat { get; private set; }

    public enum SoundKind { Unknown, Mp3, Aac, Ogg, Flac, Mp4, Unsupported }

    /// <summary>
    /// Shared client used only by Get, for HLS playlists, keys and segments. The station's main
    /// stream goes through HttpGet's own socket instead.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(15),
        PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30)
    }) { Timeout = TimeSpan.FromSeconds(30) };


    /// <summary>
    /// The worker starts at once, so downloading begins as soon as the object exists. The title is
    /// the first non-blank one among the entries.
    /// </summary>
    private RadioStream(List<StreamPlaylists.Entry> entries, string? hlsText, string fileName)
    {
        _entries = entries;
        _hlsText = hlsText;
        _fileName = fileName;
        _playlistTitle = entries.Select(e => e.Title).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
        _worker = new Thread(Run) { IsBackground = true, Name = "ExplorerNative live stream" };
        _worker.Start();
    }

    /// <summary>
    /// Returns null with problem set when the file cannot be read. It also returns null, with
    /// problem left empty, when the playlist yields no web entries. HLS text is played directly,
    /// with an empty entry list.
    /// </summary>
    public static RadioStream? FromPlaylistFile(string path, out string problem)
    {
        problem = "";
        string text;
        try { text = StreamPlaylists.ReadFile(path); }
        catch (Exception ex) { problem = "it could not be read: " + ex.Message; return null; }

        var name = Path.GetFileNameWithoutExtension(path);
        if (StreamPlaylists.IsHls(text))
            return new RadioStream([], text, name);

        var entries = StreamPlaylists.WebEntries(StreamPlaylists.Parse(text, null));
        if (entries.Count == 0)
            return null;
        return new RadioStream(entries, null, name);
    }

    /// <summary>
    /// This never returns null. Whether the address is valid is only checked later, on the worker,
    /// by TryEntries; the name falls back to the address itself.
    /// </summary>
    public static RadioStream ForUrl(string url, string? name = null) =>
        new(new List<StreamPlaylists.Entry> { new(url, null) }, null, name ?? url);

    // ── The reader's side ─────────────────────────────────────────────────

    public string Name
    {
        // Precedence: the playlist's own title, then the icy-name header, then the file name or
        // address.
        get { lock (_gate) return !string.IsNullOrWhiteSpace(_playlistTitle) ? _playlistTitle! :
            !string.IsNullOrWhiteSpace(_icyName) ? _icyName! : _fileName; }
    }
    /// <summary>
    /// This is null until a non-empty StreamTitle arrives, and it returns to null when a station
    /// sends an empty or "-" title.
    /// </summary>
    public string? Song { get { lock (_gate) return _song; } }
    /// <summary>
    /// Raised on the worker thread, outside the lock, by OnMetadata. Exceptions thrown by handlers
    /// are swallowed.
    /// </summary>
    public event Action<RadioStream>? SongChanged;

    public SoundKind Kind => _kind;

    /// <summary>
    /// The StreamGone it returns makes Run stop without retrying, while WrongFormat tells the
    /// caller why.
    /// </summary>
    private StreamGone Unplayable(string message)
    {
        WrongFormat = true;
        return new StreamGone(message);
    }

    // Blocks until the kind of sound is known or the timeout passes, and says
    // whether it is one that can be played.
    public bool WaitForKind(TimeSpan timeout)
    {
        // Returns early if Dispose cancels the token or sets the event. Run sets the kind to
        // Unsupported when it ends unknown, so a waiter gets false.
        try { _kindKnown.Wait(timeout, _cancel.Token); }
        catch (OperationCanceledException) { }
        // Unknown means the timeout passed first; Unsupported means the worker ended or gave up
        // without finding a playable kind.
        return _kind is not SoundKind.Unknown and not SoundKind.Unsupported;
    }

    /// <summary>
    /// This can be negative after a seek past the downloaded data.
    /// </summary>
    public long Ahead { get { lock (_gate) return _end - _position; } }
    public bool Ended { get { lock (_gate) return _ended; } }

    /// <summary>
    /// Called only by the worker. The one-second timed wait re-checks the condition even without a
    /// pulse. Read's PulseAll after consuming wakes it, and ToArray copies the bytes so callers can
    /// reuse their buffers.
    /// </summary>
    private void Push(ReadOnlySpan<byte> data)
    {
        // Empty pieces are dropped, so a transport stream that has not yet found its audio adds
        // nothing.
        if (data.IsEmpty) return;
        lock (_gate)
        {
            while (!_disposed && _end - _position > MaxAhead)
                Monitor.Wait(_gate, 1000);
            // After disposal the data is discarded and the worker goes on to notice Disposed.
            if (_disposed) return;
            _chunks.Add((_end, data.ToArray()));
            _end += data.Length;
            // Wakes a Read that is waiting for more bytes.
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>
    /// Used before each HLS segment fetch and before each reconnect, so no new request starts while
    /// the buffer is full.
    /// </summary>
    private void WaitForRoom()
    {
        lock (_gate)
            while (!_disposed && _end - _position > MaxAhead)
                Monitor.Wait(_gate, 1000);
    }

    // Throws away most of what has been taken, keeping a margin behind the play
    // point, and the start of the sound.
    private void Trim()
    {
        // Called by Read with _gate held. Example: at _position 3 MiB, keepFrom is 2.5 MiB, and
        // only pieces ending at or before 2.5 MiB are removed. At 0.9 MiB, keepFrom is 0 and
        // nothing goes. Only whole pieces are removed, so the margin kept can exceed KeepBehind.
        var keepFrom = _position < HeadKeep ? 0 : _position - KeepBehind;
        var drop = 0;
        while (drop < _chunks.Count && _chunks[drop].Offset + _chunks[drop].Data.Length <= keepFrom) drop++;
        if (drop > 0) _chunks.RemoveRange(0, drop);
    }

    /// <summary>
    /// COM-style read: the number of bytes copied goes to the pointer rather than a return value.
    /// An exception inside still reports whatever had been copied.
    /// </summary>
    public void Read(byte[] buffer, int count, nint bytesReadOut)
    {
        int done = 0;
        try
        {
            lock (_gate)
            {
                // Waits until all that was asked for is there, the station has
                // ended, or it has been quiet for too long.
                long started = Environment.TickCount64;
                // Each pass re-checks the exit conditions; the 250 ms wait below keeps the
                // time-based ones moving even when nothing pulses.
                while (!_disposed)
                {
                    // A reader that has seeked more than 16 MiB past the downloaded data is
                    // answered at once. The position test below then copies nothing.
                    bool far = _position > _end + 16L * 1024 * 1024;
                    // Unless it is MP3 that has finished opening, whatever is
                    // there is answered after a short wait.
                    if (far || _end - _position >= count || _ended ||
                        ((Opening || _kind != SoundKind.Mp3) && _end > _position &&
                            Environment.TickCount64 - started >= 150) ||
                        Environment.TickCount64 - started > StallMilliseconds + GiveUpAfter.TotalMilliseconds)
                        break;
                    Monitor.Wait(_gate, 250);
                }
                // A position still beyond _end here (a short forward seek) gives zero bytes,
                // without moving the position.
                if (!_disposed && _position <= _end)
                {
                    // The position points at sound already trimmed away, so it moves forward to
                    // the oldest byte kept.
                    if (_chunks.Count > 0 && _position < _chunks[0].Offset)
                        _position = _chunks[0].Offset;
                    // Example: count 65536 with 10000 bytes ahead gives want 10000.
                    int want = (int)Math.Min(count, Math.Min(buffer.Length, _end - _position));
                    int i = 0;
                    while (i < _chunks.Count && _chunks[i].Offset + _chunks[i].Data.Length <= _position) i++;
                    for (; i < _chunks.Count && done < want; i++)
                    {
                        var (at, data) = _chunks[i];
                        // Only the first piece copied has a non-zero start, because the pieces are
                        // contiguous and each later one starts exactly where the previous one
                        // ended.
                        int from = (int)(_position + done - at);
                        int k = Math.Min(want - done, data.Length - from);
                        Buffer.BlockCopy(data, from, buffer, done, k);
                        done += k;
                    }
                    _position += done;
                    Trim();
                    // Wakes a Push or WaitForRoom that was blocked by MaxAhead, now that the
                    // reader has moved forward.
                    Monitor.PulseAll(_gate);
                }
            }
        }
        catch { }
        // Written after the lock is released; a zero pointer means the caller did not ask for the
        // count.
        if (bytesReadOut != 0) Marshal.WriteInt32(bytesReadOut, done);
    }

    /// <summary>
    /// Origins 0, 1 and 2 are start, current and end. Nothing is fetched here: a position beyond
    /// _end is handled by Read. Example: origin 2 with move -100 lands 100 bytes before FakeLength,
    /// far past the data, so the next Read returns 0 at once.
    /// </summary>
    public void Seek(long move, int origin, nint newPositionOut)
    {
        lock (_gate)
        {
            long newPos = origin switch
            {
                1 => _position + move,
                2 => FakeLength + move,
                _ => move
            };
            newPos = Math.Clamp(newPos, 0, FakeLength);
            // A seek back before what is still kept lands on the oldest byte kept.
            if (newPos < _end && _chunks.Count > 0 && newPos < _chunks[0].Offset)
                newPos = _chunks[0].Offset;
            _position = newPos;
            // Wakes the downloader if this seek moved the position forward and freed room under
            // MaxAhead.
            Monitor.PulseAll(_gate);
            if (newPositionOut != 0) Marshal.WriteInt64(newPositionOut, _position);
        }
    }

    /// <summary>
    /// The flags are ignored and no name is filled in; only the type, the fake size and the mode
    /// are reported.
    /// </summary>
    public void Stat(out STATSTG stat, int flags) => stat = new STATSTG
    {
        type = 2, // STGTY_STREAM
        cbSize = FakeLength,
        grfMode = 0 // STGM_READ
    };

    /// <summary>
    /// Running it a second time returns at once. The flags are set and waiters woken under the
    /// lock. Cancelling and closing the socket happen outside it and break a worker blocked in
    /// connect, read or a timed wait.
    /// </summary>
    public void Dispose()
    {
        Sockets.Socket? socket;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _ended = true;
            socket = _socket;
            Monitor.PulseAll(_gate);
        }
        // Cancellation stops the connect in HttpGet, the reads in Get and the timed waits in Run
        // and RunHls.
        try { _cancel.Cancel(); } catch { }
        try { socket?.Dispose(); } catch { }
        // Releases WaitForKind callers even though no kind was found.
        _kindKnown.Set();
    }

    public void Clone(out IStream copy) => throw new NotSupportedException();
    public void Commit(int flags) => throw new NotSupportedException();
    public void CopyTo(IStream target, long count, nint read, nint written) => throw new NotSupportedException();
    public void LockRegion(long offset, long count, int lockType) => throw new NotSupportedException();
    public void Revert() => throw new NotSupportedException();
    public void SetSize(long newSize) => throw new NotSupportedException();
    public void UnlockRegion(long offset, long count, int lockType) => throw new NotSupportedException();
    public void Write(byte[] buffer, int count, nint written) => throw new NotSupportedException();

    // ── The downloader ────────────────────────────────────────────────────

    private bool Disposed { get { lock (_gate) return _disposed; } }
    /// <summary>
    /// A snapshot of _end under the lock, compared before and after an attempt to see whether it
    /// brought any sound.
    /// </summary>
    private long End { get { lock (_gate) return _end; } }

    /// <summary>
    /// The first kind found wins; later calls only signal the event.
    /// </summary>
    private void SetKind(SoundKind kind)
    {
        if (_kind == SoundKind.Unknown) _kind = kind;
        _kindKnown.Set();
    }

    /// <summary>
    /// Each pass makes one attempt, as HLS or as the entries. A StreamGone ends the loop with its
    /// message. Other exceptions are recorded in Problem and lead to a retry after a backoff.
    /// Anything thrown after Dispose is ignored.
    /// </summary>
    private void Run()
    {
        // The time since anything new arrived is measured from here and reset by
        // every attempt that brought more sound.
        long lastGood = Environment.TickCount64;
        int failures = 0;
        while (!Disposed)
        {
            long before = End;
            string? gone = null;
            try
            {
                // A normal return without _finished means the connection ended, and the loop
                // reconnects.
                if (_hlsText != null) RunHls(null, _hlsText);
                else TryEntries(_entries, 0);
            }
            catch (StreamGone ex) { gone = ex.Message; }
            catch (Exception ex) when (!Disposed) { Problem = Plain(ex); }
            catch { }

            // Disposal or a station that said it is done ends quietly, even if the attempt also
            // threw.
            if (Disposed || _finished) break;
            // Any new sound counts as success, which resets both the give-up clock and the
            // backoff.
            if (End > before) { lastGood = Environment.TickCount64; failures = 0; }

            if (gone != null) { Problem = gone; break; }
            // Even retryable errors stop once GiveUpAfter has passed without sound.
            if (Environment.TickCount64 - lastGood > GiveUpAfter.TotalMilliseconds) break;

            // Waits longer after each failure in a row, up to five seconds.
            var wait = Math.Min(5000, 500 << Math.Min(failures, 4));
            failures++;
            // WaitOne returns true when Dispose cancels, which ends the loop at once.
            if (_cancel.Token.WaitHandle.WaitOne(wait)) break;
            // With a full buffer, a reconnect would only block inside Push with the station's
            // connection held open.
            WaitForRoom();
        }
        // A station that ended with no error recorded still gets a reason, unless it finished or
        // was disposed.
        if (Problem.Length == 0 && !_finished && !Disposed) Problem = "it stopped sending sound";
        // Guarantees WaitForKind returns false instead of leaving the kind Unknown.
        if (_kind == SoundKind.Unknown) _kind = SoundKind.Unsupported;
        // Lets Read hand out what remains without waiting for more.
        lock (_gate) { _ended = true; Monitor.PulseAll(_gate); }
        _kindKnown.Set();
    }

    // Tries the streams a playlist offered, in the order it offered them, until
    // one of them plays. Once some sound has come through, an error goes on to
    // the worker, which reconnects, instead of moving to the next entry.
    private void TryEntries(List<StreamPlaylists.Entry> entries, int depth)
    {
        // An empty list is final: StreamGone stops Run instead of retrying.
        if (entries.Count == 0) throw new StreamGone("there are no streams in it");
        Exception? last = null;
        foreach (var entry in entries)
        {
            // Returns without an error; Run then sees Disposed and stops.
            if (Disposed) return;
            long before = End;
            try
            {
                // A bad address is recorded as this entry's failure, and the next entry is tried.
                if (!Uri.TryCreate(entry.Url, UriKind.Absolute, out var uri))
                    throw new StreamGone("its address is not a web address");
                PlayUrl(General(uri), depth);
                // The entry played until its connection ended; control goes back to Run to
                // reconnect or stop.
                return;
            }
            catch (Exception ex) when (!Disposed)
            {
                // Part of a station having played is the reconnecting case.
                if (End > before) throw;
                // Only the most recent failure is kept. When every entry fails it is thrown, so a
                // StreamGone from the last entry ends Run while other exception types lead to a
                // retry.
                last = ex;
            }
        }
        if (last != null) throw last;
    }

    // Some stations' addresses are rewritten to the general address their
    // provider serves the same station from.
    internal static Uri General(Uri uri)
    {
        // The host is lowercased for matching, and the path keeps its case. On the first
        // provider's numbered hosts, "NAME_SC" becomes "NAME.mp3", "NAME" becomes "NAME.mp3", and
        // "NAME.aac" is kept as it is. On the second provider, "x.m3u8" maps under manifest/ and
        // anything else under direct/. Other addresses come back unchanged.
        var host = uri.Host.ToLowerInvariant();
        var path = uri.AbsolutePath.TrimStart('/');
        if (Regex.IsMatch(host, @"^\d+\.live\.streamtheworld\.com$") &&
            Regex.IsMatch(path, @"^[A-Za-z0-9_]+(\.(aac|mp3))?$"))
        {
            string file = path.EndsWith("_SC", StringComparison.OrdinalIgnoreCase)
                ? path[..^3] + ".mp3"
                : path.Contains('.') ? path : path + ".mp3";
            return new Uri("https://playerservices.streamtheworld.com/api/livestream-redirect/" + file);
        }
        if (Regex.IsMatch(host, @"^prod-[0-9-]+\.amperwave\.net$") &&
            path.Length > 0 && !path.Contains('/'))
            return new Uri("https://live.amperwave.net/" +
                (path.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase) ? "manifest/" : "direct/") + path);
        return uri;
    }

    // Opens one stream address, following a playlist when it answers with one.
    private void PlayUrl(Uri uri, int depth)
    {
        // Each nested playlist adds one to depth, so the sixth level down is refused.
        if (depth > 5) throw new StreamGone("its playlists point at each other without end");
        // icy: addresses are fetched as plain HTTP.
        if (uri.Scheme == "icy") uri = new UriBuilder(uri) { Scheme = "http" }.Uri;

        // Asks for ICY metadata. The using disposes the connection when PlayUrl returns or throws.
        using var response = HttpGet(uri, icy: true);
        var type = response.Header("content-type");
        // The peeked bytes are handed out again by response.Read, so sniffing loses no sound; 1024
        // bytes is enough for IsTs, which needs 189.
        var head = response.Peek(1024);
        // The name check uses the address after redirects.
        var namedLikePlaylist = StreamPlaylists.IsPlaylistName(response.Url.AbsolutePath);
        if (StreamPlaylists.IsPlaylistType(type) || StreamPlaylists.LooksLikePlaylist(head) ||
            // An address named like a playlist is one unless it says it is sound.
            (namedLikePlaylist && type?.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) != true))
        {
            // The playlist is capped near 2 MiB (2 << 20 = 2,097,152 bytes). ReadAll checks the
            // cap before each 16 KiB read, so the result can run slightly over it.
            var text = StreamPlaylists.Decode(response.ReadAll(2 << 20));
            var final = response.Url;
            // Closes the playlist's connection before its entries are opened.
            response.Dispose();
            // The final address becomes the base for the HLS playlist's relative addresses.
            if (StreamPlaylists.IsHls(text)) { RunHls(final, text); return; }
            var entries = StreamPlaylists.WebEntries(StreamPlaylists.Parse(text, final));
            if (entries.Count == 0)
                throw new StreamGone("the playlist on the web has no streams in it");
            lock (_gate)
                _playlistTitle ??= entries.Select(e => e.Title).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
            TryEntries(entries, depth + 1);
            return;
        }

        var name = response.Header("icy-name");
        // Stored trimmed; Name prefers it over the file name, but not over a playlist title.
        if (!string.IsNullOrWhiteSpace(name)) { lock (_gate) _icyName = name.Trim(); }

        // For a transport stream, the kind is set only once FeedTs has read the program map.
        bool ts = IsTs(head) || (type?.Contains("mp2t", StringComparison.OrdinalIgnoreCase) ?? false);
        TsAudio? demux = null;
        if (ts)
        {
            demux = new();
        }
        else
        {
            var kind = KindOf(type, head);
            // A text or video response ends Run through StreamGone instead of being retried.
            if (kind == SoundKind.Unsupported)
                throw Unplayable("it isn't a kind of sound this player knows");
            SetKind(kind);
        }

        // A missing or unparseable icy-metaint gives 0, and the stripper then passes everything
        // through.
        var stripper = new IcyStripper(
            int.TryParse(response.Header("icy-metaint"), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var every) ? every : 0,
            OnMetadata);

        // This is null for a chunked body or one without content-length, which is normal for live
        // streams.
        var length = response.ContentLength;
        long servedSoFar = 0;
        var buffer = new byte[16 * 1024];
        using var soundOut = new MemoryStream();
        // The loop ends when the body ends. Timeouts and socket errors escape to Run.
        while (!Disposed)
        {
            int n = response.Read(buffer, 0, buffer.Length);
            if (n <= 0) break;
            servedSoFar += n;
            // The same MemoryStream is reused for each buffer: SetLength(0) clears the previous
            // output, and GetBuffer avoids a copy, since Push makes its own.
            soundOut.SetLength(0);
            stripper.Feed(buffer.AsSpan(0, n), soundOut);
            var bytes = soundOut.GetBuffer().AsSpan(0, (int)soundOut.Length);
            if (demux != null) FeedTs(demux, bytes);
            else Push(bytes);
        }
        // Only a body of known length read in full counts as finished. Any other end returns
        // normally, and Run reconnects.
        if (length is { } all && servedSoFar >= all) _finished = true;
    }

    // A transport stream is not a kind of sound, it wraps one, and only the
    // sound inside is passed on.
    private void FeedTs(TsAudio demux, ReadOnlySpan<byte> bytes)
    {
        // Until the program map is read, the demultiplexer writes nothing, and Push ignores the
        // empty result.
        using var ms = new MemoryStream();
        demux.Feed(bytes, ms);
        // Unsupported is set when the map lists only audio this player cannot decode, and it ends
        // Run through StreamGone.
        if (demux.Kind == SoundKind.Unsupported)
            throw Unplayable("its sound is in a format this player can't decode");
        if (demux.Kind != SoundKind.Unknown) SetKind(demux.Kind);
        Push(ms.GetBuffer().AsSpan(0, (int)ms.Length));
    }

    /// <summary>
    /// Runs on the worker from IcyStripper's callback. The non-greedy match stops at the first
    /// "';", so a title that contains that sequence is cut short.
    /// </summary>
    private void OnMetadata(string text)
    {
        // StreamTitle='Artist - Title';
        var m = Regex.Match(text, "StreamTitle='(.*?)';", RegexOptions.Singleline);
        if (!m.Success) return;
        var song = m.Groups[1].Value.Trim();
        // An empty title or "-" clears the song.
        if (song.Length == 0 || song == "-") song = "";
        bool changed;
        lock (_gate)
        {
            // Example: _song "A" and an empty new title give changed, with _song becoming null.
            // _song already null and an empty title give no change.
            changed = song.Length > 0 ? song != _song : _song != null;
            if (changed) _song = song.Length > 0 ? song : null;
        }
        // The handler runs outside the lock, so it may read Name or Song without deadlocking.
        if (changed) try { SongChanged?.Invoke(this); } catch { }
    }

    /// <summary>
    /// 0x47 is the transport stream sync byte, and packets are 188 bytes long, so bytes 0 and 188
    /// must both carry it.
    /// </summary>
    internal static bool IsTs(ReadOnlySpan<byte> head) =>
        head.Length >= 189 && head[0] == 0x47 && head[188] == 0x47;

    // The kind of sound, from the type the station gives and then from the
    // first bytes. Without either, anything that isn't text or video is taken
    // for MP3.
    internal static SoundKind KindOf(string? type, ReadOnlySpan<byte> head)
    {
        // The content type is checked first, in this order: "audio/aacp" gives Aac, "audio/mpeg"
        // gives Mp3, and "video/mp4" gives Mp4, since the mp4 test comes before the video test.
        // Sniffing comes before the text/video check, so an "Ogg" body labelled text/html is still
        // Ogg.
        var t = (type ?? "").ToLowerInvariant();
        if (t.Contains("ogg") || t.Contains("opus") || t.Contains("vorbis")) return SoundKind.Ogg;
        if (t.Contains("flac")) return SoundKind.Flac;
        if (t.Contains("aac")) return SoundKind.Aac;
        if (t.Contains("mp4") || t.Contains("m4a")) return SoundKind.Mp4;
        if (t.Contains("mpeg") || t.Contains("mp3")) return SoundKind.Mp3;
        var sniffed = Sniff(head);
        if (sniffed != SoundKind.Unknown) return sniffed;
        return t.StartsWith("text/") || t.StartsWith("video/") || t.Contains("html")
            ? SoundKind.Unsupported
            : SoundKind.Mp3;
    }

    internal static SoundKind Sniff(ReadOnlySpan<byte> head)
    {
        // Four bytes are the least any test below needs, and shorter input stays Unknown.
        if (head.Length < 4) return SoundKind.Unknown;
        if (head.StartsWith("OggS"u8)) return SoundKind.Ogg;
        if (head.StartsWith("fLaC"u8)) return SoundKind.Flac;
        if (head.Length >= 8 && head.Slice(4, 4).SequenceEqual("ftyp"u8)) return SoundKind.Mp4;
        if (head.StartsWith("ID3"u8)) return SoundKind.Mp3;
        // The ADTS test must come first, because ADTS bytes also pass the broader frame-sync test
        // below. Example: FF F1 gives F1 & F6 = F0, so Aac. FF FB gives F2, which fails here, but
        // FB & E0 = E0, so Mp3.
        if (head[0] == 0xFF && (head[1] & 0xF6) == 0xF0) return SoundKind.Aac; // ADTS
        if (head[0] == 0xFF && (head[1] & 0xE0) == 0xE0) return SoundKind.Mp3; // MPEG frame sync
        return SoundKind.Unknown;
    }

    // An error in words a listener can follow.
    private static string Plain(Exception ex) => ex switch
    {
        StreamGone gone => gone.Message,
        HttpStatusException status => status.Message,
        SocketException socket => socket.SocketErrorCode == SocketError.HostNotFound
            ? "the station's address could not be found"
            : "the station could not be reached",
        IOException { InnerException: SocketException { SocketErrorCode: SocketError.TimedOut } } =>
            "the station stopped answering",
        IOException => "the connection to the station was lost",
        AuthenticationException => "the station's secure connection could not be trusted",
        OperationCanceledException or TimeoutException => "the station stopped answering",
        HttpRequestException http => http.Message,
        _ => ex.Message
    };

    // ── One connection ────────────────────────────────────────────────────

    private sealed class StreamGone(string message) : Exception(message);

    /// <summary>
    /// TrimEnd drops the trailing space left by an empty reason. Example: status 500 with no reason
    /// reads "the station answered 500".
    /// </summary>
    private sealed class HttpStatusException(int status, string reason) : Exception(
        status switch
        {
            404 => "the station isn't there any more (404)",
            403 => "the station refused the connection (403)",
            _ => $"the station answered {status} {reason}".TrimEnd()
        })
    {
        public int Status { get; } = status;
    }

    // An HTTP/1.0 answer read straight off the connection, so that a station's
    // own headers and ICY metadata come through untouched.
    private sealed class Response : IDisposable
    {
        /// <summary>
        /// The stream is either the NetworkStream or the SslStream wrapped around it; disposing it
        /// closes the socket.
        /// </summary>
        private readonly Stream _stream;
        private readonly byte[] _buffer = new byte[16 * 1024];
        /// <summary>
        /// _buffer[_start .. _start + _count) holds bytes already received but not yet consumed.
        /// </summary>
        private int _start;
        private int _count;
        private readonly Dictionary<string, string> _headers = new(StringComparer.OrdinalIgnoreCase);
        private bool _chunked;
        /// <summary>
        /// -1 means the next chunk size line has yet to be read; 0 means the chunk is used up and
        /// its trailing line end is due.
        /// </summary>
        private long _chunkLeft = -1;
        /// <summary>
        /// The body's start as read by Peek, together with how much of it Read has handed back.
        /// </summary>
        private byte[] _peeked = [];
        private int _peekedAt;

        public Response(Stream stream, Uri url)
        {
            _stream = stream;
            Url = url;
        }

        public Uri Url { get; }
        public int Status { get; private set; }
        public string Reason { get; private set; } = "";

        public string? Header(string name) => _headers.TryGetValue(name, out var value) ? value : null;

        public long? ContentLength =>
            !_chunked && long.TryParse(Header("content-length"), out var length) ? length : null;

        /// <summary>
        /// Reads from the network only when the buffer is empty. It returns false at the end of the
        /// stream, and read timeouts throw.
        /// </summary>
        private bool Fill()
        {
            if (_count > 0) return true;
            _start = 0;
            _count = _stream.Read(_buffer, 0, _buffer.Length);
            return _count > 0;
        }

        /// <summary>
        /// Each byte becomes one char, so header bytes above 127 map directly to code points. A
        /// missing line end at the end of the stream returns the partial line.
        /// </summary>
        private string ReadLine()
        {
            var line = new System.Text.StringBuilder();
            while (Fill())
            {
                byte value = _buffer[_start++];
                _count--;
                if (value == '\n') return line.ToString().TrimEnd('\r');
                if (line.Length > 16 * 1024) throw new IOException("a header line was too long");
                line.Append((char)value);
            }
            return line.ToString();
        }

        /// <summary>
        /// Only the second word of the status line is checked, so a reply such as "ICY 200 OK" is
        /// accepted as well. At most 200 header lines are read. A repeated header keeps its last
        /// value.
        /// </summary>
        public void ReadHeaders()
        {
            var statusParts = ReadLine().Split(' ', 3);
            if (statusParts.Length < 2 || !int.TryParse(statusParts[1], out var status))
                throw new StreamGone("the station's answer made no sense");
            Status = status;
            Reason = statusParts.Length > 2 ? statusParts[2] : "";
            for (int i = 0; i < 200; i++)
            {
                var line = ReadLine();
                if (line.Length == 0) break;
                var colon = line.IndexOf(':');
                if (colon > 0) _headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
            // A chunked body makes ContentLength null and sends ReadBody through the chunk parser.
            _chunked = Header("transfer-encoding")?.Contains("chunked", StringComparison.OrdinalIgnoreCase) ?? false;
        }

        /// <summary>
        /// Returns at most what is already buffered, refilling only when the buffer is empty, so a
        /// call can return fewer bytes than asked.
        /// </summary>
        private int ReadRaw(byte[] into, int offset, int count)
        {
            if (!Fill()) return 0;
            int take = Math.Min(count, _count);
            Buffer.BlockCopy(_buffer, _start, into, offset, take);
            _start += take;
            _count -= take;
            return take;
        }

        /// <summary>
        /// Example: "1a" on a line, then 26 bytes, then a line end, then "0". The first calls read
        /// size 26 and return those bytes. The next call consumes the line end and reads "0", and
        /// returns 0 as the end. Trailers after the last chunk are not read.
        /// </summary>
        private int ReadBody(byte[] into, int offset, int count)
        {
            if (!_chunked) return ReadRaw(into, offset, count);
            if (_chunkLeft == 0)
            {
                ReadLine(); // The line end after a chunk.
                _chunkLeft = -1;
            }
            // An unparseable size line also ends the body, just as a zero-size chunk does.
            if (_chunkLeft < 0 &&
                (!long.TryParse(ReadLine().Split(';')[0].Trim(), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out _chunkLeft) || _chunkLeft == 0))
                return 0;
            // The read never crosses into the next chunk's size line.
            int got = ReadRaw(into, offset, (int)Math.Min(count, _chunkLeft));
            _chunkLeft -= got;
            return got;
        }

        /// <summary>
        /// Peeked bytes and new bytes are never mixed in one call; the peeked part is drained
        /// first.
        /// </summary>
        public int Read(byte[] into, int offset, int count)
        {
            if (_peekedAt < _peeked.Length)
            {
                int take = Math.Min(count, _peeked.Length - _peekedAt);
                Buffer.BlockCopy(_peeked, _peekedAt, into, offset, take);
                _peekedAt += take;
                return take;
            }
            return ReadBody(into, offset, count);
        }

        // Reads the start of the body and keeps it, so that Read hands it out again.
        public byte[] Peek(int bytes)
        {
            // Reads until the requested amount arrives or the body ends, so a short body gives a
            // shorter array.
            var head = new byte[bytes];
            int got = 0;
            while (got < bytes)
            {
                int n = ReadBody(head, got, bytes - got);
                if (n <= 0) break;
                got += n;
            }
            _peeked = head.AsSpan(0, got).ToArray();
            _peekedAt = 0;
            return _peeked;
        }

        /// <summary>
        /// Reads through Read, so peeked bytes are included at the start.
        /// </summary>
        public byte[] ReadAll(int max)
        {
            var result = new MemoryStream();
            var buffer = new byte[16 * 1024];
            while (result.Length < max)
            {
                int n = Read(buffer, 0, buffer.Length);
                if (n <= 0) break;
                result.Write(buffer, 0, n);
            }
            return result.ToArray();
        }

        public void Dispose()
        {
            // Errors during closing are ignored, so PlayUrl can dispose early and again at the end
            // of its using.
            try { _stream.Dispose(); } catch { }
        }
    }

    // Takes the ICY metadata out from between the sound, passing the sound on
    // and the metadata's text to a callback.
    internal sealed class IcyStripper
    {
        private readonly int _every;
        private readonly Action<string> _onMeta;
        /// <summary>
        /// Sound bytes left before the next metadata length byte.
        /// </summary>
        private int _untilMeta;
        /// <summary>
        /// -1 means not inside a metadata block; otherwise, the bytes of the block still to come.
        /// </summary>
        private int _metaLeft = -1;
        private int _metaGot;
        private byte[] _meta = [];

        public IcyStripper(int every, Action<string> onMeta)
        {
            _every = every;
            _untilMeta = every;
            _onMeta = onMeta;
        }

        /// <summary>
        /// State persists between calls, so a metadata block split across two buffers is put back
        /// together. Example: with every = 16000, the first 16000 bytes go to sound. A length byte
        /// of 2 then means 32 metadata bytes go to the callback, and sound resumes for another
        /// 16000.
        /// </summary>
        public void Feed(ReadOnlySpan<byte> data, Stream sound)
        {
            // Without a metadata interval, everything is sound.
            if (_every <= 0) { sound.Write(data); return; }
            int at = 0;
            while (at < data.Length)
            {
                if (_metaLeft < 0 && _untilMeta > 0)
                {
                    int take = Math.Min(_untilMeta, data.Length - at);
                    sound.Write(data.Slice(at, take));
                    _untilMeta -= take;
                    at += take;
                }
                else if (_metaLeft < 0)
                {
                    // One byte gives the metadata's length in sixteens.
                    _metaLeft = data[at++] * 16;
                    _meta = new byte[_metaLeft];
                    _metaGot = 0;
                    // A zero length byte means no metadata this time: straight back to sound, with
                    // no callback.
                    if (_metaLeft == 0)
                    {
                        _metaLeft = -1;
                        _untilMeta = _every;
                    }
                }
                else
                {
                    int take = Math.Min(_metaLeft, data.Length - at);
                    data.Slice(at, take).CopyTo(_meta.AsSpan(_metaGot));
                    _metaGot += take;
                    _metaLeft -= take;
                    at += take;
                    if (_metaLeft == 0)
                    {
                        _metaLeft = -1;
                        _untilMeta = _every;
                        // Trailing NULs pad the block to a multiple of 16 and are trimmed. An
                        // exception from the callback is swallowed so stripping continues.
                        try { _onMeta(StreamPlaylists.Decode(_meta).TrimEnd('\0')); } catch { }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Three version parts, or "5" when the assembly has no version.
    /// </summary>
    static string UserAgent => "ExplorerNative/" + (typeof(RadioStream).Assembly.GetName().Version?.ToString(3) ?? "5") + " (Windows)";

    // Its own socket, kept where Dispose can close it while it is still
    // connecting.
    private Response HttpGet(Uri uri, bool icy)
    {
        // Redirects are followed by hand, up to eight of them.
        for (int hop = 0; hop < 8; hop++)
        {
            // Checked on each hop, so Dispose stops a chain of redirects.
            if (Disposed) throw new OperationCanceledException();
            // The receive timeout makes a silent station throw instead of blocking forever.
            var socket = new Sockets.Socket(Sockets.SocketType.Stream, Sockets.ProtocolType.Tcp)
            {
                NoDelay = true,
                ReceiveTimeout = StallMilliseconds,
                SendTimeout = 15000
            };
            // Published before connecting, so Dispose can close the socket while the connect is
            // still under way.
            lock (_gate) _socket = socket;
            System.IO.Stream stream;
            try
            {
                // The linked token is cancelled either by Dispose or after fifteen seconds.
                using (var dialLimit = CancellationTokenSource.CreateLinkedTokenSource(_cancel.Token))
                {
                    // Connecting is given fifteen seconds.
                    dialLimit.CancelAfter(15000);
                    socket.ConnectAsync(uri.DnsSafeHost, uri.Port, dialLimit.Token).AsTask().GetAwaiter().GetResult();
                }
                // ownsSocket means disposing the stream, and so the Response, also closes the
                // socket.
                stream = new Sockets.NetworkStream(socket, ownsSocket: true) { ReadTimeout = StallMilliseconds };
                if (uri.Scheme == Uri.UriSchemeHttps)
                {
                    var ssl = new System.Net.Security.SslStream(stream, false) { ReadTimeout = StallMilliseconds };
                    // IdnHost supplies the name the certificate is checked against; a failure
                    // surfaces as an AuthenticationException for Plain.
                    ssl.AuthenticateAsClient(uri.IdnHost);
                    stream = ssl;
                }
            }
            catch { socket.Dispose(); throw; }

            // The port goes into the Host header only when it is not the scheme's default.
            string host = uri.IsDefaultPort ? uri.IdnHost : $"{uri.IdnHost}:{uri.Port}";
            // HTTP/1.0 with Connection: close, so the body ends when the station closes the
            // connection. Icy-MetaData: 1 asks the station to interleave titles and send
            // icy-metaint.
            var request = $"GET {uri.PathAndQuery} HTTP/1.0\r\nHost: {host}\r\nUser-Agent: {UserAgent}\r\nAccept: */*\r\n" +
                (icy ? "Icy-MetaData: 1\r\n" : "") + "Connection: close\r\n\r\n";
            var response = new Response(stream, uri);
            try
            {
                var bytes = System.Text.Encoding.ASCII.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
                response.ReadHeaders();
            }
            catch { response.Dispose(); throw; }

            // A relative Location is resolved against the current address. A redirect status
            // without a Location header falls through to the status check below and throws. Eight
            // hops are tried before giving up.
            if (response.Status is 301 or 302 or 303 or 307 or 308 &&
                response.Header("location") is { } location)
            {
                response.Dispose();
                uri = new Uri(uri, location);
                continue;
            }

            // 206 is accepted along with 200, so a partial-content answer still plays.
            if (response.Status is not (200 or 206))
            {
                var status = response.Status;
                var reason = response.Reason;
                response.Dispose();
                // A refusal or a station that isn't there ends the stream rather
                // than being tried again.
                if (status is 401 or 403 or 404 or 410)
                    throw new StreamGone(new HttpStatusException(status, reason).Message);
                throw new HttpStatusException(status, reason);
            }
            return response;
        }
        throw new StreamGone("the station kept sending it somewhere else");
    }

    /// <summary>
    /// Fetches a whole response into memory through the shared HttpClient, which follows redirects
    /// itself; final is the address actually answered.
    /// </summary>
    private byte[] Get(Uri uri, out Uri final, (long Length, long Start)? range = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
        // The range end is inclusive. Example: Length 1000 and Start 500 give bytes 500 through
        // 1499.
        if (range is { } r) request.Headers.Range = new RangeHeaderValue(r.Start, r.Start + r.Length - 1);
        using var response = Http.Send(request, HttpCompletionOption.ResponseHeadersRead, _cancel.Token);
        int status = (int)response.StatusCode;
        if (!response.IsSuccessStatusCode)
        {
            if (status is 401 or 403 or 404 or 410)
                throw new StreamGone(new HttpStatusException(status, response.ReasonPhrase ?? "").Message);
            throw new HttpStatusException(status, response.ReasonPhrase ?? "");
        }
        final = response.RequestMessage?.RequestUri ?? uri;
        using var stream = response.Content.ReadAsStream(_cancel.Token);
        var result = new MemoryStream();
        var buffer = new byte[64 * 1024];
        while (true)
        {
            // Each read gets a fresh StallMilliseconds limit, so a slow but steady body is never
            // cut off, while a silent one is.
            using var stall = CancellationTokenSource.CreateLinkedTokenSource(_cancel.Token);
            stall.CancelAfter(StallMilliseconds);
            int n;
            // A timeout not caused by Dispose becomes an IOException, so Run retries. A
            // cancellation from Dispose stays an OperationCanceledException.
            try { n = stream.ReadAsync(buffer, stall.Token).AsTask().GetAwaiter().GetResult(); }
            catch (OperationCanceledException) when (!_cancel.IsCancellationRequested)
            { throw new IOException("the station stopped sending part way through"); }
            if (n <= 0) break;
            result.Write(buffer, 0, n);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Used for the HLS variant and media playlists; final gives the base for their relative
    /// addresses.
    /// </summary>
    private string GetText(Uri uri, out Uri final) => StreamPlaylists.Decode(Get(uri, out final));

    // Takes the attributes out of an HLS tag: KEY="value",KEY2=2
    internal static Dictionary<string, string> Attributes(string line)
    {
        // Example: "#EXT-X-KEY:METHOD=AES-128,URI=\"k.bin\"" gives METHOD AES-128 and URI k.bin.
        // The quoted alternative is tried first, so a quoted value may contain commas. Keys are
        // matched without regard to case. A line without a colon gives an empty dictionary.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var colon = line.IndexOf(':');
        if (colon < 0) return result;
        foreach (Match m in Regex.Matches(line[(colon + 1)..], @"([A-Z0-9-]+)=(""[^""]*""|[^,]*)", RegexOptions.IgnoreCase))
            result[m.Groups[1].Value] = m.Groups[2].Value.Trim('"');
        return result;
    }

    private static Uri Resolve(Uri? baseUri, string text)
    {
        // Absolute http and https addresses are used as they are; anything else is taken as
        // relative to the base.
        if (Uri.TryCreate(text, UriKind.Absolute, out var absolute) &&
            absolute.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return absolute;
        if (baseUri == null) throw new StreamGone("the HLS playlist uses addresses that only work from where it was downloaded");
        return new Uri(baseUri, text);
    }

    // Of a master playlist's streams, the highest-quality audio-only one, or the
    // smallest stream of all if there isn't one.
    internal static Uri ChooseVariant(string text, Uri baseUri)
    {
        var variants = new List<Variant>();
        var renditions = new List<Rendition>();
        // Carriage returns are removed, so CRLF and LF playlists split alike.
        var lines = text.Replace("\r", "").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.StartsWith("#EXT-X-MEDIA:", StringComparison.OrdinalIgnoreCase))
            {
                var a = Attributes(line);
                // Only audio renditions that have their own URI are collected.
                if (a.TryGetValue("TYPE", out var type) && type.Equals("AUDIO", StringComparison.OrdinalIgnoreCase) &&
                    a.TryGetValue("URI", out var uri) && uri.Length > 0)
                    renditions.Add(new Rendition(a.GetValueOrDefault("GROUP-ID", ""),
                        a.GetValueOrDefault("DEFAULT", "").Equals("YES", StringComparison.OrdinalIgnoreCase),
                        Resolve(baseUri, uri)));
            }
            else if (line.StartsWith("#EXT-X-STREAM-INF:", StringComparison.OrdinalIgnoreCase))
            {
                var a = Attributes(line);
                // The stream's address is the next line that is neither blank nor a tag. i = j
                // then stops that address being read as a tag.
                int j = i + 1;
                while (j < lines.Length && (lines[j].Trim().Length == 0 || lines[j].TrimStart().StartsWith('#'))) j++;
                // A stream tag with no address after it ends the scan; earlier streams are still
                // used.
                if (j >= lines.Length) break;
                // A missing or unparseable bandwidth counts as 0.
                long.TryParse(a.GetValueOrDefault("BANDWIDTH", "0"), out var bandwidth);
                var codecs = a.GetValueOrDefault("CODECS");
                // Example: CODECS="mp4a.40.2" with no RESOLUTION counts as audio only.
                // "avc1.4d401f,mp4a.40.2" counts as video.
                bool video = a.ContainsKey("RESOLUTION") ||
                    codecs is not null && Regex.IsMatch(codecs, "avc|hvc|hev|vp0|vp9|av01|dvh", RegexOptions.IgnoreCase);
                variants.Add(new Variant(bandwidth, codecs, a.GetValueOrDefault("AUDIO"), video, Resolve(baseUri, lines[j].Trim())));
                i = j;
            }
        }
        if (variants.Count == 0) throw new StreamGone("the HLS playlist lists no streams");
        var audio = variants.Where(v => !v.HasVideo).ToList();
        // Among audio-only streams, the one with the highest bandwidth is chosen.
        if (audio.Count > 0) return audio.OrderByDescending(v => v.Bandwidth).First().Uri;
        var smallest = variants.OrderBy(v => v.Bandwidth).First();
        // With only video streams, the separate audio of the smallest one is preferred: its AUDIO
        // group's renditions, or every rendition when it names no group. A rendition marked
        // DEFAULT=YES wins, and otherwise the first one.
        var renditionsOfIt = renditions.Where(r => smallest.Audio == null || r.Group == smallest.Audio).ToList();
        if (renditionsOfIt.Count > 0) return (renditionsOfIt.FirstOrDefault(r => r.Default) ?? renditionsOfIt[0]).Uri;
        // With no rendition to pick, the smallest stream is played as it is.
        return smallest.Uri;
    }

    // A master playlist's streams and its separate audio renditions.
    internal sealed record Variant(long Bandwidth, string? Codecs, string? Audio, bool HasVideo, Uri Uri);
    /// <summary>
    /// One #EXT-X-MEDIA audio entry: its group, whether it is the default, and its address.
    /// </summary>
    internal sealed record Rendition(string Group, bool Default, Uri Uri);

    // A media playlist: the segments a station currently has, with their place
    // in the sequence, and the copy protection a segment carries.
    internal sealed record Segment(long Sequence, Uri Uri, string? KeyMethod, Uri? KeyUri, byte[]? Iv, Uri? Map, (long Length, long Start)? Range);

    /// <summary>
    /// TargetDuration sets the refresh wait in RunHls. EndList marks a list that will not grow.
    /// </summary>
    internal sealed record MediaPlaylist(double TargetDuration, bool EndList, List<Segment> Segments);

    /// <summary>
    /// Key and map tags apply to every later segment until replaced, while a byte range applies
    /// only to the next one. Sequences count up from MEDIA-SEQUENCE: with 100 and three addresses,
    /// they are 100, 101 and 102.
    /// </summary>
    internal static MediaPlaylist ParseMedia(string text, Uri baseUri)
    {
        // Both prefixes below are 22 characters long, which the slices rely on. A failed TryParse
        // writes 0, so target falls back to 6 at the end.
        double target = 6;
        long sequence = 0;
        bool end = false;
        string? keyMethod = null;
        Uri? keyUri = null;
        Uri? map = null;
        byte[]? iv = null;
        (long Length, long Start)? range = null;
        long byteAt = 0;
        var segments = new List<Segment>();
        int index = 0;
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith("#EXT-X-TARGETDURATION:", StringComparison.OrdinalIgnoreCase))
                double.TryParse(line[22..], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out target);
            else if (line.StartsWith("#EXT-X-MEDIA-SEQUENCE:", StringComparison.OrdinalIgnoreCase))
                long.TryParse(line[22..], out sequence);
            else if (line.StartsWith("#EXT-X-ENDLIST", StringComparison.OrdinalIgnoreCase))
                end = true;
            else if (line.StartsWith("#EXT-X-KEY:", StringComparison.OrdinalIgnoreCase))
            {
                var a = Attributes(line);
                keyMethod = a.GetValueOrDefault("METHOD", "NONE").ToUpperInvariant();
                // METHOD=NONE turns encryption off for the following segments.
                if (keyMethod == "NONE") { keyMethod = null; keyUri = null; iv = null; }
                else
                {
                    keyUri = a.TryGetValue("URI", out var u) ? Resolve(baseUri, u) : null;
                    // Without an IV, the segment's sequence number is used later through
                    // SequenceIv.
                    iv = a.TryGetValue("IV", out var s) ? ParseIv(s) : null;
                }
            }
            else if (line.StartsWith("#EXT-X-MAP:", StringComparison.OrdinalIgnoreCase))
                map = Attributes(line).TryGetValue("URI", out var uri) ? Resolve(baseUri, uri) : null;
            else if (line.StartsWith("#EXT-X-BYTERANGE:", StringComparison.OrdinalIgnoreCase))
            {
                // The prefix is 17 characters long. "#EXT-X-BYTERANGE:1000@0" followed by
                // "#EXT-X-BYTERANGE:500" makes the second range start at 1000, where the first one
                // ended.
                var parts = line[17..].Split('@');
                if (long.TryParse(parts[0], out var length))
                {
                    var start = parts.Length > 1 && long.TryParse(parts[1], out var s) ? s : byteAt;
                    range = (length, start);
                    byteAt = start + length;
                }
            }
            else if (!line.StartsWith('#'))
            {
                // The tag state in effect at this line is captured in the segment.
                segments.Add(new Segment(sequence + index, Resolve(baseUri, line), keyMethod, keyUri,
                    iv, map, range));
                index++;
                // A byte range covers only the segment that follows it.
                range = null;
            }
        }
        // A target duration of zero or less becomes 6 seconds.
        return new MediaPlaylist(target > 0 ? target : 6, end, segments);
    }

    private static byte[]? ParseIv(string hex)
    {
        // Example: "0x1" is padded to 32 hex digits and becomes fifteen zero bytes followed by 01.
        // Invalid hex, or more than 32 digits, gives null.
        hex = hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? hex[2..] : hex;
        try
        {
            var bytes = Convert.FromHexString(hex.PadLeft(32, '0'));
            return bytes.Length == 16 ? bytes : null;
        }
        catch { return null; }
    }

    // Plays an HLS stream: asks the server for the most recent segments on every
    // pass and takes only the ones not already played.
    private void RunHls(Uri? baseUri, string text)
    {
        // A master playlist is replaced by the chosen variant. When played from a file, baseUri is
        // null here, and Resolve then accepts only absolute addresses.
        if (text.Contains("#EXT-X-STREAM-INF", StringComparison.OrdinalIgnoreCase))
        {
            var wanted = ChooseVariant(text, baseUri!);
            text = GetText(wanted, out var resolved);
            baseUri = resolved;
        }

        // The address the media playlist came from, used for every refresh; it is null for a media
        // playlist read from a file.
        var address = baseUri;
        var place = address is null ? "" : address.Host + address.AbsolutePath;
        // Reconnecting to the same playlist keeps _hlsLast and so skips segments already played;
        // another playlist starts afresh.
        if (place != _hlsPlace) { _hlsPlace = place; _hlsLast = -1; }
        long last = _hlsLast;
        bool first = last < 0;
        int noNew = 0;
        // Keys are cached by address for this call. The demultiplexer and the MP4 reader keep
        // their state across segments, since packets and fragments can span segment boundaries.
        var keys = new Dictionary<Uri, byte[]>();
        Uri? shownMap = null;
        var demux = new TsAudio();
        Fmp4Audio? fmp4 = null;

        while (!Disposed)
        {
            var media = ParseMedia(text, baseUri!);
            // An ended list with no segments finishes the stream.
            if (media.Segments.Count == 0 && media.EndList) { _finished = true; return; }

            int from = 0;
            if (first)
            {
                // A live station is joined three segments from its newest, a
                // finished one from its start.
                from = media.EndList ? 0 : Math.Max(0, media.Segments.Count - 3);
                first = false;
            }
            // A station that started numbering again is followed from where its
            // list now begins.
            if (media.Segments.Count > 0 && media.Segments[^1].Sequence < last - media.Segments.Count)
                last = _hlsLast = media.Segments[0].Sequence - 1;
            bool gotNew = false;
            for (var index = from; index < media.Segments.Count && !Disposed; index++)
            {
                var segment = media.Segments[index];
                // Segments already pushed, in this pass or before a reconnect, are skipped.
                if (segment.Sequence <= last) continue;

                long waitStarted = Environment.TickCount64;
                WaitForRoom();
                // With a 6-second target this limit is 18000 ms. After such a long wait, the
                // segments still queued may have left the server's list.
                if (!media.EndList && Environment.TickCount64 - waitStarted > Math.Max(media.TargetDuration, 6) * 3000.0)
                    break; // It has fallen behind where it was; ask again.

                if (segment.KeyMethod is not null)
                {
                    // Only AES-128 with a key address is decrypted; any other method ends Run
                    // through StreamGone.
                    if (segment.KeyMethod != "AES-128" || segment.KeyUri is null)
                        throw new StreamGone("the stream is copy protected, so it can't be played here");
                }

                byte[] bytes;
                byte[]? key = null;
                Uri got;
                try
                {
                    // A key is fetched once per key address and then reused from the cache.
                    bytes = Get(segment.Uri, out got, segment.Range);
                    if (segment.KeyMethod is not null && segment.KeyUri is not null &&
                        !keys.TryGetValue(segment.KeyUri, out key))
                        keys[segment.KeyUri] = key = Get(segment.KeyUri, out got);
                    noNew = 0;
                }
                catch (StreamGone) when (!media.EndList && ++noNew <= GoneSegmentsMost)
                {
                    // It has rotated off the playlist between the two requests.
                    last = _hlsLast = segment.Sequence;
                    continue;
                }

                if (segment.KeyMethod is not null && key is not null)
                {
                    // AES-128 in CBC mode with PKCS7 padding, as the HLS encryption method uses.
                    var segIv = segment.Iv ?? SequenceIv(segment.Sequence);
                    using var aes = System.Security.Cryptography.Aes.Create();
                    aes.Key = key;
                    bytes = aes.DecryptCbc(bytes, segIv, System.Security.Cryptography.PaddingMode.PKCS7);
                }

                // A new initialisation section replaces the MP4 reader. Once one exists, every
                // later segment goes through it.
                if (segment.Map is not null && segment.Map != shownMap)
                {
                    fmp4 = new Fmp4Audio(Get(segment.Map, out got));
                    if (fmp4.Kind is not (SoundKind.Mp3 or SoundKind.Aac))
                        throw Unplayable("its sound is in a format this player can't decode");
                    SetKind(fmp4.Kind);
                    shownMap = segment.Map;
                }

                if (fmp4 is not null)
                {
                    using var soundOut = new MemoryStream();
                    fmp4.Feed(bytes, soundOut);
                    Push(soundOut.GetBuffer().AsSpan(0, (int)soundOut.Length));
                }
                else FeedSegment(demux, bytes);
                // Recorded only after the push, so a segment that failed part way is fetched again
                // on reconnect.
                last = _hlsLast = segment.Sequence;
                gotNew = true;
            }

            // An ended list finishes once all its segments have been pushed.
            if (media.EndList) { _finished = true; return; }

            // Nothing new: ask again after half a segment rather than a whole one.
            var wait = gotNew ? media.TargetDuration : media.TargetDuration / 2;
            // Returns when Dispose cancels; Run then sees Disposed.
            if (_cancel.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(Math.Clamp(wait, 1, 30)))) return;

            // The playlist is asked for again at the address it was first
            // fetched from.
            if (address is null) throw new StreamGone("the HLS playlist uses addresses that only work from where it was downloaded");
            // The base follows any redirect on this fetch.
            text = GetText(address, out var newBase);
            baseUri = newBase;
        }
    }

    // When no initialisation vector is given, the segment's sequence number
    // is used as one.
    private static byte[] SequenceIv(long sequence)
    {
        // The sequence number goes big-endian into the last eight bytes. Example: sequence 258
        // ends the IV with 01 02, and every other byte is zero.
        var iv = new byte[16];
        for (int i = 0; i < 8; i++) iv[15 - i] = (byte)(sequence >> (8 * i));
        return iv;
    }

    // One segment's bytes go to the demultiplexer if it's a transport stream.
    private void FeedSegment(TsAudio demux, byte[] bytes)
    {
        // A transport stream segment goes to the shared demultiplexer, which keeps partial packets
        // between segments.
        if (IsTs(bytes)) { FeedTs(demux, bytes); return; }
        // Any other segment may start with ID3 tags, which are skipped.
        int skip = SkipId3(bytes);
        var data = bytes.AsSpan(skip);
        // Once the kind is known, later segments are not sniffed again.
        if (_kind != SoundKind.Unknown) { Push(data); return; }
        var seen = Sniff(data);
        // Unknown bytes after the tags are final: the station is marked unplayable.
        if (seen == SoundKind.Unknown)
            throw Unplayable("its segments aren't a kind of sound this player knows");
        SetKind(seen);
        Push(data);
    }

    internal static int SkipId3(ReadOnlySpan<byte> bytes)
    {
        int skip = 0;
        // Back-to-back tags are all skipped; at least ten bytes are needed to read a header.
        while (bytes.Length - skip >= 10 && bytes[skip] == 'I' && bytes[skip + 1] == 'D' && bytes[skip + 2] == '3')
        {
            // The size is four seven-bit bytes.
            int size = ((bytes[skip + 6] & 127) << 21) | ((bytes[skip + 7] & 127) << 14) |
                ((bytes[skip + 8] & 127) << 7) | (bytes[skip + 9] & 127);
            // The footer flag adds ten more bytes. Example: size bytes 00 00 02 01 give (2 << 7) |
            // 1 = 257, so 267 bytes are skipped without a footer.
            bool footer = (bytes[skip + 5] & 16) != 0;
            skip += 10 + size + (footer ? 10 : 0);
        }
        // A size that runs past the end is clamped, leaving nothing to push.
        return Math.Min(skip, bytes.Length);
    }

    // ── MPEG transport streams ────────────────────────────────────────────

    // One TS packet at a time, keeping whatever stopped halfway through one
    // packet for the next buffer. Segments aren't a whole number of packets.
    internal sealed class TsAudio
    {
        /// <summary>
        /// Unknown until a program map lists a usable audio stream, and Unsupported when it lists
        /// only undecodable ones.
        /// </summary>
        public SoundKind Kind { get; private set; }

        /// <summary>
        /// Holds the first part of a packet cut off at the end of the previous buffer.
        /// </summary>
        private readonly byte[] _partial = new byte[188];
        private int _partialCount;
        /// <summary>
        /// The program map's PID, found in the PAT, and the audio PID, found in the program map; -1
        /// until known.
        /// </summary>
        private int _pmtPid = -1;
        private int _audioPid = -1;
        /// <summary>
        /// True once a valid PES header has been seen on the audio PID; later packets' payloads are
        /// then sound.
        /// </summary>
        private bool _inPes;

        public void Feed(ReadOnlySpan<byte> data, Stream output)
        {
            int offset = 0;
            // Whatever was left over from before comes first.
            if (_partialCount > 0)
            {
                // Example: 100 bytes were left over, so 88 are taken to complete the packet. If
                // fewer arrive, the packet stays partial.
                int take = Math.Min(188 - _partialCount, data.Length);
                data[..take].CopyTo(_partial.AsSpan(_partialCount));
                _partialCount += take;
                offset = take;
                if (_partialCount < 188) return;
                Packet(_partial, output);
                _partialCount = 0;
            }
            while (offset < data.Length)
            {
                // Resynchronises by finding the next 0x47 rather than trusting a
                // packet boundary that may already be wrong.
                if (data[offset] != 0x47) { offset++; continue; }
                if (data.Length - offset < 188)
                {
                    // A packet cut off at the end is kept and completed by the next call.
                    data[offset..].CopyTo(_partial);
                    _partialCount = data.Length - offset;
                    return;
                }
                Packet(data.Slice(offset, 188), output);
                offset += 188;
            }
        }

        private void Packet(ReadOnlySpan<byte> p, Stream output)
        {
            // The 13-bit PID, the payload-unit-start flag and the adaptation field control, at
            // their standard places in the 4-byte header.
            int pid = ((p[1] & 0x1F) << 8) | p[2];
            bool start = (p[1] & 0x40) != 0;
            int adaptation = (p[3] >> 4) & 3;
            if (adaptation is 0 or 2) return; // No payload.
            int at = 4;
            // An adaptation field is skipped using its length byte.
            if (adaptation == 3) at += 1 + p[4];
            if (at >= 188) return;

            // PID 0 carries the PAT; only packets that start a section are read.
            if (pid == 0 && start) { ReadPat(p[at..]); return; }
            if (pid == _pmtPid && start) { ReadPmt(p[at..]); return; }
            // Nothing is written until the program map has named the audio PID.
            if (pid != _audioPid || _audioPid < 0) return;

            if (start)
            {
                var pes = p[at..];
                // A PES packet starts 00 00 01; its header is skipped.
                if (pes.Length < 9 || pes[0] != 0 || pes[1] != 0 || pes[2] != 1)
                { _inPes = false; return; }
                // Nine fixed bytes, and the header data length held in byte 8, make up the skipped
                // PES header.
                at += 9 + pes[8];
                _inPes = true;
                if (at >= 188) return;
            }
            // The rest of the packet is written as sound; a continuation packet is written from
            // its payload start.
            if (_inPes) output.Write(p[at..]);
        }

        private void ReadPat(ReadOnlySpan<byte> s)
        {
            // The pointer field's length must fit inside the payload.
            if (s.Length < 1 || 1 + s[0] > s.Length) return;
            s = s[(1 + s[0])..]; // A pointer field for a section that started earlier.
            if (s.Length < 8) return;
            int section = ((s[1] & 0x0F) << 8) | s[2];
            // The section length counts from after its own field and includes the 4-byte CRC,
            // which is left out here.
            int end = Math.Min(s.Length, 3 + section - 4);
            // Entries of 4 bytes follow the 8-byte section header, each a program number and its
            // map PID.
            for (int at = 8; at + 4 <= end; at += 4)
            {
                int program = (s[at] << 8) | s[at + 1];
                if (program == 0) continue; // The network information table's.
                // The first real program's map is used, and the others are ignored.
                _pmtPid = ((s[at + 2] & 0x1F) << 8) | s[at + 3];
                return;
            }
        }

        private void ReadPmt(ReadOnlySpan<byte> s)
        {
            if (s.Length < 1 || 1 + s[0] > s.Length) return;
            s = s[(1 + s[0])..];
            // A 12-byte fixed header must be present, ending with the program info length.
            if (s.Length < 12) return;
            int section = ((s[1] & 0x0F) << 8) | s[2];
            int end = Math.Min(s.Length, 3 + section - 4);
            int programInfo = ((s[10] & 0x0F) << 8) | s[11];
            bool audioSeen = false;
            // Each stream entry has 5 bytes plus its own info length, which is skipped to reach
            // the next entry.
            for (int at = 12 + programInfo; at + 5 <= end;)
            {
                int type = s[at];
                int pid = ((s[at + 1] & 0x1F) << 8) | s[at + 2];
                int infoLength = ((s[at + 3] & 0x0F) << 8) | s[at + 4];
                var kind =
                    type is 0x03 or 0x04 ? SoundKind.Mp3 :
                    type == 0x0F ? SoundKind.Aac :
                    SoundKind.Unknown;
                if (kind != SoundKind.Unknown)
                {
                    // Moving to another audio PID drops any half-read PES from the old one.
                    if (_audioPid != pid) _inPes = false;
                    _audioPid = pid;
                    Kind = kind;
                    // The first MP3 or AAC stream in the map is the one played.
                    return;
                }
                if (type is 0x11 or 0x81 or 0x87) // Sound this player can't decode.
                    audioSeen = true;
                at = at + 5 + infoLength;
            }
            // Unsupported is set only when no audio PID was ever chosen and the map lists audio of
            // a kind that cannot be decoded.
            if (_audioPid < 0 && audioSeen) Kind = SoundKind.Unsupported;
        }
    }
}
