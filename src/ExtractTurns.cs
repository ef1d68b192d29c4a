namespace ExplorerNative;

/// <summary>
/// Extractions into one folder take turns, so two archives never decide at the same moment
/// that a name there is free. Extractions into different folders do not wait for each other.
/// </summary>
internal static class ExtractTurns
{
    // One gate per folder, kept only while someone uses or waits on it.
    private static readonly Dictionary<string, (SemaphoreSlim Gate, int Users)> _gates =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Waits for the folder's turn, then runs the work. Cancelling while waiting gives
    /// up the place in the queue.</summary>
    public static async Task<T> InTurn<T>(string folder, Func<Task<T>> work, CancellationToken token)
    {
        var key = Key(folder);
        SemaphoreSlim gate;
        lock (_gates)
        {
            _gates.TryGetValue(key, out var entry);
            gate = entry.Gate ?? new SemaphoreSlim(1, 1);
            _gates[key] = (gate, entry.Users + 1);
        }
        try
        {
            await gate.WaitAsync(token);
            try
            {
                return await work();
            }
            finally
            {
                gate.Release();
            }
        }
        finally
        {
            lock (_gates)
            {
                var entry = _gates[key];
                if (entry.Users <= 1) _gates.Remove(key);
                else _gates[key] = (gate, entry.Users - 1);
            }
        }
    }

    // "C:\Music" and "c:\music\" are one folder.
    private static string Key(string folder)
    {
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)); }
        catch { return folder; }
    }
}
