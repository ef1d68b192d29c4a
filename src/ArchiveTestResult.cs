namespace ExplorerNative;

/// <summary>
/// What reading an archive through found.
/// </summary>
/// <param name="Fine">Every entry read back as it was stored.</param>
/// <param name="Sentence">The outcome in one sentence, to be said.</param>
/// <param name="Bad">The entries that did not read back, or, when the read stopped early, where
/// it stopped.</param>
/// <param name="ReadToEnd">Whether the read reached the end of the archive, which decides what
/// <paramref name="Bad"/> lists.</param>
internal sealed record ArchiveTestResult(bool Fine, string Sentence, IReadOnlyList<string> Bad, bool ReadToEnd);
