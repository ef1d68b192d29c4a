namespace ExplorerNative;

/// <summary>Adds up what a folder holds, everything under it, remembering the totals until a
/// folder is said to have changed.</summary>
internal sealed class FolderSizeCalculator : IDisposable
{
    /// <summary>Folders not to walk into, such as those on Google Drive.</summary>
    public Func<string, bool>? Skip { get; set; }

    /// <summary>How long one folder may be counted before the total is given as incomplete.</summary>
    public int TimeoutSeconds { get; set; } = 10;

    public Task<FolderSizeResult> CalculateAsync(string path, CancellationToken token = default) =>
        throw new NotImplementedException("The core window's jobs");

    /// <summary>Drops what is remembered for the folder, so its next count walks it again.</summary>
    public void Forget(string path) =>
        throw new NotImplementedException("The core window's jobs");

    public void Dispose() =>
        throw new NotImplementedException("The core window's jobs");
}
