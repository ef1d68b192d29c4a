namespace ExplorerNative;

/// <summary>
/// What a connected player reports about itself. Nothing reads a field of it yet.
/// </summary>
public sealed record ConnectPlayerState
{
}
