using System.Collections.Concurrent;
using System.IO.Enumeration;

namespace ExplorerNative;

/// <summary>Adds up what a folder holds, everything under it, remembering the totals until a
/// folder is said to have changed.</summary>
internal sealed class FolderSizeCalculator : IDisposable
{
    private readonly ConcurrentDictionary<string, FolderSizeResult> _known = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _life = new();

    /// <summary>Folders not to walk into, such as those on Google Drive.</summary>
    public Func<string, bool>? Skip { get; set; }

    /// <summary>How long one folder may be counted before the total is given as incomplete.</summary>
    public int TimeoutSeconds { get; set; } = 10;

    private static string Key(string path) => Path.TrimEndingDirectorySeparator(NameRules.PlainPath(path));

    /// <summary>
    /// The folder's total. A count cut short by the timeout or the token comes back with Complete
    /// false, as far as it got, and is not remembered.
    /// </summary>
    public Task<FolderSizeResult> CalculateAsync(string path, CancellationToken token = default)
    {
        var key = Key(path);
        if (_known.TryGetValue(key, out var known)) return Task.FromResult(known);
        return Task.Run(() =>
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(token, _life.Token);
            limit.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, TimeoutSeconds)));
            var result = Walk(key, limit.Token);
            if (result.Complete) _known[key] = result;
            return result;
        });
    }

    private FolderSizeResult Walk(string folder, CancellationToken token)
    {
        long bytes = 0;
        int files = 0, folders = 0;
        var skip = Skip;
        var walk = new FileSystemEnumerable<(bool IsDir, long Length)>(NameRules.ExactPath(folder),
            (ref FileSystemEntry e) => (e.IsDirectory, e.Length),
            new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
        {
            // Links are not followed, so a junction back up the tree is not counted forever.
            ShouldRecursePredicate = (ref FileSystemEntry e) =>
                (e.Attributes & FileAttributes.ReparsePoint) == 0 && !(skip?.Invoke(NameRules.PlainPath(e.ToFullPath())) ?? false),
        };
        try
        {
            foreach (var (isDir, length) in walk)
            {
                if (token.IsCancellationRequested) return new(bytes, files, folders, false);
                if (isDir) folders++;
                else { files++; bytes += length; }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new(bytes, files, folders, false); }
        return new(bytes, files, folders, true);
    }

    /// <summary>Drops what is remembered for the path, for the folders it is in and for those
    /// under it, so their next count walks them again.</summary>
    public void Forget(string path)
    {
        var changed = Key(path);
        foreach (var key in _known.Keys)
        {
            if (key.Equals(changed, StringComparison.OrdinalIgnoreCase) || IsUnder(changed, key) || IsUnder(key, changed))
                _known.TryRemove(key, out _);
        }
    }

    private static bool IsUnder(string path, string folder) =>
        path.Length > folder.Length && path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
        && (path[folder.Length] == '\\' || folder.EndsWith('\\'));

    public void Dispose()
    {
        _life.Cancel();
    }
}
