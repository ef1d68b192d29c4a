namespace ExplorerNative;

/// <summary>Text and files on the Windows clipboard, as other programs put and take them.</summary>
internal static class ClipboardInterop
{
    /// <summary>Puts text on the clipboard; false when another program holds it.</summary>
    public static bool SetText(string text) =>
        throw new NotImplementedException("File operations and transfers");

    /// <summary>Puts files on the clipboard, marked as cut when <paramref name="move"/>; false
    /// when another program holds it.</summary>
    public static bool SetFiles(string[] paths, bool move) =>
        throw new NotImplementedException("File operations and transfers");

    /// <summary>The files on the clipboard and whether they were cut; false when there are none.</summary>
    public static bool TryGetFiles(out string[] paths, out bool isCut) =>
        throw new NotImplementedException("File operations and transfers");

    /// <summary>Empties the clipboard if it still holds these files, after a cut was pasted.</summary>
    public static void ClearIfStillOurs(string[] paths) =>
        throw new NotImplementedException("File operations and transfers");
}
