/*
 * Exposes a .NET Stream to COM callers as a read-only IStream: Read, Seek and Stat work, and every
 * other member throws NotSupportedException. One lock guards a private cursor that is applied to
 * the inner stream before each read, and Dispose drops the inner stream so later calls see it as
 * empty.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ExplorerNative;

// A .NET Stream wearing an IStream costume: read, seek and stat only.
internal sealed class ManagedIStream : IStream, IDisposable
{
    private Stream? _inner;
    /// <summary>
    /// The COM-side cursor; Seek moves only this, and Read copies it into the inner stream's
    /// Position before reading.
    /// </summary>
    private long _position;
    private readonly object _gate = new();

    public ManagedIStream(Stream inner)
    {
        _inner = inner;
        // An in-memory stream also hands out its buffer, so clients can read it directly.
        if (inner is System.IO.MemoryStream ms && ms.TryGetBuffer(out var held))
            Buffer = held;
    }

    // The memory behind an in-memory stream, for the clients that keep their reads off the wire.
    public ArraySegment<byte>? Buffer { get; }

    public void Read(byte[] buffer, int count, IntPtr bytesReadOut)
    {
        var read = 0;
        try
        {
            lock (_gate)
            {
                if (_inner != null && count > 0)
                {
                    _inner.Position = _position;
                    // One inner Read may return fewer bytes than asked, so this loops until count
                    // is met or the stream returns nothing more.
                    while (read < count)
                    {
                        var n = _inner.Read(buffer, read, count - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    _position += read;
                }
            }
        }
        catch { }
        // Exceptions above are swallowed, so callers learn the outcome only from this count.
        if (bytesReadOut != IntPtr.Zero) Marshal.WriteInt32(bytesReadOut, read);
    }

    public void Seek(long move, int origin, IntPtr newPositionOut)
    {
        lock (_gate)
        {
            var length = _inner?.Length ?? 0;
            var anchor = origin switch { 1 => _position, 2 => length, _ => 0 };
            // Origin 1 anchors at the cursor, 2 at the end and anything else at zero, then the
            // result is clamped to the length: with length 100, +10 from the end gives 100 and −50
            // from position 40 gives 0.
            _position = Math.Clamp(anchor + move, 0, length);
            if (newPositionOut != IntPtr.Zero) Marshal.WriteInt64(newPositionOut, _position);
        }
    }

    public void Stat(out STATSTG stat, int flags)
    {
        lock (_gate)
        {
            stat = new STATSTG { type = 2 /* STGTY_STREAM */, cbSize = _inner?.Length ?? 0, grfMode = 0 /* STGM_READ */ };
        }
    }

    public void Dispose()
    {
        lock (_gate) { try { _inner?.Dispose(); } catch { } _inner = null; }
    }

    // The rest are refused; the stream is read-only.
    public void Clone(out IStream copy) => throw new NotSupportedException();
    public void Commit(int flags) => throw new NotSupportedException();
    public void CopyTo(IStream target, long count, IntPtr read, IntPtr written) => throw new NotSupportedException();
    public void LockRegion(long offset, long count, int lockType) => throw new NotSupportedException();
    public void Revert() => throw new NotSupportedException();
    public void SetSize(long newSize) => throw new NotSupportedException();
    public void UnlockRegion(long offset, long count, int lockType) => throw new NotSupportedException();
    public void Write(byte[] buffer, int count, IntPtr written) => throw new NotSupportedException();
}
