namespace ExplorerNative;

/// <summary>The compress dialog: the archive's name and folder, its format and how hard to compress.</summary>
internal sealed class ArchiveForm : Form
{
    /// <summary>
    /// Asks what archive to make of the paths; null when cancelled. Formats that hold one file
    /// only are offered when <paramref name="singleFile"/> says a single file is being compressed.
    /// </summary>
    public static ArchiveRequest? Ask(IWin32Window owner, string destination, string[] paths,
        ArchiveFormat start, ArchiveLevel level, bool singleFile) =>
        throw new NotImplementedException("Archives");
}
