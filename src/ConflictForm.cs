namespace ExplorerNative;

/// <summary>The question asked when items being brought in have names already taken where they go.</summary>
internal sealed class ConflictForm : Form
{
    /// <summary>
    /// Names the clashing items and where, and asks: replace, skip, keep both, fill gaps or
    /// cancel. <paramref name="filesOnly"/> leaves out fill gaps, which only means something
    /// for folders.
    /// </summary>
    public static FileOperations.ConflictChoice Ask(IWin32Window owner, IReadOnlyList<string> names, string where,
        bool filesOnly = false) =>
        throw new NotImplementedException("File operations and transfers");
}
