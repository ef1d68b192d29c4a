namespace ExplorerNative;

/// <summary>Threads for work that holds its thread for a long time, such as reading an archive
/// through or encoding a long section, so the pool is left to the short jobs.</summary>
internal static class ArchiveWorkers
{
    /// <summary>Runs the work on a thread of its own, outside the pool.</summary>
    public static Task<T> RunLong<T>(Func<T> work) =>
        Task.Factory.StartNew(work, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
}
