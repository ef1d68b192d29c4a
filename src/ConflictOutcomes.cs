namespace ExplorerNative;

/// <summary>
/// The name conflicts one transfer resolved, counted by what was done about each. The lists
/// carry only the first few names, so a count can be larger than its list: a caller that
/// acts on the names has to compare the two before trusting the list as complete.
/// </summary>
public sealed record ConflictOutcomes(
    int OverwrittenCount,
    int SkippedCount,
    int RenamedCount,
    IReadOnlyList<string> Overwritten,
    IReadOnlyList<string> Skipped,
    IReadOnlyList<string> Renamed)
{
    /// <summary>How many names each list keeps; the counts go on past it.</summary>
    public const int NamesKept = 10;

    /// <summary>A transfer that met no conflict at all.</summary>
    public static ConflictOutcomes None { get; } = new(0, 0, 0, [], [], []);

    public int Total => OverwrittenCount + SkippedCount + RenamedCount;
}
