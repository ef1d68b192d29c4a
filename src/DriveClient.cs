using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ExplorerNative;

/// <summary>
/// Google Drive's files, changes and trash, asked over HTTP. Answers that come gzipped are
/// unpacked here.
/// </summary>
internal sealed class DriveClient
{
    static long _gzipAnswers;

    /// <summary>How many answers have come gzipped since the start, over every client.</summary>
    public static long GzipAnswers => Interlocked.Read(ref _gzipAnswers);

    internal const string FolderType = "application/vnd.google-apps.folder";

    /// <summary>What a listing asks for of each item.</summary>
    private const string ItemFields = "id,name,mimeType,size,quotaBytesUsed,modifiedTime,parents,trashed,md5Checksum";

    private readonly HttpClient _http = new(GoogleNet.Handler, false) { Timeout = TimeSpan.FromMinutes(2) };
    private readonly string _server;
    private readonly string _credentials;
    private readonly string _api;
    private readonly string _upload;

    /// <summary>How many items one page of a listing asks for.</summary>
    internal int PageSize { get; init; } = 1000;

    /// <summary>How many times a call that met a passing refusal is made again.</summary>
    internal int Retries { get; init; } = 3;

    /// <summary>How long each of those waits may last; the sync engine does longer waits of its own.</summary>
    internal TimeSpan LongestWait { get; init; } = TimeSpan.FromSeconds(20);

    public DriveClient(string? server, string credentialsDirectory)
    {
        _server = server ?? "";
        _credentials = credentialsDirectory;
        var at = GoogleAuth.Addresses(server);
        _api = at.Api;
        _upload = at.Upload;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ExplorerNative (gzip)");
    }

    /// <summary>The bookmark in the change log from which later changes are read.</summary>
    public async Task<string> ChangesStartToken(string? driveId, CancellationToken token)
    {
        string url = "changes/startPageToken" + (driveId is null ? "" : "?supportsAllDrives=true&driveId=" + Uri.EscapeDataString(driveId));
        using var answer = await Json(HttpMethod.Get, url, null, token).ConfigureAwait(false);
        return answer.RootElement.GetProperty("startPageToken").GetString() ?? throw new DriveStatusException(0, "invalid", false, "Drive gave no bookmark");
    }

    /// <summary>The id My Drive's root goes by.</summary>
    public async Task<string> RootId(CancellationToken token)
    {
        using var answer = await Json(HttpMethod.Get, "files/root?fields=id", null, token).ConfigureAwait(false);
        return answer.RootElement.GetProperty("id").GetString()!;
    }

    /// <summary>Every item of a drive, as the size index needs it; null driveId is My Drive.</summary>
    public async Task<List<DriveSizeItem>> ListForSizes(string? driveId, CancellationToken token)
    {
        var items = new List<DriveSizeItem>();
        string scope = driveId is null ? "" : "&corpora=drive&includeItemsFromAllDrives=true&supportsAllDrives=true&driveId=" + Uri.EscapeDataString(driveId);
        await Pages("trashed = false", null, scope, page =>
        {
            foreach (var file in page) items.Add(SizeItem(file));
        }, token).ConfigureAwait(false);
        return items;
    }

    /// <summary>
    /// One page of the change log from the bookmark: each change's id with the item as it is
    /// now (null when it is gone or trashed), and the next page's bookmark or the new start.
    /// </summary>
    public async Task<(List<(string Id, DriveSizeItem? Item)> Changes, string? Next, string? NewStart)> ChangesPage(
        string pageToken, string? driveId, CancellationToken token)
    {
        string url = "changes?pageSize=1000&includeRemoved=true&pageToken=" + Uri.EscapeDataString(pageToken)
            + "&fields=" + Uri.EscapeDataString("nextPageToken,newStartPageToken,changes(fileId,removed,file(" + ItemFields + "))")
            + (driveId is null ? "&restrictToMyDrive=true" : "&supportsAllDrives=true&includeItemsFromAllDrives=true&driveId=" + Uri.EscapeDataString(driveId));
        using var answer = await Json(HttpMethod.Get, url, null, token).ConfigureAwait(false);
        var root = answer.RootElement;
        var changes = new List<(string, DriveSizeItem?)>();
        foreach (var change in root.GetProperty("changes").EnumerateArray())
        {
            string id = change.GetProperty("fileId").GetString()!;
            bool removed = change.TryGetProperty("removed", out var r) && r.GetBoolean();
            DriveSizeItem? item = null;
            if (!removed && change.TryGetProperty("file", out var file)
                && !(file.TryGetProperty("trashed", out var t) && t.GetBoolean()))
                item = SizeItem(file);
            changes.Add((id, item));
        }
        return (changes, Text(root, "nextPageToken"), Text(root, "newStartPageToken"));
    }

