namespace ExplorerNative;

/// <summary>
/// What the letter has fetched from Drive for a copy out of it, so the copy's progress can
/// show bytes that are still coming down. Disposing it stops the count.
/// </summary>
internal sealed class FetchWatch : IDisposable
{
    /// <summary>How many times a fetch started again from the beginning.</summary>
    public int Restarts { get; internal set; }

    /// <summary>Bytes handed to the reader so far.</summary>
    public long BytesServed { get; internal set; }

    /// <summary>The file being fetched now; empty between files.</summary>
    public string Current { get; internal set; } = "";

    /// <summary>Bytes of the current file handed out so far, taken back if it starts again.</summary>
    internal long ServedOfCurrent { get; set; }

    /// <summary>Takes the watch off the drive that counts for it.</summary>
    internal Action? Stop { get; set; }

    public void Dispose()
    {
        var stop = Stop;
        Stop = null;
        stop?.Invoke();
    }
}
