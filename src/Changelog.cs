namespace ExplorerNative;

/// <summary>
/// Turns the embedded CHANGES.txt into the lines the Changelog window shows.
/// </summary>
internal static class Changelog
{
    /// <summary>
    /// Headings are shown with this prefix in front, and IsHeading relies on it to tell them from
    /// other lines.
    /// </summary>
    public const string ResourceName = "CHANGES.txt";
    public const string HeadingPrefix = "Version ";

    public static string Embedded()
    {
        using Stream? stream = typeof(Changelog).Assembly.GetManifestResourceStream(ResourceName);
        // A missing resource gives an empty string, so Lines returns an empty list rather than
        // throwing.
        return stream is null ? "" : new StreamReader(stream).ReadToEnd();
    }

    /// One element per line: version headings stand out as their own elements so NVDA can jump to
    /// the next or previous one with a quick navigation key. The version this build is gets a
    /// note marking it.
    public static List<string> Lines(string text, string current)
    {
        var lines = new List<string>();
        foreach (var raw in text.Split('\n'))
        {
            // Trim also removes the '\r' that CRLF files leave at the end of each line.
            var line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }
            // IsVersion can index line[0] safely here because empty lines were skipped above.
            lines.Add(IsVersion(line) ? HeadingPrefix + line + (SameVersion(line, current) ? ", this one" : "") : line);
        }
        return lines;
    }

    internal static bool SameVersion(string a, string b)
    {
        var left = ParseOrNull(a);
        // Returns false when the first text does not parse, so two unparsable strings never match.
        return left is not null && left == ParseOrNull(b);
    }

    /// <summary>
    /// "Version 7.0.1" and "Version 7.0.1, this one" count as headings. "Version 7.0.1, x" does
    /// not.
    /// </summary>
    public static bool IsHeading(string line) =>
        line.StartsWith(HeadingPrefix, StringComparison.Ordinal)
        // The marked one counts too, but never something like "Version 9, not a version".
        && line[HeadingPrefix.Length..] is var tail
        && tail.Split(',')[0] is { Length: > 0 } number
        && IsVersion(number)
        && (tail.IndexOf(',') < 0 || tail[tail.IndexOf(',')..] == ", this one");

    /// <summary>
    /// Digits at both ends reject "7." and "v7". Version.TryParse needs at least two parts, so a
    /// bare "7" is not a heading.
    /// </summary>
    private static bool IsVersion(string line) =>
        char.IsDigit(line[0]) && char.IsDigit(line[^1])
        && line.All(c => char.IsDigit(c) || c == '.')
        && System.Version.TryParse(line, out _);

    /// v7.0.1 and 7.0.1 are the same version.
    internal static Version? ParseOrNull(string text) =>
        Version.TryParse(text.Trim().TrimStart('v', 'V'), out var v)
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0))
            : null;
}
