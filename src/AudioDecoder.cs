namespace ExplorerNative;

/// <summary>
/// Formats read here rather than by Windows: AIFF and its kin.
/// </summary>
internal sealed class AudioDecoder
{
    /// <summary>Whether an extension is AIFF's (.aif, .aiff, or the compressed .aifc).</summary>
    public static bool IsAiffName(string extension) =>
        string.Equals(extension, ".aif", StringComparison.OrdinalIgnoreCase)
        || string.Equals(extension, ".aiff", StringComparison.OrdinalIgnoreCase)
        || string.Equals(extension, ".aifc", StringComparison.OrdinalIgnoreCase);
}
