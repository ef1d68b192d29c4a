namespace ExplorerNative;

/// <summary>One model: its id and the name shown for it.</summary>
public sealed record AiModel(string Id, string Name);
