namespace ExplorerNative;

/// <summary>One file or folder as the file servers show it to a client.</summary>
internal sealed record ServedEntry(string Name, bool IsFolder, long Length, DateTime ModifiedUtc);
