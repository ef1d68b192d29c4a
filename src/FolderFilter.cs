using System.Globalization;

namespace ExplorerNative;

/// <summary>
/// One list's folder filter: the folder's complete contents plus what the user typed. Rows are
/// filtered from the complete set rather than from a previous result.
/// </summary>
internal sealed class FolderFilter<T>
{
    private readonly Func<T, (string Name, bool IsFolder, long Size, DateTime Modified)> _facts;
    public string Key { get; }
    public List<T> All { get; set; }
    public string Text { get; private set; } = "";
    private SearchQuery _query = SearchQuery.Parse("");

    public FolderFilter(string key, List<T> all, Func<T, (string Name, bool IsFolder, long Size, DateTime Modified)> facts)
    {
        Key = key;
        All = all;
        _facts = facts;
    }

    /// <summary>
    /// Whitespace-only text counts as no filter, and Apply then returns the same list instance
    /// rather than a copy.
    /// </summary>
    public bool Narrows => Text.Trim().Length > 0;

    public void SetText(string text)
    {
        // Null is treated as empty; the query is parsed once here, not per row.
        Text = text ?? "";
        _query = SearchQuery.Parse(Text);
    }

    /// <summary>The rows that pass the current text, in the order given.</summary>
    public List<T> Apply(List<T> rows)
    {
        if (!Narrows) return rows;
        var matched = new List<T>();
        foreach (var r in rows)
        {
            var (name, isFolder, size, modified) = _facts(r);
            if (_query.Matches(name, "", isFolder, size, modified)) matched.Add(r);
        }
        return matched;
    }
}

/// <summary>The count wording shown while a folder filter is active.</summary>
internal static class FolderFilterWords
{
    /// <summary>
    /// Invariant culture keeps the grouping fixed whatever the user's locale: 12345 gives "12,345".
    /// </summary>
    public static string Number(int n) => n.ToString("N0", CultureInfo.InvariantCulture);

    public static string Showing(int shown, int total) => "Showing " + Number(shown) + " of " + Number(total);

    public static string ShowingAll(int total) => total switch
    {
        0 => "Showing everything, the folder is empty",
        1 => "Showing the one item",
        _ => "Showing all " + Number(total) + " items",
    };
}
