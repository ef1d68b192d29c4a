using System.Globalization;

namespace ExplorerNative;

/// <summary>
/// What the tag editor knows about each field: its name, whether it holds several values, and
/// whether it is a number.
/// </summary>
internal static class TagFields
{
    /// <summary>Every field, in the enum's order, which is the order the editor shows them.</summary>
    public static IReadOnlyList<TagField> All { get; } = Enum.GetValues<TagField>();

    public static string Label(TagField field) => field switch
    {
        TagField.Title => "Title",
        TagField.Artist => "Artist",
        TagField.AlbumArtist => "Album artist",
        TagField.Album => "Album",
        TagField.Composer => "Composer",
        TagField.Genre => "Genre",
        TagField.Year => "Year",
        _ => "Track number",
    };

    /// <summary>Fields that may hold several names, separated by semicolons.</summary>
    public static bool IsList(TagField field) =>
        field is TagField.Artist or TagField.AlbumArtist or TagField.Composer or TagField.Genre;

    public static bool IsNumber(TagField field) => field is TagField.Year or TagField.Track;

    /// <summary>
    /// A year from 1 to 9999, or a track number from 1 to 99999; digits only, spaces around them
    /// allowed.
    /// </summary>
    public static bool TryParseNumber(TagField field, string text, out uint number)
    {
        uint most = field == TagField.Year ? 9999u : 99999u;
        if (uint.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out number)
            && number >= 1 && number <= most)
            return true;
        number = 0;
        return false;
    }
}
