namespace ExplorerNative;

/// <summary>Search here (F1): a walk of the folders below one folder, matched by <see cref="SearchQuery"/>.</summary>
internal static class FileSearch
{
    /// <summary>What a hit is called in the results: its path below the folder searched.</summary>
    public static string Label(string root, string path) => throw new NotImplementedException("The core window's jobs");

    public static SearchResult Local(string root, string term, bool showHidden, bool showSystem, int most,
        CancellationToken token, Func<string, bool>? skip) => throw new NotImplementedException("The core window's jobs");
}
