namespace ExplorerNative;

// One entry of an archive as the folder view shows it: a file, or a folder that the
// archive may or may not have named of its own.
public sealed class ArchiveNode
{
    public ArchiveNode(string name, string innerPath, bool isDirectory, long size, DateTime modified)
    {
        Name = name;
        InnerPath = innerPath;
        IsDirectory = isDirectory;
        Size = size;
        Modified = modified;
    }

    public string Name { get; }
    public string InnerPath { get; }
    public bool IsDirectory { get; }
    // For a folder this is the sum of what is inside it.
    public long Size { get; internal set; }
    public DateTime Modified { get; internal set; }
}

// An archive read as a directory tree, including the folders that the archive has
// no entry for.
// Built once and kept; opening a subfolder never reads the archive again.
public sealed class ArchiveListing
{
    // Folders nested deeper than this are skipped as if the entry had a bad name.
    internal const int MaxDepth = 512;
    // Names longer than this are skipped as well.
    internal const int MaxNameLength = 4096;

    private readonly Dictionary<string, ArchiveNode> _nodes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<ArchiveNode>> _children = new(StringComparer.OrdinalIgnoreCase);

    internal ArchiveListing(string archivePath, ArchiveFormat format, string tree, string key)
    {
        ArchivePath = archivePath;
        Format = format;
        Tree = tree;
        Key = key;
        // The root list is there from the start, so an archive with no usable entries still lists
        // as an empty folder.
        _children[""] = new();
    }

    public string ArchivePath { get; }
    public ArchiveFormat Format { get; }
    // The format the reader reported.
    public string Tree { get; }
    internal string Key { get; }
    // Names listed but not shown, because they are unsafe or cannot be stored.
    public int Unsafe { get; private set; }
    // Read to its end but unreadable past some point.
    public bool Damaged { get; internal set; }
    // Not read to its end, and why.
    public string? Partial { get; internal set; }
    // Said aloud when the folder is opened, so that a listing can never be mistaken
    // for the complete contents of the archive.
    public string? Warning
    {
        get
        {
            var c = new List<string>();
            // A partial read is reported in place of damage, since a read that stopped early
            // cannot be said to have reached its end.
            if (Partial is not null) c.Add("Only part of this archive is shown. "
                + Partial.TrimEnd('.') + ".");
            else if (Damaged) c.Add("This archive is damaged, so only part of it is shown.");
            if (Unsafe > 0) c.Add($"{NameRules.Items(Unsafe, "item")} with "
                + $"{(Unsafe == 1 ? "a name" : "names")} that would land "
                + $"outside the archive or that Windows cannot store {(Unsafe == 1 ? "is" : "are")}"
                + " not shown.");
            // Null rather than empty text, so that a complete and clean listing says nothing when
            // opened.
            return c.Count > 0 ? string.Join(" ", c) : null;
        }
    }
    public int Count => _nodes.Count;

    public IReadOnlyList<ArchiveNode> Children(string inner) =>
        _children.TryGetValue(inner, out var c) ? c : Array.Empty<ArchiveNode>();

    public ArchiveNode? Find(string inner) => _nodes.TryGetValue(inner, out var n) ? n : null;

    // The archive root counts as a folder whether or not the archive ever named one.
    public bool IsFolder(string inner) => inner.Length == 0 || _nodes.TryGetValue(inner, out var n) && n.IsDirectory;

    // Everything under a folder without including the folder itself, iteratively rather than
    // by recursion because the tree is whatever the archive declares.
    public IEnumerable<ArchiveNode> Below(string inner)
    {
        var stack = new Stack<string>();
        stack.Push(inner);
        while (stack.Count > 0)
        {
            foreach (var c in Children(stack.Pop()))
            {
                yield return c;
                // A folder's subfolders are pushed as it is listed, so a folder is always yielded
                // before anything inside it.
                if (c.IsDirectory) stack.Push(c.InnerPath);
            }
        }
    }

    // How much a folder holds, complete rather than one level.
    public (long size, int files, int folders) Measure(string inner)
    {
        long size = 0;
        int files = 0, folders = 0;
        foreach (var n in Below(inner))
        {
            if (n.IsDirectory) folders++;
            else { files++; size += Math.Max(0, n.Size); }
        }
        return (size, files, folders);
    }

