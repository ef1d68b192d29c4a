namespace ExplorerNative;

/// <summary>
/// Reads and writes the tags inside audio files.
/// </summary>
internal static class AudioTags
{
    private const string Issue = "Audio editor, conversion, tags and song properties";

    /// <summary>The editor's fields as the file holds them, or null when its tags can't be read.</summary>
    public static Dictionary<TagField, string>? ReadFields(string path) => throw new NotImplementedException(Issue);

    /// <summary>Writes the fields given (an empty value clears one); null when it worked, else why not.</summary>
    public static string? WriteFields(string path, IReadOnlyDictionary<TagField, string> fields) =>
        throw new NotImplementedException(Issue);

    /// <summary>
    /// Properties by their Windows names (such as System.Audio.EncodingBitrate), as text; a name
    /// the file has no value for is left out.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ReadNamed(string path, IReadOnlyList<string> names) =>
        throw new NotImplementedException(Issue);

    /// <summary>The tags a conversion carries across to the new file.</summary>
    public static AudioTagSet ReadTagSet(string path) => throw new NotImplementedException(Issue);
}
