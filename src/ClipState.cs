namespace ExplorerNative;

/// <summary>The clipboard as a connected device last saw it.</summary>
public sealed record ClipState;
