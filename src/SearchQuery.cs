using System.Text;

namespace ExplorerNative;

/// <summary>One file or folder that matched a search.</summary>
internal sealed record SearchHit(string Path, string Name, bool IsDir, long Size, DateTime Modified);

/// <summary>What a search produced, and whether the list of hits was cut short.</summary>
internal sealed record SearchResult(List<SearchHit> Hits, bool Truncated);

/// <summary>
/// Query text turned into name tests. Words are split on spaces and every word must match;
/// double quotes hold a phrase together. A word with <c>*</c> or <c>?</c> in it is a wildcard,
/// matched as a <see cref="System.IO.Enumeration.FileSystemName"/> simple expression over
/// the whole name.
/// </summary>
/// <remarks>
/// A plain word may match the name or a folder on the way down to it, but at least one word
/// has to be in the name itself unless a wildcard is present. A leading "-" excludes a word
/// (from both name and folders) or a wildcard (from the name). Unquoted terms that
/// <see cref="SearchFacts"/> recognises are facts about the file rather than its name.
/// Names and words are both folded through <see cref="TypeAhead.Fold"/> and compared
/// ignoring case.
/// </remarks>
internal sealed class SearchQuery
{
    private readonly string[] _words, _patterns, _without;
    private string[] _withoutPatterns = [];
    public SearchFacts Facts { get; }
    public bool HasFacts => Facts.Any;

    /// <summary>Words that may name a location. When a wildcard is present this is at most
    /// one entry: the longest literal run found in the wildcards (none when they have no
    /// literal run). Otherwise it is the plain words as typed.</summary>
    public IReadOnlyList<string> DriveHints { get; }

    private SearchQuery(string[] words, string[] patterns, string[] without,
        string[] hints, SearchFacts facts)
    {
        Facts = facts;
        _words = words;
        _patterns = patterns;
        _without = without;
        DriveHints = hints;
    }

    public static SearchQuery Parse(string text) => Parse(text, DateTime.Now);

    /// <param name="now">Anchor for relative date terms taken by <see cref="SearchFacts"/>.</param>
    public static SearchQuery Parse(string text, DateTime now)
    {
        var facts = new SearchFacts();
        var words = new List<string>();
        var raw = new List<string>();
        var without = new List<string>();
        var withoutPatterns = new List<string>();
        var patternWords = new List<string>();
        string bestWildRun = "";
        foreach (var (token, quoted, excluded) in Tokens(text ?? ""))
        {
            // A lone "-" is not an exclusion; it goes on to be tried as a fact or kept as a plain
            // word.
            if (excluded && token.Length > 1)
            {
                if (token.AsSpan(1).IndexOfAny('*', '?') >= 0) withoutPatterns.Add(FoldName(token[1..]));
                else without.Add(FoldName(token[1..]));
            }
            else if (!quoted && facts.TryTake(token, now)) { }
            else if (token.AsSpan().IndexOfAny('*', '?') >= 0)
            {
                patternWords.Add(FoldName(token));
                foreach (string run in token.Split('*', '?'))
                {
                    // Trimming dots and spaces makes "*.pdf" hint "pdf", not ".pdf".
                    var trimmed = run.Trim(' ', '.');
                    if (trimmed.Length > bestWildRun.Length) bestWildRun = trimmed;
                }
            }
            else { words.Add(FoldName(token)); raw.Add(token); }
        }
        // With a wildcard, only the longest literal run is a hint; "inv*2024?" gives runs "inv",
        // "2024" and "", so the hint is "2024". On a tie the first run wins.
        string[] hints = patternWords.Count > 0
            ? bestWildRun.Length > 0 ? [bestWildRun] : []
            : raw.ToArray();
        return new SearchQuery(words.ToArray(), patternWords.ToArray(),
            without.ToArray(), hints, facts)
        {
            _withoutPatterns = withoutPatterns.ToArray()
        };
    }

    /// <summary>Words split on spaces; double quotes hold a phrase together; a leading "-" on a still-empty token marks it excluded.</summary>
    private static IEnumerable<(string Text, bool Quoted, bool Excluded)> Tokens(string text)
    {
        var current = new StringBuilder();
        bool inQuote = false, wasQuoted = false, excluded = false;
        foreach (char c in text)
        {
            // Quote characters are never kept, and one quote anywhere marks the whole token as
            // quoted: ab"c d" becomes the single token "abc d". An unclosed quote runs to the end
            // of the text.
            if (c == '"') { inQuote = !inQuote; wasQuoted = true; continue; }
            if (!inQuote && char.IsWhiteSpace(c))
            {
                if (current.Length > 0) yield return (current.ToString(), wasQuoted, excluded);
                current.Clear(); wasQuoted = excluded = false;
                continue;
            }
            // Only the first character decides exclusion, and only outside quotes: -"a b" excludes
            // the phrase "a b", while "-a" looks for the literal text -a.
            if (current.Length == 0) excluded = c == '-' && !inQuote;
            current.Append(c);
        }
        if (current.Length > 0) yield return (current.ToString(), wasQuoted, excluded);
    }

    /// <summary>Folds text through <see cref="TypeAhead.Fold"/>, so names and words compare alike.</summary>
    public static string FoldName(string text) => TypeAhead.Fold(text);

    /// <summary>Whether a file name and its folder path satisfy the query's words and wildcards.</summary>
    public bool Matches(string name, string folders)
        => MatchesFolded(name.AsSpan(), FoldName(folders));

    /// <summary>As the other overload, and the file's facts must fit when the query has any.</summary>
    public bool Matches(string name, string folders, bool isDir, long size, DateTime modified)
        => MatchesFolded(name.AsSpan(), FoldName(folders)) &&
           (!HasFacts || Facts.Fits(name.AsSpan(), isDir, size, modified));

    public string DriveClauses => Facts.DriveClauses();

	/// <summary>The inner test, with <paramref name="folders"/> already folded. The
	/// <paramref name="name"/> is folded here only when it holds a non-ASCII character.</summary>
	public bool MatchesFolded(ReadOnlySpan<char> name, string folders)
	{
        // Names made only of ASCII characters are used as given, so no string is built for them.
        if (name.ContainsAnyExceptInRange('\0', '\u007f'))
            name = FoldName(name.ToString()).AsSpan();
        foreach (string pattern in _patterns)
            if (!System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(pattern.AsSpan(), name,
                    ignoreCase: true)) return false;
        foreach (string pattern in _withoutPatterns)
            if (System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(pattern.AsSpan(), name,
                    ignoreCase: true)) return false;
        // Excluded words reject on the name or the folders, while excluded wildcards test only the
        // name.
        foreach (string bad in _without)
            if (name.Contains(bad, StringComparison.OrdinalIgnoreCase) ||
                folders.Contains(bad, StringComparison.OrdinalIgnoreCase)) return false;
        // every word must appear in the name or in a folder on the way down to it
        bool matched = false; // at least one word found in the name itself
        foreach (string word in _words)
            if (name.Contains(word, StringComparison.OrdinalIgnoreCase)) matched = true;
            else if (!folders.Contains(word, StringComparison.OrdinalIgnoreCase)) return false;
        // Folder-only matches pass when there are no plain words or any wildcard is present. For
        // example, "report 2024" matches "2024.txt" in a folder "report", but not "notes.txt"
        // there.
        return matched || _words.Length == 0 || _patterns.Length > 0;
    }
}
