namespace ExplorerNative;

/// <summary>
/// The player's state at one moment, as the menus and the editor read it.
/// </summary>
internal sealed record AudioSnapshot
{
    public bool Playing { get; init; }
    public bool Muted { get; init; }
    public bool Repeating { get; init; }
    /// <summary>False when nothing is loaded; Name and Path are then empty.</summary>
    public bool HasTrack { get; init; }
    /// <summary>What is said and shown for the track: its title, or its file name.</summary>
    public string Name { get; init; } = "";
    public string Path { get; init; } = "";
}
