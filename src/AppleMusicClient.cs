using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ExplorerNative;

// Apple Music web API (https://amp-api.music.apple.com): browse, search and discover songs,
// albums, artists, playlists and radio stations with the user's own subscription. The app
// never fetches the media itself.
//
// Two tokens are involved. The developer token is a JWT that Apple writes out in its public
// web player's JavaScript; this reads it out of the player's script bundle. The
// media-user-token identifies whose subscription counts; it comes from cookies, and no
// sign-in page of ours can get one because Apple marks it HttpOnly.
internal sealed class AppleMusicClient
{
    // Apple's own hosts, unless the settings AppleMusicWebService and AppleMusicWebPlayer name
    // others: the start sets these from them.
    internal static string AmpApi { get; set; } = "https://amp-api.music.apple.com";
    internal static string Home { get; set; } = "https://music.apple.com";

    // The first reply says how many songs there are in all, so the rest of the pages are
    // asked for together rather than one after another.
    internal const int PagesAtOnce = 16;
    private const int RatingsPerRequest = 200;

    /// <summary>
    /// The handler is shared and not owned by this client (disposeHandler false). The one static
    /// HttpClient serves every instance and every concurrent request.
    /// </summary>
    private static readonly HttpClient Http = new(GoogleNet.Handler, false) { Timeout = TimeSpan.FromSeconds(30) };
    private readonly string _userToken;

    private string? _developerToken;
    private string? _storefront;
    private readonly SemaphoreSlim _startGate = new(1, 1);

    // The real request is left in for production, and a test can stand a fake in place of it.
    internal static Func<HttpRequestMessage, HttpResponseMessage>? FakeForTests;

    public AppleMusicClient(string mediaUserToken)
    {
        _userToken = mediaUserToken.Trim();
    }

    public string Storefront => _storefront ?? "us";

