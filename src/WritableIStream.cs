using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ExplorerNative;

/// <summary>
/// IStream over a .NET Stream. Every read, write and seek is serialized on one
/// lock and completes synchronously within the call. The first write failure
/// is kept in <see cref="Failure"/> and rethrown.
/// </summary>
internal sealed class WritableIStream : IStream
{
    private readonly Stream _inner;
    private readonly object _gate = new();

    public WritableIStream(Stream inner)
    {
        _inner = inner;
    }

    public Exception? Failure { get; private set; }

    public void Read(byte[] buffer, int count, IntPtr bytesReadOut)
    {
        // Loops because one Read on the inner stream may return fewer bytes than asked; stops
        // early only at end of stream, so total is below count only at the end.
        var total = 0;
        lock (_gate)
        {
            while (total < count)
            {
                var n = _inner.Read(buffer, total, count - total);
                if (n <= 0)
                    break;
                total += n;
            }
        }

        // Callers may pass a null pointer when they do not want the count, so it is written only
        // when supplied.
        if (bytesReadOut != IntPtr.Zero)
            Marshal.WriteInt32(bytesReadOut, total);
    }

    public void Write(byte[] buffer, int count, IntPtr writtenOut)
    {
        lock (_gate)
        {
            try
            {
                _inner.Write(buffer, 0, count);
            }
            catch (Exception ex)
            {
                // Only the first failure is kept; later ones still throw but do not replace it.
                Failure ??= ex;
                throw;
            }
        }

        // A successful Write always reports the full count, since the inner Write either takes all
        // bytes or throws.
        if (writtenOut != IntPtr.Zero)
            Marshal.WriteInt32(writtenOut, count);
    }

    public void Seek(long move, int origin, IntPtr newPositionOut)
    {
        long position;
        lock (_gate)
        {
            // The origin values are cast straight to SeekOrigin, so 0, 1 and 2 must mean begin,
            // current and end.
            position = _inner.Seek(move, (SeekOrigin)origin);
        }
        if (newPositionOut != IntPtr.Zero)
            Marshal.WriteInt64(newPositionOut, position);
    }

    public void Stat(out STATSTG stat, int flags)
    {
        // Reading Length under the lock keeps it consistent with a Write running on another
        // thread.
        lock (_gate)
        {
            // STGTY.STREAM=2; STGM.READWRITE=2.
            stat = new STATSTG { type = 2, cbSize = _inner.Length, grfMode = 2 };
        }
    }

    public void SetSize(long newSize)
    {
        // Intentionally a no-op: the underlying stream is never truncated or extended.
    }

    // The remaining operations are not supported.
    public void Commit(int flags) { }

    public void Clone(out IStream copy) => throw new NotSupportedException();
    public void CopyTo(IStream target, long count, IntPtr read, IntPtr written) =>
        throw new NotSupportedException();
    public void LockRegion(long offset, long count, int lockType) =>
        throw new NotSupportedException();
    public void Revert() => throw new NotSupportedException();
    public void UnlockRegion(long offset, long count, int lockType) =>
        throw new NotSupportedException();
}
