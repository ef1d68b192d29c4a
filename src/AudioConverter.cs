namespace ExplorerNative;

/// <summary>
/// Converts audio files from one format to another, and writes the audio editor's saves: the
/// decode, the encode, the tags, and putting the result where it belongs.
/// </summary>
internal static class AudioConverter
{
    private const string Issue = "Audio editor, conversion, tags and song properties";

    /// <summary>
    /// Decodes everything the decoder gives and encodes it to path (or to output when there is
    /// one) in the chosen format, carrying the tags across. Progress goes from 0 to 1; anything
    /// the listener should know about the result is added to notes.
    /// </summary>
    public static void Encode(ITrackDecoder decoder, AudioFormatChoice choice, string path, int sourceBits,
        AudioTagSet? tags, Action<double> progress, CancellationToken token, ICollection<string> notes,
        Stream? output) =>
        throw new NotImplementedException(Issue);

    /// <summary>What to tell the listener about a failed conversion or save.</summary>
    public static string Reason(Exception error) => throw new NotImplementedException(Issue);

    /// <summary>A fresh temporary name in the same folder as path, so a move from it stays on one volume.</summary>
    public static string TempPathBeside(string path) => throw new NotImplementedException(Issue);

    /// <summary>Moves temp to target, over an existing target when replace is set; returns where it went.</summary>
    public static string Place(string temp, string target, bool replace) => throw new NotImplementedException(Issue);

    /// <summary>How many bits a sample the decoder's source holds.</summary>
    public static int NativeBitsOf(ITrackDecoder decoder) => throw new NotImplementedException(Issue);

    /// <summary>Whether the path is on a CD or DVD drive.</summary>
    public static bool IsOnDisc(string path) => throw new NotImplementedException(Issue);

    /// <summary>
    /// Runs the jobs, reporting progress, and deletes each original after it converted when asked to.
    /// </summary>
    public static Task<ConvertResult> RunAsync(IReadOnlyList<ConvertJob> jobs, AudioFormatChoice choice,
        IProgress<TransferProgress> progress, CancellationToken token, int parallel, GoogleDrive? drive,
        bool deleteOriginals) =>
        throw new NotImplementedException(Issue);

    /// <summary>Splits a stopped run's jobs into those still to do and those already converted.</summary>
    public static (List<ConvertJob> Left, List<ConvertJob> Converted) Remaining(List<ConvertJob> all, GoogleDrive? drive) =>
        throw new NotImplementedException(Issue);

    /// <summary>Deletes a converted job's original, once its target is there.</summary>
    public static void RemoveOriginal(ConvertJob job, string target, GoogleDrive? drive) =>
        throw new NotImplementedException(Issue);

    /// <summary>The audio files among the paths, and under the folders among them.</summary>
    public static List<string> Gather(string[] paths, bool subfolders, string? extensions, CancellationToken token,
        GoogleDrive? drive) =>
        throw new NotImplementedException(Issue);

    /// <summary>The files not already in the chosen format; already counts the rest.</summary>
    public static List<string> NotAlready(List<string> files, AudioFormatChoice choice, out int already) =>
        throw new NotImplementedException(Issue);

    /// <summary>A job for each file, with the ones whose target name is taken among Clashing.</summary>
    public static ConvertPlan Plan(List<string> files, AudioFormatChoice choice, GoogleDrive? drive) =>
        throw new NotImplementedException(Issue);

    /// <summary>The jobs to run once the listener has said what to do about clashes; skipped counts the rest.</summary>
    public static List<ConvertJob> Resolve(ConvertPlan plan, FileOperations.ConflictChoice answer, out int skipped,
        GoogleDrive? drive) =>
        throw new NotImplementedException(Issue);
}
