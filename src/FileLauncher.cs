namespace ExplorerNative;

/// <summary>Opens files in the program Windows has for them.</summary>
internal static class FileLauncher
{
    /// <summary>Opens the file; throws when Windows cannot.</summary>
    public static void Open(string path) =>
        throw new NotImplementedException("File operations and transfers");

    /// <summary>Looks up the program for an extension ahead of time, so the first open of such a
    /// file is not slowed by the lookup.</summary>
    public static void Prewarm(string extension) =>
        throw new NotImplementedException("File operations and transfers");
}
