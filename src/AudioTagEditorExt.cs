/*
 * Holds optional audio tag values and turns the ones that are set into Vorbis-style key/value
 * pairs, skipping any that are null. SongSummary is a separate record that pairs signed title,
 * year and track fields with a duration.
 */
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Text.Json;

namespace ExplorerNative;

public sealed record AudioTagSet(
    string? Title,
    string? Artist,
    string? Album,
    string? AlbumArtist,
    string? Genre,
    uint? Year,
    uint? Track,
    string? Composer = null,
    string? Disc = null)
{
    /// <summary>
    /// True only when all nine fields are null, so an empty string still counts as a set value.
    /// </summary>
    public bool IsEmpty =>
        Title is null && Artist is null && Album is null &&
        AlbumArtist is null && Genre is null && Year is null &&
        Track is null && Composer is null && Disc is null;

    /// <summary>
    /// Yields lazily in this fixed order, for example Year 1999 alone gives one pair, DATE with
    /// value 1999.
    /// </summary>
    public IEnumerable<(string Key, string Value)> VorbisFields()
    {
        if (Title != null) yield return ("TITLE", Title);
        if (Artist != null) yield return ("ARTIST", Artist);
        if (Album != null) yield return ("ALBUM", Album);
        if (AlbumArtist != null) yield return ("ALBUMARTIST", AlbumArtist);
        if (Genre != null) yield return ("GENRE", Genre);
        if (Year.HasValue) yield return ("DATE", Year.Value.ToString());
        if (Track.HasValue) yield return ("TRACKNUMBER", Track.Value.ToString());
        if (Composer != null) yield return ("COMPOSER", Composer);
        if (Disc != null) yield return ("DISCNUMBER", Disc);
    }
}

public sealed record SongSummary(
    string? Title,
    string? Artist,
    string? Album,
    int? Year,
    int? Track,
    double? DurationSeconds);
