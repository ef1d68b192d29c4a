namespace ExplorerNative;

/// <summary>
/// One settled exchange: whether a person said it, and what.
/// </summary>
public sealed record AiTurn(bool FromPerson, string Text);
