namespace ExplorerNative;

// A file as the audio engine's source of record. No decoder thread and no
// bespoke cache: the engine asks for a range and awaits it, and RandomAccess
// is that operation. Independent positions however reads complete, and no
// lock anywhere, since the engine serializes its own usage: one file, one
// stream, one request at a time.
public sealed class FileRangeSource : IRangeSource, IDisposable
{
    readonly FileStream _file;

    public FileRangeSource(string path)
    {
        // Other processes may keep writing, renaming or deleting the file while it is open.
        _file = new FileStream(NameRules.ExactPath(path), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 0, FileOptions.RandomAccess | FileOptions.Asynchronous);
        Length = _file.Length;
    }

    public long Length { get; }

    public int Streams => 1;

    // Reads until the buffer is full or the file ends.
    public async Task<int> ReadAsync(long offset, Memory<byte> into, CancellationToken token)
    {
        int filled = 0;
        while (filled < into.Length)
        {
            // Each pass resumes at offset plus filled: if 4096 bytes are asked at 8192 and 1000
            // come back, the next read asks for 3096 at 9192.
            int read = await RandomAccess.ReadAsync(_file.SafeFileHandle, into.Slice(filled), offset + filled, token).ConfigureAwait(false);
            // Zero means end of file, and the short count is returned.
            if (read <= 0) break;
            filled += read;
        }
        return filled;
    }

    public void Dispose()
    {
        try { _file.Dispose(); }
        catch { }
    }
}
