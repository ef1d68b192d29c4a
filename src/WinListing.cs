namespace ExplorerNative;

/// <summary>What the folder listing reads from Windows' find results beyond what .NET names.</summary>
internal static class WinListing
{
    /// <summary>FILE_ATTRIBUTE_VIRTUAL: an item the system keeps for its own use, listed only with hidden files.</summary>
    public const FileAttributes VirtualAttribute = (FileAttributes)0x10000;
}