    // The value can be pasted as the bare token, or as music.apple.com's cookies in
    // Netscape form. The bare token never holds a tab or a line break, so lines that do are
    // refused until a media-user-token cookie for a Apple Music host turns up among them.
    public static string? TokenFromCookies(string text)
    {
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // Curl writes HttpOnly cookies with this ten-character prefix on an otherwise normal
            // line, so it is stripped before the comment test below; without that, the one cookie
            // being looked for would be skipped as a comment.
            if (line.StartsWith("#HttpOnly_", StringComparison.Ordinal)) line = line[10..]; // Curl's own marking, not a comment
            if (line.Length == 0 || line[0] == '#') continue;
            var parts = line.Split('\t');
            // Netscape cookie lines have seven tab-separated fields: the domain is field 0, the
            // name is field 5 and the value is field 6. The domain only has to end with the host,
            // so a leading dot or a subdomain still matches.
            if (parts.Length >= 7 && parts[5] == "media-user-token"
                && parts[0].EndsWith("music.apple.com", StringComparison.OrdinalIgnoreCase)
                && parts[6].Trim().Length > 0) return parts[6].Trim();
        }
        var whole = text.Trim();
        // The bare-token fallback only runs when no cookie line matched. It accepts text longer
        // than 40 characters with no tab, line break or space, so a cookie file with no matching
        // line returns null instead of being taken as the token.
        if (whole.Length > 40 && !whole.Contains('\t') && !whole.Contains('\n') && !whole.Contains(' ')) return whole;
        return null;
    }

    public async Task StartAsync(CancellationToken token)
    {
        await _startGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // A second caller waits on the gate and then returns here once the first has filled
            // both values. A start that threw leaves them unset, so the next call tries again.
            if (_developerToken is not null && _storefront is not null) return;

            var began = Environment.TickCount64;
            // `??=` keeps a developer token fetched on an earlier attempt whose account call then
            // failed, so a retry only repeats the account request.
            _developerToken ??= await DeveloperTokenAsync(token).ConfigureAwait(false);
            var tokenAt = Environment.TickCount64;

            using var account = await GetAsync("/v1/me/account?meta=subscription", token).ConfigureAwait(false);
            AppleMusic.Trace?.Invoke($"sign-in: token {tokenAt - began}ms, account {Environment.TickCount64 - tokenAt}ms");
            if (account.RootElement.TryGetProperty("meta", out var meta)
                && meta.TryGetProperty("subscription", out var sub))
            {
                if (sub.ValueKind == JsonValueKind.Object)
                {
                    // Only an explicit false is refused. A missing or non-boolean "active" lets
                    // sign-in go ahead.
                    if (sub.TryGetProperty("active", out var active) && active.ValueKind == JsonValueKind.False)
                        throw new AppleMusicException("Your Apple Music subscription isn't active.");
                    if (sub.TryGetProperty("storefront", out var sf) && sf.ValueKind == JsonValueKind.String)
                        _storefront = sf.GetString();
                }
            }
            // Any reply without a string storefront falls back to "us", so `_storefront` is never
            // null after a successful start.
            _storefront ??= "us";
        }
        finally
        {
            _startGate.Release();
        }
    }

    private static async Task<string> DeveloperTokenAsync(CancellationToken token)
    {
        if (FakeForTests is not null) return "test-developer-token";
        string page;
        try { page = await Http.GetStringAsync(Home, token).ConfigureAwait(false); }
        catch (HttpRequestException ex) { throw new AppleMusicException("Apple Music couldn't be reached. " + GoogleNet.Reason(ex)); }
        catch (TaskCanceledException) when (!token.IsCancellationRequested) { throw new AppleMusicException("Apple Music took too long to answer."); }

        // The player's home page links its script bundle by a hashed file name. The capture is the
        // path relative to the host, which is then appended to Home.
        var script = Regex.Match(page, @"/(assets/index[~-][^/""]+\.js)");
        if (!script.Success) throw new AppleMusicException("Apple Music's web player has changed, and the app can't sign in to it.");
        try { page = await Http.GetStringAsync(Home + "/" + script.Groups[1].Value, token).ConfigureAwait(false); }
        catch (HttpRequestException ex) { throw new AppleMusicException("Apple Music couldn't be reached. " + GoogleNet.Reason(ex)); }
        catch (TaskCanceledException) when (!token.IsCancellationRequested) { throw new AppleMusicException("Apple Music took too long to answer."); }

        // A JWT is three base64url parts, and the first two start with "eyJ". The match takes the
        // first quoted string of that shape in the bundle.
        var jwt = Regex.Match(page, @"""(eyJ[A-Za-z0-9\-_]+\.eyJ[A-Za-z0-9\-_]+\.[A-Za-z0-9\-_]+)""");
        if (!jwt.Success) throw new AppleMusicException("Apple Music's web player has changed, and the app can't sign in to it.");
        return jwt.Groups[1].Value;
    }

    private HttpRequestMessage Request(HttpMethod method, string url)
    {
        var req = new HttpRequestMessage(method, url);
        // The user token goes both as a cookie and as a header.
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _developerToken);
        req.Headers.TryAddWithoutValidation("Origin", Home);
        req.Headers.TryAddWithoutValidation("Cookie", "media-user-token=" + _userToken);
        req.Headers.TryAddWithoutValidation("media-user-token", _userToken);
        return req;
    }

    private async Task<JsonDocument> GetAsync(string path, CancellationToken token)
    {
        using var req = Request(HttpMethod.Get, AmpApi + path);
        return await SendAsync(req, token).ConfigureAwait(false);
    }

    private static async Task<JsonDocument> SendAsync(HttpRequestMessage req, CancellationToken token)
    {
        HttpResponseMessage resp;
        try
        {
            resp = FakeForTests is not null
                ? FakeForTests(req)
                : await Http.SendAsync(req, token).ConfigureAwait(false);
        }
        catch (HttpRequestException ex) { throw new AppleMusicException("Apple Music couldn't be reached. " + GoogleNet.Reason(ex)); }
        catch (TaskCanceledException) when (!token.IsCancellationRequested) { throw new AppleMusicException("Apple Music took too long to answer."); }

        using (resp)
        {
            // The body is read before the status is checked, so the response is fully consumed
            // even when an error is thrown below.
            var body = await resp.Content.ReadAsStringAsync(token).ConfigureAwait(false);
            // SignIn marks failures that retrying with the same tokens cannot fix.
            // GatherStationsAsync and SongHomeAsync let only these through.
            if (resp.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                throw new AppleMusicException("Apple Music didn't accept your sign-in. Set it up again in Preferences, Apple Music.", signIn: true);
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                throw new AppleMusicException("Apple Music says that isn't there any more.") { NotFound = true };
            if (!resp.IsSuccessStatusCode)
                throw new AppleMusicException($"Apple Music answered with an error ({(int)resp.StatusCode}).");

            // PUT, DELETE and some POSTs answer with no body. An empty object lets those callers
            // dispose a document as usual.
            if (string.IsNullOrWhiteSpace(body)) return JsonDocument.Parse("{}");
            try { return JsonDocument.Parse(body); }
            catch (JsonException)
            {
                throw new AppleMusicException("Apple Music sent back something the app can't read.");
            }
        }
    }

    // Pages through a collection, following the "next" links the api gives. A search answers
    // with its kinds under "results", which are taken as well.
    public async Task<List<AppleMusicItem>> ListAsync(string path, CancellationToken token, int most = 2000)
    {
        await StartAsync(token).ConfigureAwait(false);
        var items = new List<AppleMusicItem>();
        // The "{sf}" placeholder is filled in here, so callers can pass storefront-independent
        // paths.
        string? next = path.Replace("{sf}", Storefront);
        // The limit is only checked between pages, so the result can exceed `most` by up to one
        // page.
        while (next is not null && items.Count < most)
        {
            using var doc = await GetAsync(next, token).ConfigureAwait(false);
            // Cleared first so a reply without a "next" link ends the loop.
            next = null;
            var root = doc.RootElement;
            if (root.TryGetProperty("results", out var results))
            {
                foreach (var group in results.EnumerateObject())
                    if (group.Value.TryGetProperty("data", out var data))
                        foreach (var d in data.EnumerateArray()) Add(items, d);
            }
            else if (root.TryGetProperty("data", out var arr))
            {
                foreach (var d in arr.EnumerateArray())
                {
                    // Some replies wrap each entry's items in a nested "data" array. Those are
                    // flattened, and plain entries are parsed directly.
                    if (d.TryGetProperty("data", out var inner) && inner.ValueKind == JsonValueKind.Array)
                        foreach (var e in inner.EnumerateArray()) Add(items, e);
                    else Add(items, d);
                }
            }
            if (root.TryGetProperty("next", out var n) && n.ValueKind == JsonValueKind.String)
            {
                var link = n.GetString()!;
                // A next link without a page size gets the one first asked for.
                var limit = Regex.Match(path, @"[?&](limit=\d+)");
                // For example, with path "...?limit=100" and link "/v1/x?offset=100", the next
                // request is "/v1/x?offset=100&limit=100". A link that already names a limit is
                // used as it is.
                next = limit.Success && !link.Contains("limit=")
                    ? link + (link.Contains('?') ? "&" : "?") + limit.Groups[1].Value
                    : link;
            }
        }
        return items;
    }

    // Everything the service will give for a search, however many pages that takes. A search
    // is followed for as long as a "next" link appears, so a query that matches tens of
    // thousands still comes back whole.
    public async Task<List<AppleMusicItem>> ListAllAsync(string path, CancellationToken token, int most = 50000)
    {
        // The same token is passed for both the first page and the rest, so cancelling stops the
        // whole listing.
        var (first, rest) = await ListStartAsync(path, token, token, most).ConfigureAwait(false);
        return rest is null ? first : await rest.ConfigureAwait(false);
    }

    // Returns the first page as soon as it comes, and the rest as a task the caller can wait
    // on or leave. `token` gates the first page and `rest` the pages still to come, so a
    // question asked again while the first is still coming in need not wait that page out.
    public async Task<(List<AppleMusicItem> First, Task<List<AppleMusicItem>>? Remaining)> ListStartAsync(string path, CancellationToken token, CancellationToken rest, int most = 50000)
    {
        await StartAsync(token).ConfigureAwait(false);
        path = path.Replace("{sf}", Storefront);

        var began = Environment.TickCount64;
        var first = await PageAsync(path, token).ConfigureAwait(false);
        var firstMs = Environment.TickCount64 - began;
        // No "next" link means the first page was the whole collection, and no rest task is
        // returned.
        if (first.Next is null)
        {
            AppleMusic.Trace?.Invoke($"list {path}: {first.Items.Count} in one page, {firstMs}ms");
            return (first.Items, null);
        }
        // A collection whose total the service doesn't give, or that fits in one page by it,
        // is followed link by link instead; otherwise the rest is asked for by offset.
        if (first.Total <= first.PageSize || first.PageSize == 0) return (first.Items, ListAsync(path, rest, most));
        return (first.Items, Continue());

        async Task<List<AppleMusicItem>> Continue()
        {
        // Everything past the first page is asked for by offset, PagesAtOnce at a time, and
        // put back together in order.
        var offsets = new List<int>();
        var size = first.PageSize;
        // For example, a total of 250 with a page size of 100 gives offsets 100 and 200, which are
        // two more pages. `most` caps the total the same way.
        for (var offset = size; offset < Math.Min(first.Total, most); offset += size) offsets.Add(offset);
        // Each page is written to its own slot by index, so concurrent completions still assemble
        // in offset order.
        var pages = new List<AppleMusicItem>[offsets.Count];
        // At most PagesAtOnce page requests are in flight at once.
        var gate = new SemaphoreSlim(PagesAtOnce);
        try
        {
            var sep = path.Contains('?') ? "&" : "?";
            await Task.WhenAll(offsets.Select(async (offset, index) =>
            {
                // A question that is no longer asked is stopped at the next page rather than
                // left to answer: nothing reads the rest of it.
                await gate.WaitAsync(rest).ConfigureAwait(false);
                // Offsets are appended to the path the caller gave, using "&" when it already has
                // a query.
                try { pages[index] = (await PageAsync($"{path}{sep}offset={offset}", rest).ConfigureAwait(false)).Items; }
                finally { gate.Release(); }
            })).ConfigureAwait(false);
            // The capacity is the expected count. A short final page just leaves some of it
            // unused.
            var all = new List<AppleMusicItem>(Math.Min(first.Total, most));
            all.AddRange(first.Items);
            foreach (var page in pages) all.AddRange(page);
            AppleMusic.Trace?.Invoke($"list {path}: {all.Count} of {first.Total}, page size {size}, first page {firstMs}ms, {offsets.Count} more pages, {Environment.TickCount64 - began}ms in all");
            return all;
        }
        finally { gate.Dispose(); }
        }
    }

    private async Task<(List<AppleMusicItem> Items, string? Next, int Total, int PageSize)> PageAsync(string path, CancellationToken token)
    {
        using var doc = await GetAsync(path, token).ConfigureAwait(false);
        var items = new List<AppleMusicItem>();
        var root = doc.RootElement;
        // `got` counts raw entries, including ones Parse drops, so it reflects the service's page
        // size for offset stepping.
        var got = 0;
        if (root.TryGetProperty("data", out var arr)) foreach (var d in arr.EnumerateArray()) { got++; Add(items, d); }

        string? next = root.TryGetProperty("next", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
        // -1 stands for an unknown total and sends ListStartAsync to link following.
        var total = root.TryGetProperty("meta", out var meta) && meta.TryGetProperty("total", out var t) && t.TryGetInt32(out var count) ? count : -1;
        return (items, next, total, got);
    }

    // A person's stations are their personal station, the stations they played lately, and
    // Apple's live radio.
    public async Task<List<AppleMusicItem>> StationsAsync(CancellationToken token)
    {
        await StartAsync(token).ConfigureAwait(false);
        var all = await GatherStationsAsync(new Func<Task<List<AppleMusicItem>>>[]
        {
            () => ListAsync("/v1/catalog/{sf}/stations?filter[identity]=personal", token, 30),
            () => ListAsync("/v1/me/recent/radio-stations?limit=10", token, 30),
            () => ListAsync("/v1/catalog/{sf}/stations?filter[featured]=apple-music-live-radio", token, 30),
        }).ConfigureAwait(false);
        // Stations can appear in more than one source. The first occurrence of an Id is kept, in
        // source order.
        var seen = new HashSet<string>();
        // Only stations survive, because the recent list can also hold other kinds.
        return all.Where(s => s.Kind == "station" && seen.Add(s.Id)).ToList();
    }

    // One of the radio lists coming back empty or refused is not what the others are
    // waiting to know: the live stations arrive whatever the personal ones did. A refused
    // sign-in still aborts everything, because asking again with the same secret answers
    // the same way every time.
    internal static async Task<List<AppleMusicItem>> GatherStationsAsync(IReadOnlyList<Func<Task<List<AppleMusicItem>>>> sources)
    {
        var all = new List<AppleMusicItem>();
        var answered = 0;
        AppleMusicException? failed = null;
        foreach (var source in sources)
        {
            // Sources run one after another, and a later one still runs after an earlier one
            // fails.
            try { all.AddRange(await source().ConfigureAwait(false)); answered++; }
            catch (AppleMusicException ex) when (!ex.SignIn)
            {
                // A 404 counts as an answer with nothing in it, so it stops a later failure from
                // being thrown.
                if (ex.NotFound) { answered++; continue; }   // a question that isn't there isn't an answer waiting
                failed ??= ex;
            }
        }
        // A failure is thrown only when no source answered at all. Then the first failure seen is
        // the one raised.
        if (answered == 0 && failed is not null) throw failed;
        return all;
    }

    private static void Add(List<AppleMusicItem> items, JsonElement d)
    {
        var item = Parse(d);
        if (item is not null) items.Add(item);
    }

    internal static AppleMusicItem? Parse(JsonElement d)
    {
        if (d.ValueKind != JsonValueKind.Object) return null;
        var type = d.TryGetProperty("type", out var tt) && tt.ValueKind == JsonValueKind.String ? tt.GetString()! : "";
        var id = d.TryGetProperty("id", out var ii) && ii.ValueKind == JsonValueKind.String ? ii.GetString()! : "";
        // Entries without an id or an attributes object are dropped rather than shown half-filled.
        if (!d.TryGetProperty("attributes", out var attr) || attr.ValueKind != JsonValueKind.Object || id.Length == 0) return null;

        string Str(string name) => attr.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        var item = new AppleMusicItem
        {
            Id = id, Name = Str("name"), IsLibrary = type.StartsWith("library-", StringComparison.Ordinal),
            AlbumName = Str("albumName"), ReleaseDate = Str("releaseDate"), DateAdded = Str("dateAdded"), LastModified = Str("lastModifiedDate"),
        };
        if (attr.TryGetProperty("trackNumber", out var tn) && tn.TryGetInt32(out var trackNumber)) item.TrackNumber = trackNumber;
        if (attr.TryGetProperty("discNumber", out var dn) && dn.TryGetInt32(out var discNumber)) item.DiscNumber = discNumber;
        // "library-" is eight characters, so "library-songs" becomes "songs" and library and
        // catalogue types share the cases below.
        var baseType = item.IsLibrary ? type[8..] : type;
        switch (baseType)
        {
            case "songs":
                item.Kind = "song"; item.Subtitle = Str("artistName");
                if (attr.TryGetProperty("durationInMillis", out var dur) && dur.TryGetInt64(out var ms)) item.DurationMs = ms;
                if (attr.TryGetProperty("playParams", out var pp))
                {
                    // A library song's catalogue id comes from playParams, and a purchased one
                    // falls back to purchasedId. Neither means CatalogId stays empty.
                    if (pp.TryGetProperty("catalogId", out var cid) && cid.ValueKind == JsonValueKind.String) item.CatalogId = cid.GetString()!;
                    else if (pp.TryGetProperty("purchasedId", out var pid) && pid.ValueKind == JsonValueKind.String) item.CatalogId = pid.GetString()!;
                }
                // For a catalogue song, its own id is the catalogue id, whatever playParams said.
                if (!item.IsLibrary) item.CatalogId = id;
                break;
            case "albums": item.Kind = "album"; item.Subtitle = Str("artistName"); break;
            case "playlists":
                item.Kind = "playlist"; item.Subtitle = Str("curatorName");
                item.CanEdit = attr.TryGetProperty("canEdit", out var ce) && ce.ValueKind == JsonValueKind.True;
                break;
            case "artists": item.Kind = "artist"; break;
            case "stations":
                item.Kind = "station";
                item.IsLive = attr.TryGetProperty("isLive", out var live) && live.ValueKind == JsonValueKind.True;
                break;
            // Unknown kinds return null and are left out of every listing.
            default: return null;
        }
        // Nameless items are dropped after the kind is known.
        if (item.Name.Length == 0) return null;
        return item;
    }

    // The path whose pages are the children of the item: an album's tracks, a playlist's,
    // or an artist's albums.
    public string ChildrenPath(AppleMusicItem item)
    {
        var scope = item.IsLibrary ? "/v1/me/library" : "/v1/catalog/{sf}";
        return item.Kind switch
        {
            "album" => scope + "/albums/" + Uri.EscapeDataString(item.Id) + "/tracks?limit=300",
            "playlist" => scope + "/playlists/" + Uri.EscapeDataString(item.Id) + "/tracks?limit=100",
            "artist" => item.IsLibrary
                ? "/v1/me/library/artists/" + Uri.EscapeDataString(item.Id) + "/albums?limit=100"
                : "/v1/catalog/{sf}/artists/" + Uri.EscapeDataString(item.Id) + "/albums?limit=100",
            "station" => "", // Stations have no tracklist to page through; they're played, not listed.
            _ => "",
        };
    }

    // The first few songs a station would play next, signed in with the subscription.
    public async Task<List<AppleMusicItem>> StationTracksAsync(AppleMusicItem station, CancellationToken token)
    {
        await StartAsync(token).ConfigureAwait(false);
        if (station.IsLive) throw new AppleMusicException("Live radio can't be played yet. Stations based on songs and artists can.");
        // This one is POST and wants a body even when it's empty. It's at the amp-api host.
        using var req = Request(HttpMethod.Post, AmpApi + "/v1/me/stations/next-tracks/" + Uri.EscapeDataString(station.Id) + "?limit=10");
        // The body is an empty JSON object sent with a JSON content type.
        req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
        using var doc = await SendAsync(req, token).ConfigureAwait(false);
        var list = new List<AppleMusicItem>();
        if (doc.RootElement.TryGetProperty("data", out var arr))
            foreach (var d in arr.EnumerateArray()) Add(list, d);
        return list;
    }

    // The timed lyrics the service has for a song, as TTML. Absent when the service has none,
    // a song that isn't there any more, or a reply that does not carry any, because all three
    // mean the same thing to the caller.
    public async Task<string?> LyricsTtmlAsync(string catalogId, CancellationToken token)
    {
        // Only 404 is swallowed. Sign-in and other errors still reach the caller.
        await StartAsync(token).ConfigureAwait(false);
        // 404 when a song has none: an answer, and the one the caller is asking for.
        try { using var doc = await GetAsync($"/v1/catalog/{Storefront}/songs/{Uri.EscapeDataString(catalogId)}/lyrics", token).ConfigureAwait(false);
            if (doc.RootElement.TryGetProperty("data", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var d in arr.EnumerateArray())
                    if (d.TryGetProperty("attributes", out var a) && a.TryGetProperty("ttml", out var t) && t.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(t.GetString()))
                        return t.GetString();
        }
        catch (AppleMusicException ex) when (ex.NotFound) { }
        return null;
    }

    // Whether a song is a favourite of the signed in person, among the songs of one listing.
    // The ratings are asked for 200 songs at a time, four batches at once.
    //
    // Two sets come back: the songs it said are liked, and the songs asked about that it also
    // answered.
    public async Task<(HashSet<string> Favorites, HashSet<string> Answered)> FavoritesAmongAsync(IReadOnlyCollection<string> catalogIds, CancellationToken token)
    {
        await StartAsync(token).ConfigureAwait(false);
        var favorites = new HashSet<string>(StringComparer.Ordinal);
        var answered = new HashSet<string>(StringComparer.Ordinal);
        // A batch that comes back 404 counts as answered with nothing liked, and a refusal
        // from one batch must not cost the others: its songs are simply left unanswered.
        var batches = catalogIds.Distinct().Chunk(RatingsPerRequest).ToList();
        // At most four batches are in flight at once.
        var gate = new SemaphoreSlim(4);
        try
        {
            await Task.WhenAll(batches.Select(async batch =>
            {
                await gate.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    using var doc = await GetAsync("/v1/me/ratings/songs?ids=" + string.Join(",", batch.Select(Uri.EscapeDataString)), token).ConfigureAwait(false);
                    // One lock, on `favorites`, guards both sets, since batches finish on
                    // different threads.
                    lock (favorites) answered.UnionWith(batch);
                    // A reply without "data" still counts its batch as answered, with nothing
                    // liked.
                    if (!doc.RootElement.TryGetProperty("data", out var data)) return;
                    foreach (var rating in data.EnumerateArray())
                        if (rating.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String
                            && rating.TryGetProperty("attributes", out var attr)
                            && attr.TryGetProperty("value", out var value) && value.TryGetInt32(out var v) && v == 1)
                            lock (favorites) favorites.Add(id.GetString()!);
                }
                catch (AppleMusicException ex) when (ex.NotFound) { lock (favorites) answered.UnionWith(batch); }
                catch (AppleMusicException) { return; }
                finally { gate.Release(); }
            })).ConfigureAwait(false);
            return (favorites, answered);
        }
        finally { gate.Dispose(); }
    }

    public async Task SetFavoriteAsync(string catalogId, bool favorite, CancellationToken token)
    {
        await StartAsync(token).ConfigureAwait(false);
        var path = AmpApi + "/v1/me/ratings/songs/" + Uri.EscapeDataString(catalogId);
        using var req = Request(favorite ? HttpMethod.Put : HttpMethod.Delete, path);
        // Setting sends a rating of 1. Clearing is a DELETE with no body.
        if (favorite) req.Content = new StringContent("{\"type\":\"rating\",\"attributes\":{\"value\":1}}", Encoding.UTF8, "application/json");
        using var resp = await SendAsync(req, token).ConfigureAwait(false);
    }

    // The songs of one library playlist. A playlist that no longer answers is empty rather
    // than an error, so a listing never fails on one.
    public async Task<List<AppleMusicItem>> PlaylistSongsAsync(string playlistId, CancellationToken token)
    {
        try
        {
            return await ListAllAsync("/v1/me/library/playlists/" + Uri.EscapeDataString(playlistId) + "/tracks?limit=100", token).ConfigureAwait(false);
        }
        catch (AppleMusicException ex) when (ex.NotFound) { return new List<AppleMusicItem>(); }
    }

    // Appends a song to a playlist the signed-in person can change. A song found in the
    // catalogue is sent by its catalogue identifier, and one already in the library by its
    // library identifier.
    public async Task AddToPlaylistAsync(string playlistId, AppleMusicItem song, CancellationToken token)
    {
        await StartAsync(token).ConfigureAwait(false);
        // A catalogue song without a CatalogId falls back to its own Id, which Parse has already
        // made equal for catalogue items.
        var (id, type) = song.IsLibrary
            ? (song.Id, "library-songs")
            : ((song.CatalogId.Length > 0 ? song.CatalogId : song.Id), "songs");
        using var req = Request(HttpMethod.Post, AmpApi + "/v1/me/library/playlists/" + Uri.EscapeDataString(playlistId) + "/tracks");
        req.Content = new StringContent(JsonSerializer.Serialize(new { data = new[] { new { id, type } } }), Encoding.UTF8, "application/json");
        using var resp = await SendAsync(req, token).ConfigureAwait(false);
    }

    // The album and the artist a song was released under. A song that is already in the
    // library is asked through its relationships there, and the catalogue page of the song
    // supplies the rest. Either may be absent.
    public async Task<(AppleMusicItem? Album, AppleMusicItem? Artist)> SongHomeAsync(AppleMusicItem song, CancellationToken token)
    {
        await StartAsync(token).ConfigureAwait(false);
        AppleMusicItem? album = null, artist = null;
        if (song.IsLibrary)
        {
            var id = Uri.EscapeDataString(song.Id);
            // Each lookup fails on its own. Only a sign-in refusal escapes, and other errors leave
            // that half null.
            try { album = (await ListAsync("/v1/me/library/songs/" + id + "/albums", token, 1).ConfigureAwait(false)).FirstOrDefault(); }
            catch (AppleMusicException ex) when (!ex.SignIn) { }
            try { artist = (await ListAsync("/v1/me/library/songs/" + id + "/artists", token, 1).ConfigureAwait(false)).FirstOrDefault(); }
            catch (AppleMusicException ex) when (!ex.SignIn) { }
            // Both found is enough; if either is missing the catalogue is asked for the rest.
            if (album is not null && artist is not null || song.CatalogId.Length == 0) return (album, artist);
        }
        var catalogId = song.CatalogId.Length > 0 ? song.CatalogId : song.Id;
        using var doc = await GetAsync($"/v1/catalog/{Storefront}/songs/{Uri.EscapeDataString(catalogId)}?include=albums,artists", token).ConfigureAwait(false);
        if (doc.RootElement.TryGetProperty("data", out var arr) && arr.ValueKind == JsonValueKind.Array && arr.GetArrayLength() > 0
            && arr[0].TryGetProperty("relationships", out var rel))
        {
            // `??=` keeps anything the library already supplied and fills only what is still
            // missing.
            album ??= Related(rel, "albums");
            artist ??= Related(rel, "artists");
        }
        return (album, artist);
    }

    private static AppleMusicItem? Related(JsonElement rel, string name)
    {
        if (!rel.TryGetProperty(name, out var r) || !r.TryGetProperty("data", out var a)
            || a.ValueKind != JsonValueKind.Array || a.GetArrayLength() <= 0) return null;
        // Only the first related entry is used, and Parse may still return null for it.
        return Parse(a[0]);
    }

    // Adds one song to the library of the signed-in person, by its catalogue identifier.
    public async Task AddToLibraryAsync(string catalogId, CancellationToken token)
    {
        await StartAsync(token).ConfigureAwait(false);
        // The song is named in the query string, and no body is sent.
        using var req = Request(HttpMethod.Post, AmpApi + "/v1/me/library?ids[songs]=" + Uri.EscapeDataString(catalogId));
        using var resp = await SendAsync(req, token).ConfigureAwait(false);
    }

    // The library identifier a song already in the library has, or null when it is not to be
    // found there.
    public async Task<string?> LibraryIdOfAsync(string catalogId, CancellationToken token)
    {
        await StartAsync(token).ConfigureAwait(false);
        using var doc = await GetAsync($"/v1/catalog/{Storefront}/songs/{Uri.EscapeDataString(catalogId)}?relate=library", token).ConfigureAwait(false);
        if (doc.RootElement.TryGetProperty("data", out var arr) && arr.ValueKind == JsonValueKind.Array && arr.GetArrayLength() > 0
            && arr[0].TryGetProperty("relationships", out var rel)
            && rel.TryGetProperty("library", out var lib) && lib.TryGetProperty("data", out var data)
            && data.ValueKind == JsonValueKind.Array && data.GetArrayLength() > 0
            && data[0].TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
            return id.GetString();
        return null;
    }

    // Takes one song out of the library of the signed-in person, by its library identifier.
    public async Task RemoveFromLibraryAsync(string libraryId, CancellationToken token)
    {
        await StartAsync(token).ConfigureAwait(false);
        using var req = Request(HttpMethod.Delete, AmpApi + "/v1/me/library/songs/" + Uri.EscapeDataString(libraryId));
        using var resp = await SendAsync(req, token).ConfigureAwait(false);
    }

    // Makes a new library playlist holding one song. A reply without a playlist in it is
    // treated as a failure, and the playlist made is one the person can change.
    public async Task<AppleMusicItem> CreatePlaylistAsync(string name, AppleMusicItem song, CancellationToken token)
    {
        await StartAsync(token).ConfigureAwait(false);
        // The id and type are chosen the same way as in AddToPlaylistAsync.
        var (id, type) = song.IsLibrary
            ? (song.Id, "library-songs")
            : ((song.CatalogId.Length > 0 ? song.CatalogId : song.Id), "songs");
        using var req = Request(HttpMethod.Post, AmpApi + "/v1/me/library/playlists");
        req.Content = new StringContent(JsonSerializer.Serialize(new
        {
            attributes = new { name },
            relationships = new { tracks = new { data = new[] { new { id, type } } } },
        }), Encoding.UTF8, "application/json");
        using var doc = await SendAsync(req, token).ConfigureAwait(false);
        var parsed = doc.RootElement.TryGetProperty("data", out var arr) && arr.ValueKind == JsonValueKind.Array && arr.GetArrayLength() > 0 ? Parse(arr[0]) : null;
        if (parsed is null) throw new AppleMusicException("Apple Music didn't say whether the playlist was made. Look in Library, Playlists.");
        // CanEdit is forced true because the reply may omit canEdit, and the person made this
        // playlist.
        parsed.CanEdit = true;
        return parsed;
    }

    // The developer token for the player to sign itself in with.
    public async Task<string?> DeveloperTokenForPlayerAsync(CancellationToken token)
    {
        await StartAsync(token).ConfigureAwait(false);
        // StartAsync has set the token by now, unless it threw first.
        return _developerToken;
    }
}
