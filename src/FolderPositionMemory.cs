namespace ExplorerNative;

/// <summary>
/// The row each folder last had focus on, for one pane, so coming back to a folder lands where
/// the user left it. Only the most recently left folders are kept.
/// </summary>
internal sealed class FolderPositionMemory
{
    /// <summary>How many folders are remembered; the one left longest ago goes first.</summary>
    public const int MostFolders = 256;

    private readonly Dictionary<string, LinkedListNode<(string Folder, string Row)>> _byFolder =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly LinkedList<(string Folder, string Row)> _recent = new();

    /// <summary>Remembers the focused row of a folder; no row forgets the folder.</summary>
    public void Remember(string folder, string? row)
    {
        if (string.IsNullOrEmpty(folder)) return;
        string key = Key(folder);
        if (_byFolder.Remove(key, out var old)) _recent.Remove(old);
        if (string.IsNullOrEmpty(row)) return;
        _byFolder[key] = _recent.AddFirst((key, row));
        while (_recent.Count > MostFolders)
        {
            var last = _recent.Last!;
            _recent.RemoveLast();
            _byFolder.Remove(last.Value.Folder);
        }
    }

    /// <summary>The row last focused in the folder, or null.</summary>
    public string? Recall(string folder)
    {
        if (string.IsNullOrEmpty(folder) || !_byFolder.TryGetValue(Key(folder), out var node)) return null;
        return node.Value.Row;
    }

    /// <summary>One spelling of a folder: no trailing separator, except a root's.</summary>
    private static string Key(string folder)
    {
        string key = folder.TrimEnd('\\', '/');
        return key.Length == 0 || key.EndsWith(':') ? key + "\\" : key;
    }
}
