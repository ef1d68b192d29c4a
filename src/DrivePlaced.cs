namespace ExplorerNative;

/// <summary>One item of a Drive folder as its listing places it on the letter.</summary>
internal sealed record DrivePlaced(string Name, bool IsFolder, long Size, DateTime Modified);
