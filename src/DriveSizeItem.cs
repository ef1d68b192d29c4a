namespace ExplorerNative;

/// <summary>
/// One item of a drive as the size index keeps it: its parent, its own size, and whether it
/// counts towards the folders above it. The order is the one the saved copy is read back in.
/// </summary>
internal sealed record DriveSizeItem(
    string Id,
    string? Parent,
    long Size,
    bool IsFolder,
    bool Counted,
    string Name,
    long ModifiedTicks);
