namespace ExplorerNative;

/// <summary>What is said about a file when it gets the focus.</summary>
internal static class FileDetails
{
    /// <summary>A line about the file, such as its kind; null when there is nothing to say.</summary>
    public static string? Describe(string path, string? audioExtensions) =>
        throw new NotImplementedException("File operations and transfers");
}
