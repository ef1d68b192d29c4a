namespace ExplorerNative;

/// <summary>What the settings hold for talking to each AI provider.</summary>
internal static class AiChat
{
    /// <summary>The key saved for a provider, or null when there is none.</summary>
    public static string? KeyOf(Settings settings, AiProvider provider) =>
        settings.AiKeyFor(provider).Trim() is { Length: > 0 } key ? key : null;
}