    /// <summary>What Drive says about one item now; null when it is gone or in the trash.</summary>
    public async Task<DriveFound?> FileNow(string id, CancellationToken token)
    {
        try
        {
            using var answer = await Json(HttpMethod.Get, "files/" + Uri.EscapeDataString(id) + "?supportsAllDrives=true&fields=" + ItemFields, null, token).ConfigureAwait(false);
            var file = answer.RootElement;
            return file.TryGetProperty("trashed", out var t) && t.GetBoolean() ? null : Found(file);
        }
        catch (DriveStatusException e) when (e.Status == 404)
        {
            return null;
        }
    }

    /// <summary>Puts one item in Drive's trash.</summary>
    public Task Trash(string id, CancellationToken token) => Update(id, trashed: true, token: token);

    /// <summary>One item as Drive has it, whatever its state; null when there is no such item.</summary>
    public async Task<(DriveFound Item, bool Trashed)?> Item(string id, CancellationToken token)
    {
        try
        {
            using var answer = await Json(HttpMethod.Get, "files/" + Uri.EscapeDataString(id) + "?supportsAllDrives=true&fields=" + ItemFields, null, token).ConfigureAwait(false);
            var file = answer.RootElement;
            return (Found(file), file.TryGetProperty("trashed", out var t) && t.GetBoolean());
        }
        catch (DriveStatusException e) when (e.Status == 404)
        {
            return null;
        }
    }

    /// <summary>Fields of one item that listings do not carry, such as its link or what may be done to it.</summary>
    public async Task<JsonElement> Details(string id, string fields, CancellationToken token)
    {
        using var answer = await Json(HttpMethod.Get, "files/" + Uri.EscapeDataString(id) + "?supportsAllDrives=true&fields=" + Uri.EscapeDataString(fields), null, token).ConfigureAwait(false);
        return answer.RootElement.Clone();
    }

    /// <summary>Everything a query finds, a page at a time, in the order asked for.</summary>
    public Task List(string query, string? orderBy, Action<List<DriveFound>> page, CancellationToken token) =>
        Pages(query, orderBy, "", files => page(files.Select(Found).ToList()), token);

    /// <summary>A folder's items, the trashed ones or the ones not trashed.</summary>
    public async Task<List<DriveFound>> Children(string folderId, bool trashed, CancellationToken token)
    {
        var found = new List<DriveFound>();
        await List(InParents(folderId) + " and trashed = " + (trashed ? "true" : "false"), "folder,name", found.AddRange, token).ConfigureAwait(false);
        return found;
    }

    /// <summary>A folder's items that are not trashed, each with its checksum (none for folders and documents).</summary>
    public async Task<List<(DriveFound Item, string? Md5)>> ChildrenWithChecksums(string folderId, CancellationToken token)
    {
        var found = new List<(DriveFound, string?)>();
        await Pages(InParents(folderId) + " and trashed = false", "folder,name", "", page =>
        {
            foreach (var file in page) found.Add((Found(file), Text(file, "md5Checksum")));
        }, token).ConfigureAwait(false);
        return found;
    }

    /// <summary>The query clause for the items in a folder.</summary>
    public static string InParents(string folderId) => "'" + Quote(folderId) + "' in parents";

    /// <summary>A string as a quoted value of Drive's query language takes it.</summary>
    public static string Quote(string text) => text.Replace("\\", "\\\\").Replace("'", "\\'");

