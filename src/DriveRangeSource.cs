namespace ExplorerNative;

/// <summary>A file on Google Drive read a range at a time, each range one request.</summary>
internal sealed class DriveRangeSource : IRangeSource
{
    private readonly DriveClient _client;
    private readonly string _id;

    public DriveRangeSource(DriveClient client, string id, long length)
    {
        _client = client;
        _id = id;
        Length = length;
    }

    public long Length { get; }

    public int Streams => 1;

    /// <summary>Reads until the buffer is full or the file ends; nothing past the end is asked for.</summary>
    public async Task<int> ReadAsync(long offset, Memory<byte> into, CancellationToken token)
    {
        if (offset >= Length) return 0;
        int want = (int)Math.Min(into.Length, Length - offset);
        int filled = 0;
        while (filled < want)
        {
            int read = await _client.Download(_id, offset + filled, into.Slice(filled, want - filled), token).ConfigureAwait(false);
            if (read <= 0) break;
            filled += read;
        }
        return filled;
    }

    public void Dispose() { }
}
