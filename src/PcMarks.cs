namespace ExplorerNative;

/// <summary>
/// The folders below a synced root whose entries changed, relative to that root, and the
/// folders that arrived whole, whose contents all count as changed.
/// </summary>
internal sealed class PcMarks
{
    public HashSet<string> Folders { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Deep { get; } = new(StringComparer.OrdinalIgnoreCase);
}