    /// <summary>Makes a folder, or an empty file, in the folder.</summary>
    public async Task<DriveFound> Create(string parentId, string name, string? mimeType, DateTime? modifiedUtc, CancellationToken token)
    {
        var body = new JsonObject { ["name"] = name, ["parents"] = new JsonArray(parentId) };
        if (mimeType is not null) body["mimeType"] = mimeType;
        if (modifiedUtc is { } m) body["modifiedTime"] = Rfc3339(m);
        using var answer = await Json(HttpMethod.Post, "files?supportsAllDrives=true&fields=" + ItemFields, body, token).ConfigureAwait(false);
        return Found(answer.RootElement);
    }

    /// <summary>Renames, moves, trashes or restores an item, or sets its time.</summary>
    public async Task<DriveFound> Update(string id, string? name = null, string? addParent = null, string? removeParent = null,
        bool? trashed = null, DateTime? modifiedUtc = null, CancellationToken token = default)
    {
        var body = new JsonObject();
        if (name is not null) body["name"] = name;
        if (trashed is { } t) body["trashed"] = t;
        if (modifiedUtc is { } m) body["modifiedTime"] = Rfc3339(m);
        string url = "files/" + Uri.EscapeDataString(id) + "?supportsAllDrives=true&fields=" + ItemFields
            + (addParent is null ? "" : "&addParents=" + Uri.EscapeDataString(addParent))
            + (removeParent is null ? "" : "&removeParents=" + Uri.EscapeDataString(removeParent));
        using var answer = await Json(HttpMethod.Patch, url, body, token).ConfigureAwait(false);
        return Found(answer.RootElement);
    }

    /// <summary>Copies a file into a folder under a name.</summary>
    public async Task<DriveFound> Copy(string id, string parentId, string name, CancellationToken token)
    {
        var body = new JsonObject { ["name"] = name, ["parents"] = new JsonArray(parentId) };
        using var answer = await Json(HttpMethod.Post, "files/" + Uri.EscapeDataString(id) + "/copy?supportsAllDrives=true&fields=" + ItemFields, body, token).ConfigureAwait(false);
        return Found(answer.RootElement);
    }

    /// <summary>Deletes an item for good.</summary>
    public async Task Delete(string id, CancellationToken token) =>
        (await Json(HttpMethod.Delete, "files/" + Uri.EscapeDataString(id) + "?supportsAllDrives=true", null, token).ConfigureAwait(false)).Dispose();

    /// <summary>Deletes everything in the trash for good.</summary>
    public async Task EmptyTrash(CancellationToken token) =>
        (await Json(HttpMethod.Delete, "files/trash", null, token).ConfigureAwait(false)).Dispose();

    /// <summary>Lets anyone with the link read the item.</summary>
    public async Task ShareWithAnyone(string id, CancellationToken token) =>
        (await Json(HttpMethod.Post, "files/" + Uri.EscapeDataString(id) + "/permissions?supportsAllDrives=true",
            new JsonObject { ["type"] = "anyone", ["role"] = "reader" }, token).ConfigureAwait(false)).Dispose();

    /// <summary>Bytes of the storage quota in use, and the quota; a limit of zero is no limit.</summary>
    public async Task<(long Used, long Limit)> Quota(CancellationToken token)
    {
        using var answer = await Json(HttpMethod.Get, "about?fields=" + Uri.EscapeDataString("user,storageQuota(limit,usage)"), null, token).ConfigureAwait(false);
        var quota = answer.RootElement.GetProperty("storageQuota");
        return (Number(quota, "usage"), Number(quota, "limit"));
    }

