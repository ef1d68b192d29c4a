namespace ExplorerNative;

/// <summary>The Windows menu for items, and their Windows properties sheet.</summary>
internal static class ShellContextMenu
{
    /// <summary>How showing the Windows menu went.</summary>
    public enum MenuOutcome
    {
        /// <summary>A command was chosen and run.</summary>
        Shown,
        /// <summary>The menu was closed without a choice.</summary>
        Dismissed,
        /// <summary>Windows took longer than allowed to build the menu.</summary>
        TooSlow,
        /// <summary>The items are in more than one folder.</summary>
        MixedFolders,
        /// <summary>A name ends in a dot or a space, which Windows would read as another name.</summary>
        AwkwardName,
        /// <summary>Windows gave no menu.</summary>
        Failed
    }

    /// <summary>Shows the menu for items of one folder at x, y on the screen, giving Windows
    /// <paramref name="timeoutMs"/> to build it.</summary>
    public static MenuOutcome Show(IWin32Window owner, string[] paths, int x, int y, int timeoutMs) =>
        throw new NotImplementedException("File operations and transfers");

    /// <summary>Opens the item's properties sheet; false when Windows would not.</summary>
    public static Task<bool> ShowPropertiesAsync(nint owner, string path) =>
        throw new NotImplementedException("File operations and transfers");
}
