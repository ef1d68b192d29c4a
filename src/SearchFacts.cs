using System.Globalization;
using System.Text;

namespace ExplorerNative;

/// <summary>
/// The terms of a search that are facts about a file rather than words of its name:
/// size&gt;100mb and size&lt;1mb (bytes, kb, mb, gb, tb; 1,024 to the next), modified:today,
/// modified:yesterday, modified:thisweek, modified:thismonth, modified:7d (the last 7 days) and
/// modified:2025, and kind:folder, file, audio, video, image, document or archive. Sizes and dates
/// narrow one another (size&gt;1mb size&lt;5mb is a range); kinds add up (kind:audio kind:video is
/// either). A size fact only a file can meet.
/// </summary>
internal sealed class SearchFacts
{
    private long? _larger;   // the size must be more than this
    private long? _smaller;  // the size must be less than this
    private DateTime? _from; // modified at or after
    private DateTime? _until; // modified before
    private readonly List<SearchKind> _kinds = new();

    private static readonly HashSet<string> AudioExtensions = Set(
        "mp3", "flac", "wav", "m4a", "m4b", "aac", "ogg", "oga", "opus", "wma", "aif", "aiff", "aifc", "alac",
        "ape", "tta", "wv", "mka", "mid", "midi", "amr", "ac3", "dts", "mpc", "spx", "cda", "dsf", "dff", "mp2");
    private static readonly HashSet<string> VideoExtensions = Set(
        "mp4", "m4v", "mkv", "avi", "mov", "wmv", "webm", "mpg", "mpeg", "m2v", "flv", "ts", "mts", "m2ts",
        "3gp", "3g2", "vob", "ogv", "asf", "divx", "rm", "rmvb");
    private static readonly HashSet<string> ImageExtensions = Set(
        "jpg", "jpeg", "jpe", "jfif", "png", "gif", "bmp", "dib", "tif", "tiff", "webp", "heic", "heif", "avif",
        "jxl", "ico", "svg", "psd", "raw", "cr2", "cr3", "nef", "arw", "dng", "orf", "rw2", "raf", "tga", "emf", "wmf");
    private static readonly HashSet<string> DocumentExtensions = Set(
        "txt", "md", "rtf", "pdf", "doc", "docx", "docm", "dot", "dotx", "odt", "ott", "xls", "xlsx", "xlsm",
        "ods", "csv", "tsv", "ppt", "pptx", "pps", "ppsx", "odp", "epub", "mobi", "pages", "numbers", "key",
        "tex", "xps", "oxps", "one", "wpd", "htm", "html", "log");
    private static readonly HashSet<string> ArchiveExtensions = Set(
        "zip", "7z", "rar", "tar", "gz", "tgz", "bz2", "tbz", "tbz2", "xz", "txz", "zst", "tzst", "lz", "lzma",
        "z", "cab", "iso", "arj", "lzh", "wim", "cpio", "zipx");