    /// <summary>Reads the file's bytes from offset into the buffer; how many came.</summary>
    public async Task<int> Download(string id, long offset, Memory<byte> into, CancellationToken token)
    {
        if (into.Length == 0) return 0;
        using var answer = await Send(() =>
        {
            var request = new HttpRequestMessage(HttpMethod.Get, _api + "files/" + Uri.EscapeDataString(id) + "?alt=media&supportsAllDrives=true");
            request.Headers.Range = new RangeHeaderValue(offset, offset + into.Length - 1);
            return request;
        }, false, token, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        if (answer.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) return 0;
        await using var body = await answer.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        int filled = 0;
        while (filled < into.Length)
        {
            int read = await body.ReadAsync(into[filled..], token).ConfigureAwait(false);
            if (read <= 0) break;
            filled += read;
        }
        return filled;
    }

    /// <summary>
    /// Opens a resumable upload: a new file in the folder, or new bytes for an existing file when
    /// replaceId is given. The address the pieces go to.
    /// </summary>
    public async Task<Uri> StartUpload(string? replaceId, string? parentId, string name, DateTime? modifiedUtc, long? length, CancellationToken token)
    {
        var body = new JsonObject { ["name"] = name };
        if (replaceId is null && parentId is not null) body["parents"] = new JsonArray(parentId);
        if (modifiedUtc is { } m) body["modifiedTime"] = Rfc3339(m);
        string url = _upload + "files" + (replaceId is null ? "" : "/" + Uri.EscapeDataString(replaceId))
            + "?uploadType=resumable&supportsAllDrives=true";
        using var answer = await Send(() =>
        {
            var request = new HttpRequestMessage(replaceId is null ? HttpMethod.Post : HttpMethod.Patch, url)
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
            };
            if (length is { } l) request.Headers.Add("X-Upload-Content-Length", l.ToString(CultureInfo.InvariantCulture));
            return request;
        }, true, token).ConfigureAwait(false);
        return answer.Headers.Location ?? throw new DriveStatusException((int)answer.StatusCode, "noUploadAddress", false, "Drive gave nowhere to send the file");
    }

    /// <summary>
    /// Sends one piece of an upload at offset; total is given with the last piece only. How much
    /// Drive holds now, and the file once the last piece is in.
    /// </summary>
    public async Task<(long Received, DriveFound? Done)> PutPiece(Uri session, long offset, ReadOnlyMemory<byte> piece, long? total, CancellationToken token)
    {
        string range = piece.Length == 0
            ? "bytes */" + (total?.ToString(CultureInfo.InvariantCulture) ?? "*")
            : $"bytes {offset}-{offset + piece.Length - 1}/" + (total?.ToString(CultureInfo.InvariantCulture) ?? "*");
        HttpResponseMessage answer;
        try
        {
            answer = await Send(() =>
            {
                var request = new HttpRequestMessage(HttpMethod.Put, session) { Content = new ReadOnlyMemoryContent(piece) };
                request.Content.Headers.TryAddWithoutValidation("Content-Range", range);
                return request;
            }, true, token, retries: 0).ConfigureAwait(false);
        }
        catch (Exception e) when (e is UnknownIfLandedException or DriveStatusException { Transient: true })
        {
            // A piece cut off on the way, or refused for now, is not lost: Drive says how much it
            // kept, and the upload goes on from there.
            return await Probe(session, total, token).ConfigureAwait(false);
        }
        using (answer) return await Settled(answer, token).ConfigureAwait(false);
    }

    /// <summary>Asks how much of an upload Drive holds, and the file when it is all there.</summary>
    public async Task<(long Received, DriveFound? Done)> Probe(Uri session, long? total, CancellationToken token)
    {
        string range = "bytes */" + (total?.ToString(CultureInfo.InvariantCulture) ?? "*");
        using var answer = await Send(() =>
        {
            var request = new HttpRequestMessage(HttpMethod.Put, session) { Content = new ByteArrayContent([]) };
            request.Content.Headers.TryAddWithoutValidation("Content-Range", range);
            return request;
        }, false, token).ConfigureAwait(false);
        return await Settled(answer, token).ConfigureAwait(false);
    }

