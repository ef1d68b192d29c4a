using System.Buffers;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace ExplorerNative;

/// <summary>One thing in Drive, as much of it as the listing carries.</summary>
internal sealed record DriveFound(
    string Id,
    string Name,
    string MimeType,
    long Size,
    DateTime Modified,
    string ParentId)
{
    public bool IsFolder => MimeType == "application/vnd.google-apps.folder";
    /// <summary>
    /// Every other Drive-native type counts as a document; a folder does not.
    /// </summary>
    public bool IsGoogleDocument => MimeType.StartsWith("application/vnd.google-apps.", StringComparison.Ordinal)
        && !IsFolder;
}

/// <summary>
/// Sends written bytes to Google Drive as they are written, without reading them back.
///
/// Bytes are collected into pieces that a background thread hands to the uploader, through a
/// small queue, so the writer waits only when the upload cannot keep up.  The last piece is held
/// until Complete, where it is sent with the file's true total.
///
/// The first HeadBytes of the file are remembered, so they can be read back and so a rewrite of
/// them with the same bytes costs nothing.  Other rewrites of what has already gone out are kept
/// in Late, up to LateMost bytes, to be sent afterwards.
///
/// Once the upload fails, the next write or Complete throws, and the pieces still queued are not
/// sent.
/// </summary>
internal sealed class SpoolStream : Stream
{
    /// <summary>
    /// total is null for every piece but the last, which carries the file's length.
    /// </summary>
    public delegate void Sender(long offset, byte[] buffer, int count, long? total);

    internal const int PieceBytes = 8 * 1024 * 1024;
    internal const int HeadBytes = 1024 * 1024;

    /// <summary>How many bytes of one file may be rewritten after they had been sent.</summary>
    internal const long LateMost = 64 * 1024 * 1024;

