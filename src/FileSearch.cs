using System.IO.Enumeration;

namespace ExplorerNative;

/// <summary>Search here (F1): a walk of the folders below one folder, matched by <see cref="SearchQuery"/>.</summary>
internal static class FileSearch
{
    /// <summary>What a hit is called in the results: its path below the folder searched.</summary>
    public static string Label(string root, string path) =>
        Path.GetRelativePath(NameRules.PlainPath(root), NameRules.PlainPath(path));

    /// <summary>
    /// Everything under <paramref name="root"/> the term matches, at most <paramref name="most"/>
    /// of them; Truncated says more were there. Hidden and system items follow the view's own
    /// choices, and a folder <paramref name="skip"/> names is not walked into.
    /// </summary>
    public static SearchResult Local(string root, string term, bool showHidden, bool showSystem, int most,
        CancellationToken token, Func<string, bool>? skip)
    {
        var query = SearchQuery.Parse(term);
        var hidden = (showHidden ? 0 : FileAttributes.Hidden) | (showSystem ? 0 : FileAttributes.System);
        var start = Path.TrimEndingDirectorySeparator(NameRules.PlainPath(root));
        var walk = new FileSystemEnumerable<SearchHit?>(NameRules.ExactPath(start),
            (ref FileSystemEntry e) =>
            {
                // The folders on the way down, below the root, count toward the words too.
                var folders = e.Directory.Length > e.RootDirectory.Length ? e.Directory[(e.RootDirectory.Length + 1)..].ToString() : "";
                var modified = e.LastWriteTimeUtc.LocalDateTime;
                var size = e.IsDirectory ? 0 : e.Length;
                if (!query.Matches(e.FileName.ToString(), folders, e.IsDirectory, size, modified)) return null;
                return new SearchHit(NameRules.PlainPath(e.ToFullPath()), e.FileName.ToString(), e.IsDirectory, size, modified);
            },
            new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = hidden })
        {
            ShouldRecursePredicate = (ref FileSystemEntry e) =>
                (e.Attributes & FileAttributes.ReparsePoint) == 0 && !(skip?.Invoke(NameRules.PlainPath(e.ToFullPath())) ?? false),
        };
        var hits = new List<SearchHit>();
        foreach (var hit in walk)
        {
            token.ThrowIfCancellationRequested();
            if (hit is null) continue;
            if (hits.Count == most) return new SearchResult(hits, true);
            hits.Add(hit);
        }
        return new SearchResult(hits, false);
    }
}
