namespace ExplorerNative;

/// <summary>Sends items to the Recycle Bin through the shell, or deletes them for good.</summary>
internal static class ShellDelete
{
    /// <summary>How a batch went as a whole.</summary>
    /// <param name="Declined">The shell would only delete the batch permanently, and that was refused.</param>
    public readonly record struct BatchOutcome(bool Declined);

    /// <summary>Recycles one item; false when it could only have been deleted permanently,
    /// which is then not done.</summary>
    public static bool Recycle(string path, nint owner) =>
        throw new NotImplementedException("File operations and transfers");

    /// <summary>Recycles the paths in one shell call; the caller checks what is gone.</summary>
    public static BatchOutcome RecycleMany(IReadOnlyList<string> paths, nint owner) =>
        throw new NotImplementedException("File operations and transfers");

    /// <summary>Deletes a file or a folder with everything in it, not to the Recycle Bin. A name
    /// ending in a dot or a space is deleted as written. Throws on failure.</summary>
    public static void DeletePermanently(string path) =>
        throw new NotImplementedException("File operations and transfers");

    /// <summary>Recycles without any window; null when recycled, otherwise why not.</summary>
    public static string? RecycleWithoutUi(string path) =>
        throw new NotImplementedException("File operations and transfers");
}
