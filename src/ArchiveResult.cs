namespace ExplorerNative;

/// <summary>
/// The outcome of compressing or extracting: how many items went in or came out, how many
/// could not, and why.
/// </summary>
/// <param name="LeftOut">Items deliberately not put in the archive, such as links, which are
/// listed in <paramref name="Errors"/> too.</param>
/// <param name="Saved">How much smaller the archive is than what went into it, in percent;
/// null when there is no figure.</param>
/// <param name="Conflicts">The name conflicts an extraction resolved; null when there were
/// none to resolve.</param>
internal sealed record ArchiveResult(
    int Items,
    int Failed,
    bool Cancelled,
    IReadOnlyList<string> Errors,
    int LeftOut = 0,
    double? Saved = null,
    ConflictOutcomes? Conflicts = null)
{
    /// <summary>Never null, so a caller can speak the conflicts without asking first.</summary>
    public ConflictOutcomes Collisions => Conflicts ?? ConflictOutcomes.None;
}
