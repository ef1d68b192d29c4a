using System.Globalization;

namespace ExplorerNative;

/// <summary>
/// Reads and writes the tags inside audio files, through TagLibSharp (Windows' own property store
/// does the same on Windows, but is not there under every system this runs on).
/// </summary>
internal static class AudioTags
{
    /// <summary>The editor's fields as the file holds them, or null when its tags can't be read.</summary>
    public static Dictionary<TagField, string>? ReadFields(string path)
    {
        try
        {
            using var file = Open(path);
            return Fields(file);
        }
        catch (Exception e) when (e is not OutOfMemoryException) { return null; }
    }

    private static Dictionary<TagField, string> Fields(TagLib.File file)
    {
        var tag = file.Tag;
        var fields = new Dictionary<TagField, string>
        {
            [TagField.Title] = tag.Title ?? "",
            [TagField.Artist] = List(tag.Performers),
            [TagField.AlbumArtist] = List(tag.AlbumArtists),
            [TagField.Album] = tag.Album ?? "",
            [TagField.Composer] = List(tag.Composers),
            [TagField.Genre] = List(tag.Genres),
            [TagField.Year] = tag.Year > 0 ? tag.Year.ToString(CultureInfo.InvariantCulture) : "",
            [TagField.Track] = tag.Track > 0 ? tag.Track.ToString(CultureInfo.InvariantCulture) : "",
        };
        // A WAV with only a RIFF INFO list is read as Windows reads it (and as WavEncoder writes
        // it): IART is the artist, IPRD the album and ITRK the track.
        if (file is TagLib.Riff.File && (file.TagTypesOnDisk & TagLib.TagTypes.Id3v2) == 0
            && file.GetTag(TagLib.TagTypes.RiffInfo) is TagLib.Riff.InfoTag info)
        {
            string Info(string id) => string.Join("; ", info.GetValuesAsStrings(id).Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()));
            fields[TagField.Artist] = Info("IART");
            fields[TagField.AlbumArtist] = "";
            fields[TagField.Album] = Info("IPRD");
            var track = Info("ITRK");
            if (track.Length > 0) fields[TagField.Track] = TagFields.TryParseNumber(TagField.Track, track, out var n) ? n.ToString(CultureInfo.InvariantCulture) : "";
        }
        return fields;
    }

    /// <summary>Writes the fields given (an empty value clears one); null when it worked, else why not.</summary>
    public static string? WriteFields(string path, IReadOnlyDictionary<TagField, string> fields)
    {
        try
        {
            using var file = Open(path);
            var current = file is TagLib.Riff.File ? Fields(file) : null;
            // A WAV's fields all go into an ID3v2 tag, which holds every one of them.
            if (file is TagLib.Riff.File) file.GetTag(TagLib.TagTypes.Id3v2, true);
            var tag = file.Tag;
            // What the INFO list said, carried into the new tag before the changes are put on it.
            if (current is not null && (file.TagTypesOnDisk & TagLib.TagTypes.Id3v2) == 0)
            {
                tag.Performers = Split(current[TagField.Artist]);
                tag.AlbumArtists = Split(current[TagField.AlbumArtist]);
                tag.Album = Nullable(current[TagField.Album]);
                if (uint.TryParse(current[TagField.Track], out var was)) tag.Track = was;
            }
            foreach (var (field, raw) in fields)
            {
                var value = (raw ?? "").Trim();
                uint number = 0;
                if (TagFields.IsNumber(field) && value.Length > 0 && !TagFields.TryParseNumber(field, value, out number))
                    return $"{TagFields.Label(field)} must be a number from 1 to {(field == TagField.Year ? 9999 : 99999)}";
                switch (field)
                {
                    case TagField.Title: tag.Title = Nullable(value); break;
                    case TagField.Artist: tag.Performers = Split(value); break;
                    case TagField.AlbumArtist: tag.AlbumArtists = Split(value); break;
                    case TagField.Album: tag.Album = Nullable(value); break;
                    case TagField.Composer: tag.Composers = Split(value); break;
                    case TagField.Genre: tag.Genres = Split(value); break;
                    case TagField.Year: tag.Year = number; break;
                    case TagField.Track: tag.Track = number; break;
                }
            }
            // Windows reads a WAV's INFO list, so its artist, album and track are kept there too.
            if (file.GetTag(TagLib.TagTypes.RiffInfo) is TagLib.Riff.InfoTag info)
            {
                info.SetValue("IART", tag.Performers.Length > 0 ? string.Join("; ", tag.Performers) : null);
                info.SetValue("IPRD", tag.Album);
                info.SetValue("ITRK", tag.Track > 0 ? tag.Track.ToString(CultureInfo.InvariantCulture) : null);
            }
            file.Save();
            return null;
        }
        catch (TagLib.UnsupportedFormatException) { return "tags can't be written to this kind of file"; }
        catch (TagLib.CorruptFileException) { return "the file is damaged, so its tags were not written"; }
        catch (UnauthorizedAccessException) { return "the file can't be changed: access was denied"; }
        catch (IOException e) { return e.Message; }
    }

    /// <summary>
    /// Properties by their Windows names (such as System.Audio.EncodingBitrate), as text; a name
    /// the file has no value for is left out.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ReadNamed(string path, IReadOnlyList<string> names)
    {
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var file = Open(path);
            var tag = file.Tag;
            var p = file.Properties;
            var (bitrate, duration) = (p.AudioBitrate, p.Duration);
            // LAME and ffmpeg start a constant-bitrate MP3 with an "Info" frame, which holds no sound.
            // TagLib# reads only "Xing" as that header, so it takes the frame for sound and its bitrate,
            // which needn't be the stream's, for the whole stream's: the next frame measures the stream.
            file.Mode = TagLib.File.AccessMode.Read;
            if (p.Codecs.FirstOrDefault() is TagLib.Mpeg.AudioHeader first
                && TagLib.Mpeg.AudioHeader.Find(out var next, file, file.InvariantStartPosition + first.AudioFrameLength, 1))
            {
                file.Seek(file.InvariantStartPosition + TagLib.Mpeg.XingHeader.XingHeaderOffset(first.Version, first.ChannelMode));
                if (file.ReadBlock(4).StartsWith("Info"))
                {
                    next.SetStreamLength(file.InvariantEndPosition - file.InvariantStartPosition - first.AudioFrameLength);
                    (bitrate, duration) = (next.AudioBitrate, next.Duration);
                }
            }
            foreach (var name in names)
            {
                string? value = name switch
                {
                    // Windows gives the bitrate in bits a second, the length in 100-nanosecond units.
                    "System.Audio.EncodingBitrate" => bitrate > 0 ? (bitrate * 1000L).ToString(CultureInfo.InvariantCulture) : null,
                    "System.Audio.SampleRate" => p.AudioSampleRate > 0 ? p.AudioSampleRate.ToString(CultureInfo.InvariantCulture) : null,
                    "System.Audio.ChannelCount" => p.AudioChannels > 0 ? p.AudioChannels.ToString(CultureInfo.InvariantCulture) : null,
                    "System.Audio.SampleSize" => p.BitsPerSample > 0 ? p.BitsPerSample.ToString(CultureInfo.InvariantCulture) : null,
                    "System.Media.Duration" => duration > TimeSpan.Zero ? duration.Ticks.ToString(CultureInfo.InvariantCulture) : null,
                    "System.Audio.Format" => Nullable(p.Description ?? ""),
                    "System.Title" => Nullable(tag.Title ?? ""),
                    "System.Music.Artist" => Nullable(List(tag.Performers)),
                    "System.Music.AlbumArtist" => Nullable(List(tag.AlbumArtists)),
                    "System.Music.AlbumTitle" => Nullable(tag.Album ?? ""),
                    "System.Music.Composer" => Nullable(List(tag.Composers)),
                    "System.Music.Genre" => Nullable(List(tag.Genres)),
                    "System.Media.Year" => tag.Year > 0 ? tag.Year.ToString(CultureInfo.InvariantCulture) : null,
                    "System.Music.TrackNumber" => tag.Track > 0 ? tag.Track.ToString(CultureInfo.InvariantCulture) : null,
                    "System.Music.DiscNumber" => tag.Disc > 0 ? tag.Disc.ToString(CultureInfo.InvariantCulture) : null,
                    _ => null,
                };
                if (value is not null) found[name] = value;
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException) { }
        return found;
    }

    /// <summary>The tags a conversion carries across to the new file.</summary>
    public static AudioTagSet ReadTagSet(string path)
    {
        try
        {
            using var file = Open(path);
            var f = Fields(file);
            return new AudioTagSet(
                Nullable(f[TagField.Title]),
                Nullable(f[TagField.Artist]),
                Nullable(f[TagField.Album]),
                Nullable(f[TagField.AlbumArtist]),
                Nullable(f[TagField.Genre]),
                uint.TryParse(f[TagField.Year], out var year) ? year : null,
                uint.TryParse(f[TagField.Track], out var track) ? track : null,
                Nullable(f[TagField.Composer]),
                file.Tag.Disc > 0 ? file.Tag.Disc.ToString(CultureInfo.InvariantCulture) : null);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return new AudioTagSet(null, null, null, null, null, null, null);
        }
    }

    /// <summary>Puts a tag set into a file already written, for encoders that leave tags until the end.</summary>
    internal static string? WriteTagSet(string path, AudioTagSet tags)
    {
        var fields = new Dictionary<TagField, string>
        {
            [TagField.Title] = tags.Title ?? "",
            [TagField.Artist] = tags.Artist ?? "",
            [TagField.AlbumArtist] = tags.AlbumArtist ?? "",
            [TagField.Album] = tags.Album ?? "",
            [TagField.Composer] = tags.Composer ?? "",
            [TagField.Genre] = tags.Genre ?? "",
            [TagField.Year] = tags.Year?.ToString(CultureInfo.InvariantCulture) ?? "",
            [TagField.Track] = tags.Track?.ToString(CultureInfo.InvariantCulture) ?? "",
        };
        return WriteFields(path, fields);
    }

    private static TagLib.File Open(string path) => TagLib.File.Create(NameRules.ExactPath(path));

    // A list field's names, as the editor shows them: separated by semicolons.
    private static string List(string[]? names) => names is null ? "" : string.Join("; ", names.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()));

    private static string[] Split(string value) =>
        value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static string? Nullable(string value) => value.Length == 0 ? null : value;
}
