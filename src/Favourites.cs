namespace ExplorerNative;

/// <summary>
/// The favourite folders, at most nine, one for each Ctrl+Shift+1 to 9. Every change gives a new
/// list, so a list already handed out never changes under its holder.
/// </summary>
internal static class Favourites
{
    public const int Most = 9;

    private static string Bare(string path) => path.Length > 3 ? path.TrimEnd('\\') : path;

    public static int IndexOf(IReadOnlyList<string> favourites, string path) =>
        favourites.Select(Bare).ToList().FindIndex(f => string.Equals(f, Bare(path), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The folder's own name, or the drive for a root. Two favourites with one name are told apart
    /// by the folder they are in.
    /// </summary>
    public static string Label(IReadOnlyList<string> favourites, int index)
    {
        static string Name(string path) => Path.GetFileName(Bare(path)) is { Length: > 0 } n ? n : path;
        var path = favourites[index];
        var name = Name(path);
        bool shared = favourites.Where((f, i) => i != index && string.Equals(Name(f), name, StringComparison.OrdinalIgnoreCase)).Any();
        if (!shared || Path.GetDirectoryName(Bare(path)) is not { Length: > 0 } parent) return name;
        return name + " in " + Name(parent);
    }

    /// <summary>The list with the folder added at the end, or null when it is already full.</summary>
    public static List<string>? Add(IReadOnlyList<string> favourites, string path) =>
        favourites.Count >= Most ? null : [.. favourites, path];

    public static List<string> RemoveAt(IReadOnlyList<string> favourites, int index) =>
        favourites.Where((_, i) => i != index).ToList();
}