    private readonly Sender _send;
    private readonly IncrementalHash _md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);

    private readonly byte[] _head = new byte[HeadBytes];
    private byte[] _tail;
    private int _tailLength;
    /// <summary>
    /// Everything below _frozen has been handed away; the tail holds the bytes from _frozen on.
    /// </summary>
    private long _frozen;                 // at which a frozen block goes, in order
    private long _position;
    private long _length;

    private readonly int _piece;
    private readonly CancellationToken _token;
    private readonly object _gate = new();
    private readonly BlockingCollection<(long Offset, byte[] Buffer, int Count)> _queue;
    private readonly Thread _uploader;

    // What was written after its block had already been handed to the uploader, kept to be sent
    // afterwards.
    public IReadOnlyList<(long Offset, byte[] Data)> Late => _late;
    private readonly List<(long, byte[])> _late = [];
    private long _lateBytes;

    // The uploader's failure, thrown to whoever is writing at the next write or at Complete.
    private volatile Exception _failed;
    private bool _completed;
    private bool _stopped;
    private string _md5Hex;
    private long _sent;

    public SpoolStream(Sender send, CancellationToken token,
        int pieceBytes = PieceBytes, int queued = 3)
    {
        _send = send;
        _token = token;
        _piece = pieceBytes;
        _tail = new byte[Math.Min(pieceBytes, HeadBytes)];

        // At most this many pieces wait to be sent, each ArrayPool-rented: the thread doing the
        // writing waits for room only when the link cannot keep up.
        _queue = new BlockingCollection<(long, byte[], int)>(Math.Max(1, queued));
        // A background thread does not keep the process alive if Complete is never reached.
        _uploader = new Thread(Upload) { IsBackground = true, Name = "Drive spool" };
        _uploader.Start();
    }

    /// <summary>The checksum of what was sent, once Complete has run: Google Drive needs one
    /// per file, so it is worked out as the bytes go rather than by reading them again.</summary>
    public string Md5Hex => _md5Hex ?? "";

    /// <summary>How much has actually been uploaded so far, as opposed to how much was
    /// written.</summary>
    public long Sent => Interlocked.Read(ref _sent);

    public override bool CanRead => true;
    public override bool CanSeek => true;
    public override bool CanWrite => true;

    public override long Length { get { lock (_gate) return _length; } }

    public override long Position
    {
        get { lock (_gate) return _position; }
        set { lock (_gate) _position = Math.Max(0, value); }
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        lock (_gate)
        {
            long at = origin switch
            {
                SeekOrigin.Current => _position,
                SeekOrigin.End => _length,
                _ => 0L,
            };
            _position = Math.Max(0, at + offset);
            return _position;
        }
    }

    public override void SetLength(long value) { }
    public override void Flush() { }

    private void ThrowIfFailed()
    {
        var failed = _failed;
        if (failed != null) throw new IOException("sending it to Google Drive failed: " + failed.Message, failed);
        // A failed upload is reported ahead of a cancellation.
        _token.ThrowIfCancellationRequested();
    }

    public override void Write(byte[] buffer, int offset, int count)
        => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> data)
    {
        lock (_gate)
        {
            if (_completed) throw new ObjectDisposedException(nameof(SpoolStream));
            ThrowIfFailed();
            while (data.Length > 0)
            {
                int take;
                if (_position < _frozen)
                {
                    // What was already handed away is rewritten: kept as a late change.
                    take = (int)Math.Min(data.Length, _frozen - _position);
                    WriteLate(_position, data[..take]);
                }
                else
                {
                    // Writes do not all go where the end of what was written is, because seeking
                    // and writing beyond it is legal; one more than a piece past it is refused.
                    long at = _position - _frozen;
                    // Measured from _frozen: with 8 MB pieces and 3 MB in the tail, writes
                    // starting up to 11 MB past _frozen are taken.
                    if (at > _tailLength + _piece)
                        throw new NotSupportedException("a write far past the end of the file");

                    // At most 4 MB at a time.
                    take = (int)Math.Min(data.Length, 4L * 1024 * 1024);

                    int need = (int)at + take;
                    // The tail at least doubles, up to three pieces, but always reaches what this
                    // write needs: 1 MB needing 1.5 MB becomes 2 MB.
                    if (need > _tail.Length)
                        Array.Resize(ref _tail, Math.Max(need, (int)Math.Min((long)_tail.Length * 2, 3L * _piece)));

                    // A seek past the end left holes: they are zeros in what is sent.
                    if (at > _tailLength) Array.Clear(_tail, _tailLength, (int)(at - _tailLength));

                    data[..take].CopyTo(_tail.AsSpan((int)at));
                    // A rewrite inside the tail leaves its length as it was.
                    _tailLength = Math.Max(_tailLength, need);
                    KeepHead(_position, data[..take]);
                }
                _position += take;
                _length = Math.Max(_length, _position);
                data = data[take..];

                // Ships a piece once two are held, keeping the newest back.
                while (_tailLength >= 2L * _piece) Ship();
            }
        }
    }

    /// <summary>Remembers the head's bytes as they pass: the file's first HeadBytes only.</summary>
    private void KeepHead(long at, ReadOnlySpan<byte> data)
    {
        if (at >= HeadBytes) return;
        int count = (int)Math.Min(data.Length, (long)HeadBytes - at);
        data[..count].CopyTo(_head.AsSpan((int)at));
    }

    /// <summary>What was written after its block had gone out.  A rewrite within the head with the
    /// bytes it already had is ignored; anything else is kept, up to LateMost bytes.</summary>
    private void WriteLate(long at, ReadOnlySpan<byte> data)
    {
        // The head only counts when the whole rewrite lies within it.
        if (at + data.Length <= HeadBytes &&
            _head.AsSpan((int)at, data.Length).SequenceEqual(data))
            return;
        // The budget counts every late byte, including ones that are later rewritten again.
        _lateBytes += data.Length;
        if (_lateBytes > LateMost)
            throw new NotSupportedException("too much of the file was rewritten after it had been sent");
        // Copied, since the span belongs to the caller.
        _late.Add((at, data.ToArray()));

        // The head follows what was written last.
        KeepHead(at, data);
    }

    /// <summary>
    /// Hands the front piece of the tail to the uploader.  Its bytes are copied into a rented
    /// buffer and the offset it is filed under is fixed here, so order survives the queue.  While
    /// the queue is full this waits, giving up once the upload has failed or was cancelled.
    /// </summary>
    private void Ship()
    {
        // Callers ship only while more than one piece is held, so every piece queued is exactly
        // _piece bytes and the last block is never empty.
        int count = Math.Min(_piece, _tailLength);
        var buffer = ArrayPool<byte>.Shared.Rent(count);
        Buffer.BlockCopy(_tail, 0, buffer, 0, count);
        // What is left of the tail moves to the front of the store.
        Buffer.BlockCopy(_tail, count, _tail, 0, _tailLength - count);
        _tailLength -= count;
        // Offsets are fixed here, under the lock, so pieces queue in file order.
        long at = _frozen;
        _frozen += count;
        // The wait is cut into 250 ms tries so that a failure or a cancellation ends it.
        do ThrowIfFailed();
        while (!_queue.TryAdd((at, buffer, count), 250));
    }

    private void Upload()
    {
        try
        {
            foreach (var (at, buffer, count) in _queue.GetConsumingEnumerable())
            {
                try
                {
                    // Once the upload has failed or the stream was disposed, the pieces still
                    // queued are only given back.
                    if (_failed != null || _stopped) continue;
                    // Hashed in queue order, which is file order, so the checksum covers every
                    // piece that goes out.
                    _md5.AppendData(buffer, 0, count);
                    _send(at, buffer, count, null);
                    Interlocked.Add(ref _sent, count);
                }
                catch (Exception ex)
                {
                    // The loop keeps draining after a failure, so buffers go back to the pool and
                    // a Ship waiting for room is freed.
                    _failed = ex;
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                }
            }
        }
        catch (Exception ex)
        {
            // A queue that could not be read is as fatal as an upload that could not be written.
            _failed ??= ex;
        }
    }

    /// <summary>
    /// Sends what is left, the last block going with the file's true total: Google Drive treats
    /// a block sent with a total as the end of the file.  Returns once everything has been sent.
    /// </summary>
    public void Complete()
    {
        lock (_gate)
        {
            if (_completed) return;
            ThrowIfFailed();

            // Whole pieces go ahead of the last block, so only that one carries the total.
            while (_tailLength > _piece) Ship();
            // Set under the lock so any later Write throws.
            _completed = true;
        }
        // Outside the lock: Join can wait on a send, and Length or Position callers are not held
        // up meanwhile.
        _queue.CompleteAdding();
        _uploader.Join();      // whatever was already uploading ends before the last block is sent
        ThrowIfFailed();
        if (_length <= 0 || _tailLength <= 0) throw new IOException("nothing was written for it");

        _md5.AppendData(_tail, 0, _tailLength);
        _md5Hex = Convert.ToHexString(_md5.GetHashAndReset());
        // Sent from this thread only after the uploader has ended, so the last block never
        // overlaps a piece in flight.
        _send(_frozen, _tail, _tailLength, _length);
        Interlocked.Add(ref _sent, _tailLength);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        lock (_gate)
        {
            if (_position >= _length || count <= 0) return 0;
            int take;
            if (_position >= _frozen)
            {
                take = (int)Math.Min(count, _frozen + _tailLength - _position);
                if (take <= 0) return 0;
                Buffer.BlockCopy(_tail, (int)(_position - _frozen), buffer, offset, take);
            }
            else if (_position < HeadBytes)
            {
                // Below _frozen only the head can be read, and only as far as it has gone out;
                // above _frozen the tail answers.
                take = (int)Math.Min(count, Math.Min(HeadBytes, _frozen) - _position);
                Buffer.BlockCopy(_head, (int)_position, buffer, offset, take);
            }
            else throw new NotSupportedException("that part of the file has already gone to Google Drive");
            _position += take;
            return take;
        }
    }

    // The uploader stops sending the moment nothing is going to feed it any more.
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Pieces still queued are then only given back, not sent; the uploader is not waited
            // for.
            _stopped = true;
            try { _queue.CompleteAdding(); } catch { }
        }
        base.Dispose(disposing);
    }
}
