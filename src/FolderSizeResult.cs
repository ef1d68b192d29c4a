namespace ExplorerNative;

/// <summary>Totals of a recursive folder size count.</summary>
public readonly record struct FolderSizeResult(long Bytes, int Files, int Folders, bool Complete);