    private static HashSet<string> Set(params string[] extensions) => new(extensions, StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether any fact was taken.</summary>
    public bool Any => _larger.HasValue || _smaller.HasValue || _from.HasValue || _until.HasValue || _kinds.Count > 0;

    /// <summary>
    /// Takes one search term when it is a fact, reading relative dates against
    /// <paramref name="now"/>. A term that is not (or is a fact with a value that can't be read,
    /// such as kind:nothing) is left to be a word of the name.
    /// </summary>
    public bool TryTake(string token, DateTime now)
    {
        if (string.IsNullOrEmpty(token)) return false;
        var text = token.AsSpan().Trim();
        if (text.StartsWith("size", StringComparison.OrdinalIgnoreCase)) return TakeSize(text[4..]);
        if (text.StartsWith("modified:", StringComparison.OrdinalIgnoreCase)) return TakeModified(text[9..], now);
        if (text.StartsWith("kind:", StringComparison.OrdinalIgnoreCase)) return TakeKind(text[5..]);
        return false;
    }

    private bool TakeSize(ReadOnlySpan<char> rest)
    {
        if (rest.Length < 2) return false;
        bool more = rest[0] == '>';
        if (!more && rest[0] != '<') return false;
        rest = rest[1..];
        bool orEqual = rest.Length > 0 && rest[0] == '=';
        if (orEqual) rest = rest[1..];

        int unitAt = 0;
        while (unitAt < rest.Length && (char.IsAsciiDigit(rest[unitAt]) || rest[unitAt] is '.' or ',')) unitAt++;
        if (unitAt == 0) return false;
        var digits = rest[..unitAt].ToString().Replace(',', '.');
        if (!double.TryParse(digits, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double amount)) return false;
        long unit = rest[unitAt..].ToString().ToLowerInvariant() switch
        {
            "" or "b" or "byte" or "bytes" => 1L,
            "k" or "kb" or "kib" => 1L << 10,
            "m" or "mb" or "mib" => 1L << 20,
            "g" or "gb" or "gib" => 1L << 30,
            "t" or "tb" or "tib" => 1L << 40,
            _ => 0L,
        };
        if (unit == 0) return false;
        double bytes = Math.Round(amount * unit);
        if (bytes > long.MaxValue / 2) bytes = long.MaxValue / 2;
        long limit = (long)bytes;

        if (more)
        {
            // "More than or equal to n" is "more than n - 1".
            long above = orEqual ? limit - 1 : limit;
            _larger = _larger is { } had ? Math.Max(had, above) : above;
        }
        else
        {
            long below = orEqual ? limit + 1 : limit;
            _smaller = _smaller is { } had ? Math.Min(had, below) : below;
        }
        return true;
    }

    private bool TakeModified(ReadOnlySpan<char> value, DateTime now)
    {
        DateTime today = now.Date;
        DateTime from;
        DateTime? until;
        string word = value.ToString().ToLowerInvariant();
        switch (word)
        {
            case "today":
                from = today; until = today.AddDays(1);
                break;
            case "yesterday":
                from = today.AddDays(-1); until = today;
                break;
            case "thisweek":
                // The week starts on the day the user's settings start it on.
                int back = ((int)today.DayOfWeek - (int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek + 7) % 7;
                from = today.AddDays(-back); until = from.AddDays(7);
                break;
            case "thismonth":
                from = new DateTime(today.Year, today.Month, 1, 0, 0, 0, today.Kind); until = from.AddMonths(1);
                break;
            default:
                if (word.Length >= 2 && word[^1] == 'd'
                    && int.TryParse(word.AsSpan(0, word.Length - 1), NumberStyles.None, CultureInfo.InvariantCulture, out int days)
                    && days is > 0 and <= 36500)
                {
                    from = now.AddDays(-days); until = null;
                    break;
                }
                if (word.Length == 4
                    && int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out int year)
                    && year is >= 1601 and <= 9998)
                {
                    from = new DateTime(year, 1, 1, 0, 0, 0, today.Kind); until = from.AddYears(1);
                    break;
                }
                return false;
        }

        _from = _from is { } hadFrom && hadFrom > from ? hadFrom : from;
        if (until is { } end) _until = _until is { } hadUntil && hadUntil < end ? hadUntil : end;
        return true;
    }

    private bool TakeKind(ReadOnlySpan<char> value)
    {
        SearchKind? kind = value.ToString().ToLowerInvariant() switch
        {
            "folder" or "folders" or "dir" or "directory" => SearchKind.Folder,
            "file" or "files" => SearchKind.File,
            "audio" or "music" or "sound" => SearchKind.Audio,
            "video" or "videos" or "movie" => SearchKind.Video,
            "image" or "images" or "picture" or "pictures" or "photo" or "photos" => SearchKind.Image,
            "document" or "documents" or "doc" or "docs" => SearchKind.Document,
            "archive" or "archives" or "compressed" => SearchKind.Archive,
            _ => null,
        };
        if (kind is not { } taken) return false;
        if (!_kinds.Contains(taken)) _kinds.Add(taken);
        return true;
    }

    /// <summary>
    /// Whether an item meets every fact taken. <paramref name="modified"/> is local time, and a
    /// default one (not known) meets no date fact; a folder, or a file of unknown size, meets no
    /// size fact.
    /// </summary>
    public bool Fits(ReadOnlySpan<char> name, bool isDir, long size, DateTime modified)
    {
        if (_larger.HasValue || _smaller.HasValue)
        {
            if (isDir || size < 0) return false;
            if (_larger is { } above && size <= above) return false;
            if (_smaller is { } below && size >= below) return false;
        }
        if (_from.HasValue || _until.HasValue)
        {
            if (modified == default) return false;
            if (_from is { } from && modified < from) return false;
            if (_until is { } until && modified >= until) return false;
        }
        if (_kinds.Count > 0)
        {
            bool any = false;
            foreach (var kind in _kinds)
                if (IsKind(kind, name, isDir)) { any = true; break; }
            if (!any) return false;
        }
        return true;
    }

    private static bool IsKind(SearchKind kind, ReadOnlySpan<char> name, bool isDir)
    {
        if (kind == SearchKind.Folder) return isDir;
        if (isDir) return false;
        if (kind == SearchKind.File) return true;
        int dot = name.LastIndexOf('.');
        if (dot < 0 || dot == name.Length - 1) return false;
        string extension = name[(dot + 1)..].ToString();
        var set = kind switch
        {
            SearchKind.Audio => AudioExtensions,
            SearchKind.Video => VideoExtensions,
            SearchKind.Image => ImageExtensions,
            SearchKind.Document => DocumentExtensions,
            _ => ArchiveExtensions,
        };
        return set.Contains(extension);
    }

    private const string FolderType = "application/vnd.google-apps.folder";

    /// <summary>
    /// The facts as Google Drive query clauses, joined with "and", ready to be added to a query
    /// with another "and"; empty when there are none Drive can ask about. Drive can't ask about
    /// size, so size facts are left to <see cref="Fits"/>; dates go in UTC.
    /// </summary>
    public string DriveClauses()
    {
        var clauses = new List<string>();
        if (_from is { } from) clauses.Add($"modifiedTime >= '{DriveTime(from)}'");
        if (_until is { } until) clauses.Add($"modifiedTime < '{DriveTime(until)}'");
        if (_larger.HasValue || _smaller.HasValue) clauses.Add($"mimeType != '{FolderType}'");

        if (_kinds.Count > 0)
        {
            var either = new List<string>();
            foreach (var kind in _kinds)
                either.Add(DriveKind(kind));
            clauses.Add(either.Count == 1 ? either[0] : "(" + string.Join(" or ", either) + ")");
        }
        return string.Join(" and ", clauses);
    }

    private static string DriveTime(DateTime local)
    {
        var utc = local.Kind == DateTimeKind.Utc ? local : DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime();
        return utc.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
    }

    private static string DriveKind(SearchKind kind)
    {
        switch (kind)
        {
            case SearchKind.Folder: return $"mimeType = '{FolderType}'";
            case SearchKind.File: return $"mimeType != '{FolderType}'";
            case SearchKind.Audio: return "mimeType contains 'audio/'";
            case SearchKind.Video: return "mimeType contains 'video/'";
            case SearchKind.Image: return "(mimeType contains 'image/' or mimeType = 'application/vnd.google-apps.photo')";
            case SearchKind.Document:
                return "(" + string.Join(" or ", new[]
                {
                    "mimeType contains 'text/'",
                    "mimeType = 'application/pdf'",
                    "mimeType = 'application/rtf'",
                    "mimeType = 'application/epub+zip'",
                    "mimeType = 'application/msword'",
                    "mimeType = 'application/vnd.ms-excel'",
                    "mimeType = 'application/vnd.ms-powerpoint'",
                    "mimeType contains 'application/vnd.openxmlformats-officedocument.'",
                    "mimeType contains 'application/vnd.oasis.opendocument.'",
                    "mimeType = 'application/vnd.google-apps.document'",
                    "mimeType = 'application/vnd.google-apps.spreadsheet'",
                    "mimeType = 'application/vnd.google-apps.presentation'",
                }) + ")";
            default:
                return "(" + string.Join(" or ", new[]
                {
                    "mimeType = 'application/zip'",
                    "mimeType = 'application/x-zip-compressed'",
                    "mimeType = 'application/x-7z-compressed'",
                    "mimeType = 'application/x-rar-compressed'",
                    "mimeType = 'application/vnd.rar'",
                    "mimeType = 'application/x-tar'",
                    "mimeType = 'application/gzip'",
                    "mimeType = 'application/x-gzip'",
                    "mimeType = 'application/x-bzip2'",
                    "mimeType = 'application/x-xz'",
                    "mimeType = 'application/zstd'",
                    "mimeType = 'application/vnd.ms-cab-compressed'",
                    "mimeType = 'application/x-iso9660-image'",
                }) + ")";
        }
    }
}
