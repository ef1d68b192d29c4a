namespace ExplorerNative;

/// <summary>How a name stored in an archive is read before anything is done with it.</summary>
internal static class ExtractionRules
{
    /// <summary>
    /// The stored name as a plain relative path with '/' between its parts: backslashes become
    /// slashes, a leading slash, "./" or drive prefix goes, and empty and "." parts drop out.
    /// ".." is kept, so that the check of where the name lands can see it and refuse it.
    /// </summary>
    public static string Normalise(string name)
    {
        var s = name.Replace('\\', '/');
        // "C:" says which disk the archive was made on, not a place to put anything here.
        if (s.Length >= 2 && s[1] == ':' && char.IsAsciiLetter(s[0])) s = s[2..];
        var parts = s.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return string.Join('/', parts.Where(p => p != "."));
    }
}