    // Folders that the archive names only implicitly are added as the entries under them
    // are found.
    internal static ArchiveListing Build(string archivePath, ArchiveFormat format, string tree,
        string key, IEnumerable<ArchiveEntryInfo> entries, CancellationToken token)
    {
        var l = new ArchiveListing(archivePath, format, tree, key);
        var sinkRoot = Path.Combine(Path.GetTempPath(), "archive-fence");
        foreach (var e in entries)
        {
            token.ThrowIfCancellationRequested();
            var inner = ExtractionRules.Normalise(e.Name);
            // A UNC name is counted as unsafe.
            if (e.Name.Replace('\\', '/').StartsWith("//", StringComparison.Ordinal)) { l.Unsafe++; continue; }
            if (inner.Length == 0) continue;
            // An entry that would be extracted outside the archive's folder is hidden.
            if (ArchiveEngine.SafeTarget(sinkRoot, inner, out var target) is null)
            {
                // A null target means the name resolves to nothing at all rather than to somewhere
                // outside, so it is dropped without being counted.
                if (target is not null) l.Unsafe++;
                continue;
            }
            // An entry whose name is too long or too deeply nested is counted and hidden.
            if (inner.Length > MaxNameLength || inner.Count(c => c == '/') > MaxDepth)
            {
                l.Unsafe++;
                continue;
            }
            // Every folder the path passes through, including any that earlier entries named.
            // One that is already known as a file settles the entry here.
            var settled = false;
            // Each slash marks a parent folder: for "a/b/c.txt" this visits "a" and then "a/b",
            // parents before children, so every parent exists before its child is added.
            for (int i = -1; (i = inner.IndexOf('/', i + 1)) >= 0;)
            {
                if (l.EnsureFolder(inner[..i]) is null) { settled = true; break; }
            }
            if (settled) continue;
            if (e.IsDirectory)
            {
                // A folder before its contents or after them: the listing is the same.
                var d = l.EnsureFolder(inner);
                // Only the first dated entry for a folder sets its date, and a folder created
                // implicitly keeps the default until its own entry appears.
                if (d is not null && d.Modified == default) d.Modified = e.Modified;
                continue;
            }
            // Two entries with exactly the same name: the first one is kept.
            if (l._nodes.ContainsKey(inner)) continue;
            // A negative size from the reader is clamped to zero so that folder totals never
            // shrink.
            l.Add(new ArchiveNode(LastSegment(inner), inner, false, Math.Max(0, e.Size), e.Modified));
        }
        // Totalling waits for the end because entries may arrive in any order, and a folder's size
        // is only final once all its contents are known.
        l.TotalFolders("");
        return l;
    }

    private ArchiveNode? EnsureFolder(string inner)
    {
        // A folder already known is returned, and a name that is already a file gives null,
        // so the caller hides the entry.
        if (_nodes.TryGetValue(inner, out var n)) return n.IsDirectory ? n : null;
        // The date is filled in later from the folder's own entry, if the archive has one.
        var d = new ArchiveNode(LastSegment(inner), inner, true, 0, default);
        Add(d);
        // The folder gets an empty child list at once, so Children and the totalling never fall
        // back to an empty array for a folder that exists.
        _children[inner] = new();
        return d;
    }

    private void Add(ArchiveNode node)
    {
        _nodes[node.InnerPath] = node;
        var parent = ArchiveBrowser.ParentOf(node.InnerPath);
        // A parent missing from the map gets its list here; for a top-level entry the parent is
        // the root, which the constructor has already listed.
        if (!_children.TryGetValue(parent, out var list)) _children[parent] = list = new();
        list.Add(node);
    }

    // Sizes of folders, computed once the whole tree is known rather than per entry.
    private long TotalFolders(string inner)
    {
        // Folders are collected iteratively, because the tree an archive can declare is
        // deeper than the thread stack. Every folder is collected after its parent, so
        // totalling them in reverse order totals a folder's children before the folder.
        var folders = new List<ArchiveNode>();
        var stack = new Stack<string>();
        stack.Push(inner);
        while (stack.Count > 0)
        {
            foreach (var c in Children(stack.Pop()))
            {
                if (c.IsDirectory) { folders.Add(c); stack.Push(c.InnerPath); }
            }
        }
        // Running from last to first means that, for "a" and then "a/b", "a/b" is summed before
        // "a" reads its size.
        for (int i = folders.Count - 1; i >= 0; i--)
            folders[i].Size = Children(folders[i].InnerPath).Sum(c => c.Size);
        return Children(inner).Sum(c => c.Size);
    }

    private static string LastSegment(string inner)
    {
        var i = inner.LastIndexOf('/');
        return i < 0 ? inner : inner[(i + 1)..];
    }
}
