namespace ExplorerNative;

/// <summary>
/// Vorbis and Opus in Ogg, decoded here rather than by Windows.
/// </summary>
internal sealed class OggDecoder
{
    /// <summary>Whether an extension is one this decoder opens.</summary>
    public static bool Handles(string extension) =>
        string.Equals(extension, ".ogg", StringComparison.OrdinalIgnoreCase)
        || string.Equals(extension, ".oga", StringComparison.OrdinalIgnoreCase)
        || string.Equals(extension, ".opus", StringComparison.OrdinalIgnoreCase);
}