    private static async Task<(long, DriveFound?)> Settled(HttpResponseMessage answer, CancellationToken token)
    {
        if ((int)answer.StatusCode == 308)
        {
            // "bytes=0-41" means 42 bytes are held; no Range at all means none.
            if (answer.Headers.TryGetValues("Range", out var ranges)
                && ranges.FirstOrDefault() is { } held && held.LastIndexOf('-') is var dash and > 0
                && long.TryParse(held[(dash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out long last))
                return (last + 1, null);
            return (0, null);
        }
        using var json = JsonDocument.Parse(await answer.Content.ReadAsStringAsync(token).ConfigureAwait(false));
        var done = Found(json.RootElement);
        return (done.Size, done);
    }

    // ---------------------------------------------------------------- the plumbing

    private async Task Pages(string query, string? orderBy, string scope, Action<List<JsonElement>> page, CancellationToken token)
    {
        string? next = null;
        do
        {
            string url = "files?pageSize=" + PageSize + "&supportsAllDrives=true&q=" + Uri.EscapeDataString(query)
                + (orderBy is null ? "" : "&orderBy=" + Uri.EscapeDataString(orderBy))
                + "&fields=" + Uri.EscapeDataString("nextPageToken,files(" + ItemFields + ")") + scope
                + (next is null ? "" : "&pageToken=" + Uri.EscapeDataString(next));
            using var answer = await Json(HttpMethod.Get, url, null, token).ConfigureAwait(false);
            var root = answer.RootElement;
            page(root.GetProperty("files").EnumerateArray().Select(f => f.Clone()).ToList());
            next = Text(root, "nextPageToken");
        } while (next is not null);
    }

    private async Task<JsonDocument> Json(HttpMethod method, string relative, JsonNode? body, CancellationToken token)
    {
        bool changes = method != HttpMethod.Get;
        using var answer = await Send(() => new HttpRequestMessage(method, _api + relative)
        {
            Content = body is null ? null : new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        }, changes, token).ConfigureAwait(false);
        string text = await Read(answer, token).ConfigureAwait(false);
        return JsonDocument.Parse(text.Length == 0 ? "{}" : text);
    }

    /// <summary>
    /// Sends a request with a token, once more with a new token after a 401, and again after a
    /// passing refusal (a rate limit, a busy server) as Google asks. A request that changes
    /// something and is cut off after it went throws <see cref="UnknownIfLandedException"/>.
    /// </summary>
    private async Task<HttpResponseMessage> Send(Func<HttpRequestMessage> make, bool changes, CancellationToken token,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead, int? retries = null)
    {
        bool renewed = false;
        int most = retries ?? Retries;
        for (int attempt = 0; ; attempt++)
        {
            string access = await GoogleAuth.AccessTokenAsync(_server, _credentials, false, token).ConfigureAwait(false);
            using var request = make();
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
            request.Headers.AcceptEncoding.ParseAdd("gzip");
            HttpResponseMessage answer;
            try
            {
                answer = await _http.SendAsync(request, completion, token).ConfigureAwait(false);
            }
            catch (Exception e) when (!token.IsCancellationRequested && e is HttpRequestException or IOException or TaskCanceledException)
            {
                bool neverSent = e.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionRefused or SocketError.HostNotFound or SocketError.HostUnreachable or SocketError.NetworkUnreachable };
                if (changes && !neverSent)
                    throw new UnknownIfLandedException("the connection to Google Drive was cut off: " + GoogleNet.Reason(e), e);
                if (attempt < most)
                {
                    await Task.Delay(Wait(attempt, null), token).ConfigureAwait(false);
                    continue;
                }
                throw new DriveStatusException(0, "network", true, "Google Drive did not answer: " + GoogleNet.Reason(e));
            }
            if (answer.IsSuccessStatusCode || (int)answer.StatusCode == 308 || answer.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                return answer;
            using (answer)
            {
                if (answer.StatusCode == HttpStatusCode.Unauthorized && !renewed)
                {
                    renewed = true;
                    await GoogleAuth.AccessTokenAsync(_server, _credentials, true, token).ConfigureAwait(false);
                    attempt--;
                    continue;
                }
                var refusal = await Refusal(answer, token).ConfigureAwait(false);
                if (refusal is DriveStatusException { Transient: true } passing && attempt < most)
                {
                    var after = answer.Headers.RetryAfter?.Delta;
                    GoogleDrive.Trace($"drive: {passing.Status} {passing.Reason}, asking again");
                    await Task.Delay(Wait(attempt, after), token).ConfigureAwait(false);
                    continue;
                }
                throw refusal;
            }
        }
    }

    private TimeSpan Wait(int attempt, TimeSpan? after)
    {
        var wait = SyncBackoff.Delay(attempt, after, Random.Shared.NextDouble());
        return wait > LongestWait ? LongestWait : wait;
    }

    /// <summary>Google's refusal, in its own words, as the exception the callers tell apart.</summary>
    internal static async Task<Exception> Refusal(HttpResponseMessage answer, CancellationToken token)
    {
        int status = (int)answer.StatusCode;
        string reason = "", message = answer.ReasonPhrase ?? "";
        try
        {
            using var json = JsonDocument.Parse(await Read(answer, token).ConfigureAwait(false));
            if (json.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
            {
                message = Text(error, "message") ?? message;
                if (error.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Array
                    && errors.GetArrayLength() > 0)
                    reason = Text(errors[0], "reason") ?? "";
            }
        }
        catch (JsonException) { }
        return Refusal(status, reason, message);
    }

    internal static Exception Refusal(int status, string reason, string message)
    {
        if (reason is "storageQuotaExceeded" or "quotaExceeded" or "teamDriveFileLimitExceeded")
            return new DriveQuotaException("Google Drive is full: " + message, false);
        bool transient = status is 429 or 500 or 502 or 503 or 504
            || (status == 403 && reason is "rateLimitExceeded" or "userRateLimitExceeded" or "sharingRateLimitExceeded");
        return new DriveStatusException(status, reason, transient,
            $"Google Drive answered {status}" + (message.Length > 0 ? ": " + message.TrimEnd('.') : ""));
    }

    private static async Task<string> Read(HttpResponseMessage answer, CancellationToken token)
    {
        var bytes = await answer.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
        if (answer.Content.Headers.ContentEncoding.Contains("gzip", StringComparer.OrdinalIgnoreCase))
        {
            Interlocked.Increment(ref _gzipAnswers);
            using var unpacked = new GZipStream(new MemoryStream(bytes), System.IO.Compression.CompressionMode.Decompress);
            using var text = new StreamReader(unpacked, Encoding.UTF8);
            return await text.ReadToEndAsync(token).ConfigureAwait(false);
        }
        return Encoding.UTF8.GetString(bytes);
    }

    internal static DriveFound Found(JsonElement file)
    {
        string parent = file.TryGetProperty("parents", out var parents) && parents.ValueKind == JsonValueKind.Array
            && parents.GetArrayLength() > 0 ? parents[0].GetString() ?? "" : "";
        return new DriveFound(Text(file, "id") ?? "", Text(file, "name") ?? "", Text(file, "mimeType") ?? "",
            Number(file, "size"), Time(file, "modifiedTime"), parent);
    }

    private static DriveSizeItem SizeItem(JsonElement file)
    {
        var found = Found(file);
        long size = file.TryGetProperty("quotaBytesUsed", out _) ? Number(file, "quotaBytesUsed") : found.Size;
        return new DriveSizeItem(found.Id, found.ParentId.Length == 0 ? null : found.ParentId, found.IsFolder ? 0 : size,
            found.IsFolder, !(file.TryGetProperty("trashed", out var t) && t.GetBoolean()), found.Name, found.Modified.Ticks);
    }

    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static long Number(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && (v.ValueKind == JsonValueKind.Number ? v.TryGetInt64(out var n)
            : long.TryParse(v.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out n)) ? n : 0;

    private static DateTime Time(JsonElement e, string name) =>
        Text(e, name) is { } text && DateTime.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : DateTime.MinValue;

    internal static string Rfc3339(DateTime utc) =>
        (utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : utc).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>Drive answered with a status that is not success.</summary>
    public sealed class DriveStatusException : Exception
    {
        /// <summary>The HTTP status; zero when there was no answer.</summary>
        public int Status { get; }

        /// <summary>Google's own word for it, the first error's reason, such as "rateLimitExceeded".</summary>
        public string Reason { get; }

        /// <summary>Whether asking again later may work.</summary>
        public bool Transient { get; }

        public DriveStatusException(int status, string reason, bool transient, string message)
            : base(message)
        {
            Status = status;
            Reason = reason;
            Transient = transient;
        }
    }

    /// <summary>
    /// A request that changes something was cut off, so whether Drive carried it out is not known.
    /// </summary>
    public sealed class UnknownIfLandedException : Exception
    {
        public UnknownIfLandedException(string message, Exception? inner = null) : base(message, inner) { }

        /// <summary>Whether the error, or any error inside it, is one of these.</summary>
        public static bool In(Exception error)
        {
            for (Exception? e = error; e != null; e = e.InnerException)
                if (e is UnknownIfLandedException) return true;
            return false;
        }
    }
}
