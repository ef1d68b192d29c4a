/*
 * Presents Apple Music as a tree of fake "::applemusic" folder paths: API items become Row
 * records, and the item behind each row's path is remembered so later calls can resolve it.
 * ListAsync is the entry point. It returns cached rows or calls BuildAsync, which picks a branch
 * from the path's shape (Home, Library, Search, a search term or kind, a top folder, or an item
 * opened from a row) and asks the client. A paged listing can hand out its first page while
 * FillAsync later swaps in the whole list and raises Grew. Every shared dictionary and field is
 * guarded by the one lock Gate, and Configure clears them all and bumps an account counter so
 * results that arrive from an earlier sign-in are dropped. Favorites, playlist and library edits,
 * sorting and next/previous navigation all read and rewrite these same caches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace ExplorerNative;

/// <summary>
/// Apple Music as folders: the library, searches, recently played and stations.
/// Nothing is fetched until a folder is opened; each folder's rows, and the items
/// behind their paths, are kept for this sign-in.
/// </summary>
internal static class AppleMusic
{
    /// <summary>Home. A fake root starts with two colons.</summary>
    public const string Root = "::applemusic";
    /// <summary>What the address bar shows for Home.</summary>
    public const string RootName = "Apple Music";

    /// <summary>Searches go here.</summary>
    public const string SearchFolder = Root + "\\Search";

    // One of these for the app.
    private static AppleMusicClient? _client;
    // Which sign-in the cache belongs to (Configure).
    private static int _account;

    /// <summary>Said when a folder's rows changed after they were first handed out:
    /// the rest of a listing arrived, a station grew, or row names changed.</summary>
    public static event Action<string> Grew;

    /// <summary>How long a folder's rows are trusted before a refresh asks again.</summary>
    internal const int RefreshAfterMs = 30_000;

    /// <summary>
    /// Optional sink for timing and failure messages from listing; when it is null nothing is
    /// written.
    /// </summary>
    internal static Action<string>? Trace;

    /// <summary>
    /// Set under Gate whenever Home is built from NowPlaying, and read by NowPlayingName to choose
    /// between "Paused" and "Now playing".
    /// </summary>
    private static bool _nowPaused;

    // The person's own editable playlists, sorted by name (KeepPlaylists).
    private static List<AppleMusicItem>? _playlists;
    /// <summary>
    /// Environment.TickCount64 when _playlists was last replaced; LoadPlaylistsSoon skips a reload
    /// within 300,000 ms of it.
    /// </summary>
    private static long _playlistsAt;
    /// <summary>
    /// The background load LoadPlaylistsSoon started; while it has not completed, another call to
    /// LoadPlaylistsSoon starts nothing.
    /// </summary>
    private static Task? _playlistsLoading;

    // How long a song added this session counts as already in a playlist.
    private const int AddedTrustMs = 60_000;

    /// <summary>
    /// The one lock for _token, _client, _account, _nowPaused, the playlist fields and every
    /// collection here. It is held only for in-memory work, and every await happens outside it.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// An empty token means not set up: IsSetUp reads its length and Client() has no client to
    /// return.
    /// </summary>
    private static string _token = "";

    // The items behind the paths of every row handed out this sign-in.
    private static readonly Dictionary<string, AppleMusicItem> Items =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Rows last built for each folder, keyed by path without a trailing backslash and compared
    /// without case. Each update in this class stores a new list rather than editing one that was
    /// already returned.
    /// </summary>
    private static readonly Dictionary<string, List<Row>> Listings =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Volatile so a change made on one thread is seen by readers on another without taking Gate.
    /// </summary>
    public static volatile bool Autoplay = true;

    // Searches made this sign-in, newest first.
    private static readonly List<string> Searches = [];

    // Home's own folders.
    private static readonly (string Leaf, string Request)[] TopFolders =
    [
        ("Search", "/search"),
        ("Library", ""),
        ("Recently played", "/v1/me/recent/played?limit=10"),
        ("Stations", "/stations")
    ];

    /// <summary>
    /// Requests containing "dateAdded" have their items stamped with AddedRank, the one with
    /// "recently-added" is fetched as a single list, and the rest may come back page by page.
    /// </summary>
    private static readonly (string Leaf, string Request)[] LibraryFolders =
    [
        ("Recently added", "/v1/me/library/recently-added?limit=10"),
        ("Playlists", "/v1/me/library/playlists?limit=100"),
        ("Albums", "/v1/me/library/albums?limit=100&sort=-dateAdded"),
        ("Artists", "/v1/me/library/artists?limit=100"),
        ("Songs", "/v1/me/library/songs?limit=100&sort=-dateAdded")
    ];

    // The kinds a search asks for, each its own folder under the search.
    private static readonly string[] SearchKinds =
        ["Songs", "Albums", "Artists", "Playlists", "Stations"];

    // When each folder's rows were last brought (CanRefresh).
    private static readonly Dictionary<string, long> Fetched =
        new(StringComparer.OrdinalIgnoreCase);

    // The rest of a listing whose first page was handed out already.
    private static readonly Dictionary<string, Task<List<Row>>> Filling =
        new(StringComparer.OrdinalIgnoreCase);

    // Which songs are favorites, by catalog key (RateAsync).
    private static readonly HashSet<string> Favorited = new(StringComparer.Ordinal);
    // Of those, which have been asked: "not asked" and "not a favorite" differ.
    private static readonly HashSet<string> RatingKnown = new(StringComparer.Ordinal);

    // One add at a time per playlist.
    private static readonly Dictionary<string, SemaphoreSlim> PlaylistGates =
        new(StringComparer.Ordinal);

    // Song keys added this session, per playlist, with when they were added.
    private static readonly Dictionary<string, Dictionary<string, long>> AddedTo = new(StringComparer.Ordinal);

    // What each folder showed, in the order it was shown (Ordered).
    private static readonly Dictionary<string, List<string>> Displayed =
        new(StringComparer.OrdinalIgnoreCase);

    // -- Paths --------------------------------------------------------------

    public static bool Is(string? path) =>
        path != null && (path.Equals(Root, StringComparison.OrdinalIgnoreCase) ||
                         path.StartsWith(Root + "\\", StringComparison.OrdinalIgnoreCase));

    /// <summary>"::applemusic\..." from what was typed into the address bar - the
    /// fake path itself or, with displayForm, the name the address bar shows.
    /// Anything else is null.</summary>
    public static string? FromTyped(string typed, bool displayForm)
    {
        // Trimming the trailing backslash makes "::applemusic\" and "Apple Music\Library\" match
        // the same keys the caches use.
        typed = typed.Trim().TrimEnd('\\');
        if (Is(typed)) return typed;
        // The character check after the display name stops "Apple Musical" from matching; "Apple
        // Music\Library" becomes "::applemusic\Library" by swapping the prefix.
        if (displayForm && typed.StartsWith(RootName, StringComparison.OrdinalIgnoreCase) &&
            (typed.Length == RootName.Length || typed[RootName.Length] == '\\'))
            return Root + typed[RootName.Length..];
        // Ordinary file paths and anything else come back null, so the caller treats them as not
        // belonging here.
        return null;
    }

    /// <summary>What the address bar says instead of the fake path. A path this
    /// doesn't own reads back unchanged.</summary>
    public static string DisplayPath(string path) =>
        Is(path) ? RootName + path[Root.Length..] : path;

    /// <summary>
    /// Read under Gate because Configure can change the token on another thread.
    /// </summary>
    public static bool IsSetUp { get { lock (Gate) return _token.Length > 0; } }

    /// <returns>True when the token changed.</returns>
    public static bool Configure(string userToken)
    {
        // Saving the same token again returns false and keeps every cache. A different one,
        // including null treated as empty, swaps the client and empties everything remembered for
        // the old sign-in.
        lock (Gate)
        {
            userToken ??= "";
            if (userToken == _token) return false;
            _token = userToken;
            // An empty token leaves no client, so Client() throws the set-up message until a token
            // is configured.
            _client = userToken.Length > 0 ? new AppleMusicClient(userToken) : null;
            // Fetches capture _account before they await and compare it afterwards, so rows that
            // arrive for the previous sign-in are never stored.
            _account++;
            Items.Clear();
            Filling.Clear();
            Listings.Clear();
            Displayed.Clear();
            Fetched.Clear();
            Favorited.Clear();
            RatingKnown.Clear();
            Searches.Clear();
            _playlists = null;
            _playlistsAt = 0;
            _playlistsLoading = null;
            AddedTo.Clear();
            return true;
        }
    }

    /// <summary>
    /// Every network path goes through here, so a missing sign-in surfaces as this
    /// AppleMusicException rather than a null reference.
    /// </summary>
    private static AppleMusicClient Client()
    {
        lock (Gate)
            return _client ?? throw new AppleMusicException("Apple Music isn't set up. Add your sign-in in Preferences, Apple Music.", true);
    }

    /// <summary>The item behind a row, when there is one.</summary>
    public static AppleMusicItem? ItemAt(string path)
    {
        // Items keys ignore case, so a path typed in different case still finds its item.
        lock (Gate) return Items.TryGetValue(path, out var item) ? item : null;
    }

    /// <summary>"Song by Artist", or the name alone. null for paths not remembered.</summary>
    public static string? SpokenName(string path)
    {
        var item = ItemAt(path);
        if (item == null) return null;
        // A song named "Blue" with subtitle "River" reads "Blue by River"; an item without a
        // subtitle reads its name alone.
        return item.Subtitle.Length > 0 ? item.Name + " by " + item.Subtitle : item.Name;
    }

    /// <summary>A song's name, artist, album, length and release year.</summary>
    public static string? Details(string path)
    {
        var item = ItemAt(path);
        if (item == null || !item.IsSong) return null;
        // Pieces are added only when known, so a song with a name, album and 245,000 ms length
        // reads "Blue by River, from Days, 4:05".
        var pieces = new List<string> { item.Subtitle.Length > 0 ? item.Name + " by " + item.Subtitle : item.Name };
        if (item.AlbumName.Length > 0) pieces.Add("from " + item.AlbumName);
        if (item.DurationMs > 0) pieces.Add(Duration(item.DurationMs));
        // Only the first four characters of ReleaseDate are spoken as the year, and a shorter
        // value is left out.
        if (item.ReleaseDate.Length >= 4) pieces.Add("released " + item.ReleaseDate[..4]);
        return string.Join(", ", pieces);
    }

    /// <summary>
    /// Drops the folder's rows and fetch time so the next ListAsync builds it again; Items is left
    /// alone, so the old paths still resolve.
    /// </summary>
    public static void Forget(string folder)
    {
        folder = folder.TrimEnd('\\');
        lock (Gate) { Listings.Remove(folder); Fetched.Remove(folder); }
    }

    /// <summary>The folder a search for the term opens.</summary>
    public static string SearchPath(string term) =>
        Root + "\\Search\\" + Safe(term.Trim());

    // -- Listing ------------------------------------------------------------

    /// <param name="fresh">Ask even though there are rows already.</param>
    public static async Task<List<Row>> ListAsync(string folder, bool fresh, CancellationToken token,
        bool firstPageFirst = false)
    {
        // Trimming the trailing backslash keeps cache keys in one form, so "Library\Songs\" and
        // "Library\Songs" share a listing.
        folder = folder.TrimEnd('\\');
        // Home and the Search folder are always built again.
        var refresh = folder.Equals(SearchFolder, StringComparison.OrdinalIgnoreCase) ||
                      folder.Equals(Root, StringComparison.OrdinalIgnoreCase);

        Task<List<Row>>? filling;
        // The account is captured before any await so the results can be checked against a sign-in
        // change made meanwhile.
        int account;
        lock (Gate)
        {
            account = _account;
            Filling.TryGetValue(folder, out filling);
            // Cached rows are returned unless fresh is set or the folder is Home or Search. While
            // the rest of a paged listing is still coming, only a caller asking for the first page
            // first gets the partial rows; others wait for the whole list below.
            if (!fresh && !refresh && Listings.TryGetValue(folder, out var known) &&
                (filling == null || firstPageFirst))
                return known;
        }

        // A listing already on its way: join it rather than going again.
        if (filling != null)
        {
            // WaitAsync lets this caller's cancellation stop its own wait without cancelling the
            // shared task. Any other failure falls through and the listing is built again.
            try { return await filling.WaitAsync(token).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { } // It failed: ask for ourselves.
        }

        var began = Environment.TickCount64;
        Task<List<Row>>? later = null;
        // With firstPageFirst, BuildAsync may hand back a task for the rest of the listing through
        // the callback, which the lambda stores in later; without it, BuildAsync fetches
        // everything before returning.
        var rows = await BuildAsync(folder, token,
            firstPageFirst ? t => later = t : null).ConfigureAwait(false);
        Trace?.Invoke($"rows for {folder}: {rows.Count}{(later != null ? " to begin with" : "")} in {Environment.TickCount64 - began}ms");
        lock (Gate)
        {
            // Signed in as somebody else meanwhile.
            if (account != _account) return rows;
            // Filling is registered under the same lock as the first page, so a concurrent
            // ListAsync sees the pending rest and joins it.
            Listings[folder] = rows;
            Fetched[folder] = Environment.TickCount64;
            if (later != null) Filling[folder] = later;
        }
        // Not awaited: FillAsync replaces the rows when the rest arrives and raises Grew.
        if (later != null) _ = FillAsync(folder, later, account);

        // Not awaited: RateAsync catches its own client errors and renames the rows when the
        // favorite answers come back.
        _ = RateAsync(folder);

        // The person's editable playlists follow what the Playlists folder says.
        if (folder.Equals(Root + "\\Library\\Playlists", StringComparison.OrdinalIgnoreCase))
        {
            // Each row's item is looked up under Gate, and the resulting list goes to
            // KeepPlaylists, which keeps only the editable playlists.
            List<AppleMusicItem> kept;
            lock (Gate)
                kept = rows.Select(r => Items.TryGetValue(r.Path, out var i) ? i : null)
                    .Where(i => i != null).Select(i => i!).ToList();
            KeepPlaylists(kept);
        }
        return rows;
    }

    /// <summary>Whether the last listing of this folder is still there.</summary>
    public static bool HasCached(string folder)
    {
        // Only checks for rows; CanRefresh decides whether they are old enough to ask again.
        lock (Gate) return Listings.ContainsKey(folder.TrimEnd('\\'));
    }

    /// <summary>Whether a refresh of this folder would ask again: not for fixed
    /// folders, searches or stations, nor within RefreshAfterMs of the last fetch.</summary>
    public static bool CanRefresh(string folder)
    {
        // For example, a folder fetched 10,000 ms ago is not refreshed, while one fetched 30,000
        // ms or more ago, or never fetched, is.
        folder = folder.TrimEnd('\\');
        if (!Is(folder) || IsFixedFolder(folder)) return false;
        if (folder.StartsWith(SearchFolder + "\\", StringComparison.OrdinalIgnoreCase)) return false;
        // Station folders grow through MoreFromStationAsync instead of being refreshed.
        if (ItemAt(folder)?.Kind == "station") return false;
        lock (Gate) return !Fetched.TryGetValue(folder, out var t) || Environment.TickCount64 - t >= RefreshAfterMs;
    }

    /// <summary>The rest of a listing whose first page was handed out.</summary>
    private static async Task FillAsync(string folder, Task<List<Row>> later, int account)
    {
        // A failed rest is traced and caught here, so nothing is thrown from this unawaited task.
        List<Row>? whole = null;
        try { whole = await later.ConfigureAwait(false); }
        catch (Exception ex) { Trace?.Invoke($"the rest of {folder} did not come: {ex.Message}"); }

        lock (Gate)
        {
            // The entry is removed only if it is still this task, so a newer fill registered for
            // the same folder by a later listing stays in place.
            if (Filling.TryGetValue(folder, out var pending) && ReferenceEquals(pending, later))
                Filling.Remove(folder);
            if (account != _account) return; // Signed out of
            // When the rest failed, the first page is dropped too, so the next ListAsync builds
            // the folder again rather than serving a partial listing.
            if (whole == null) { Listings.Remove(folder); Fetched.Remove(folder); return; }
            Listings[folder] = whole;
            Fetched[folder] = Environment.TickCount64;
        }
        Trace?.Invoke($"rows for {folder}: all {whole.Count} now");
        // Exceptions from Grew handlers are swallowed so WholeListArrived and the favorite check
        // still run.
        try { Grew?.Invoke(folder); } catch (Exception) { }
        WholeListArrived?.Invoke(folder);
        _ = RateAsync(folder);
    }

    /// <summary>
    /// Raised after Grew, only when FillAsync has replaced a first page with the whole listing.
    /// </summary>
    internal static Action<string>? WholeListArrived;

    /// <param name="later">Given the rest of a listing when only its first page was
    /// asked for here.</param>
    private static async Task<List<Row>> BuildAsync(string folder, CancellationToken token,
        Action<Task<List<Row>>>? later = null)
    {
        // Home needs no client, so it can be built before anyone signs in.
        if (folder.Equals(Root, StringComparison.OrdinalIgnoreCase))
        {
            var root = TopFolders
                .Select(f => new Row(Root + "\\" + f.Leaf, f.Leaf, true, ""))
                .ToList();
            // What is playing now, at the top of the folder.
            var (playing, paused) = NowPlaying?.Invoke() ?? ("", false);
            // The now-playing row appears only when the playing path is remembered as a song. The
            // row keeps that path, so it resolves to the same item and IsNowPlayingRow recognizes
            // it.
            if (playing.Length > 0 && ItemAt(playing) is { IsSong: true } song)
            {
                // _nowPaused is set before RowName is called, because RowName reaches
                // NowPlayingName, which reads it to choose "Paused" or "Now playing".
                lock (Gate) { _nowPaused = paused; root.Insert(0, new Row(playing, RowName(song, Root), false, "")); }
            }
            return root;
        }

        // Strips "::applemusic\", so "::applemusic\Library\Albums" becomes "Library\Albums".
        var relative = folder[(Root.Length + 1)..];
        // Called here, after Home, so every folder except Home fails with the set-up message when
        // nobody is signed in.
        var client = Client();
        if (relative.Equals("Library", StringComparison.OrdinalIgnoreCase))
            return LibraryFolders.Select(f => new Row(folder + "\\" + f.Leaf, f.Leaf, true, "")).ToList();
        // The Search folder lists earlier searches newest first; each row's name is the part of
        // its path after "Search\".
        if (relative.Equals("Search", StringComparison.OrdinalIgnoreCase))
            lock (Gate)
                return Searches.Select(k => new Row(k, k[(SearchFolder.Length + 1)..], true, "")).ToList();

        var parts = relative.Split('\\');

        // Search\<term>: the kinds that matched.
        if (parts[0].Equals("Search", StringComparison.OrdinalIgnoreCase) && parts.Length == 2)
        {
            // The term is the Safe form taken from the path and is escaped for the query; one
            // request asks for all five kinds at once.
            var term = parts[1];
            var all = await client.ListAsync($"/v1/catalog/{{sf}}/search?term={Uri.EscapeDataString(term)}&types=songs,albums,artists,playlists,stations&limit=25", token, 125).ConfigureAwait(false);

            var rows = new List<Row>();
            foreach (var kind in SearchKinds)
            {
                // Results are split by kind: Singular("Songs") is "song", so each folder under the
                // search holds only matching items.
                var matches = all.Where(i => i.Kind == Singular(kind)).ToList();
                if (matches.Count == 0) continue;

                var child = folder + "\\" + kind;
                // Each kind's rows are cached under "Search\term\Songs" and so on, so opening a
                // kind needs no second request.
                lock (Gate) Listings[child] = RowsFor(child, matches, false);
                // The row's detail is a count such as "3 songs" or "1 album"; kinds with no
                // matches get no row.
                rows.Add(new Row(child, kind, true, Count(matches.Count, Singular(kind))));
            }
            lock (Gate)
            {
                // A repeated search moves to the front instead of appearing twice.
                Searches.RemoveAll(s => s.Equals(folder, StringComparison.OrdinalIgnoreCase));
                Searches.Insert(0, folder);
            }
            return rows;
        }

        // Search\<term>\<kind>: the search asked again.
        if (parts[0].Equals("Search", StringComparison.OrdinalIgnoreCase) && parts.Length == 3)
        {
            // A kind folder with no cached rows rebuilds its parent search, which caches every
            // kind again. If the search no longer matches that kind, the folder is empty.
            var search = SearchFolder + "\\" + parts[1];
            var collected = await BuildAsync(search, token).ConfigureAwait(false);
            lock (Gate)
            {
                Listings[search] = collected;
                if (Listings.TryGetValue(folder, out var rows))
                    return rows;
            }
            return [];
        }

        // Library\<Playlists|Albums|...>.
        if (parts[0].Equals("Library", StringComparison.OrdinalIgnoreCase) && parts.Length == 2)
        {
            // When parts[1] is not a library folder, the default tuple has a null Leaf and the
            // code falls through to the item lookup below.
            var mine = LibraryFolders.FirstOrDefault(f => f.Leaf.Equals(parts[1], StringComparison.OrdinalIgnoreCase));
            if (mine.Leaf != null)
            {
                var ranked = mine.Request.Contains("dateAdded", StringComparison.Ordinal);

                // Stamps each item's position in Apple's newest-first order before the rows are
                // built, so SortsFor and Compare can offer and apply a recently added sort.
                List<Row> Ranked(List<AppleMusicItem> items)
                {
                    // Apple's newest-first order, kept for sorting by recently added.
                    if (ranked)
                        for (var i = 0; i < items.Count; i++)
                            items[i].AddedRank = i;
                    return RowsFor(folder, items, false);
                }

                // Recently added is fetched as one list and never paged.
                if (mine.Request.Contains("recently-added", StringComparison.Ordinal))
                {
                    var recent = await client.ListAsync(mine.Request, token, 100).ConfigureAwait(false);
                    return Ranked(recent);
                }
                // Playlists always come whole, so the KeepPlaylists call in ListAsync sees every
                // playlist; the other folders come whole when no caller wanted the first page
                // first.
                if (later == null || parts[1].Equals("Playlists", StringComparison.OrdinalIgnoreCase))
                {
                    var every = await client.ListAllAsync(mine.Request, token, 50000).ConfigureAwait(false);
                    return Ranked(every);
                }
                // ListStartAsync gives the first page and, when more remains, a task for the rest;
                // a null remainder means the first page was everything.
                var (start, remainder) = await client.ListStartAsync(mine.Request, token, CancellationToken.None, 50000).ConfigureAwait(false);
                var shown = Ranked(start);
                if (remainder != null)
                    later(WholeAsync(remainder, Ranked));
                return shown;
            }
        }

        // Recently played and Stations.
        if (parts.Length == 1)
        {
            // Only Recently played and Stations reach here, because Search and Library were
            // handled above. Stations' request does not start with "/v1/", so it uses
            // StationsAsync.
            var top = TopFolders.FirstOrDefault(f => f.Leaf.Equals(parts[0], StringComparison.OrdinalIgnoreCase));
            if (top.Leaf != null && top.Request == "/stations")
            {
                var stations = await client.StationsAsync(token).ConfigureAwait(false);
                return RowsFor(folder, stations, false);
            }
            if (top.Leaf != null && top.Request.StartsWith("/v1/", StringComparison.Ordinal))
            {
                var recent = await client.ListAsync(top.Request, token, 50).ConfigureAwait(false);
                return RowsFor(folder, recent, false);
            }
        }

        // An album, playlist, artist or station opened from a row.
        var item = ItemAt(folder) ?? throw new AppleMusicException("That folder isn't there any more. Go back and open it again.", false);
        // A station gives one batch of tracks here; later batches are appended by
        // MoreFromStationAsync.
        if (item.Kind == "station")
        {
            var songs = await client.StationTracksAsync(item, token).ConfigureAwait(false);
            return RowsFor(folder, songs, false);
        }

        // An empty request means the item has nothing to open, which is reported as an error.
        var request = client.ChildrenPath(item);
        if (request.Length == 0)
            throw new AppleMusicException("That can't be opened.", false);

        List<AppleMusicItem> got;
        Task<List<AppleMusicItem>>? rest = null;
        try
        {
            // Without a callback the whole listing is awaited; with one, only the first page is,
            // and the rest is handed over below.
            if (later == null)
                got = await client.ListAllAsync(request, token, 50000).ConfigureAwait(false);
            else
            {
                var (first, remainder) = await client.ListStartAsync(request, token, CancellationToken.None, 50000).ConfigureAwait(false);
                got = first;
                rest = remainder;
            }
        }
        catch (AppleMusicException ex) when (ex.NotFound && item.Kind == "playlist")
        {
            // A playlist Apple no longer finds opens empty.
            got = [];
        }
        // Album contents are built with numbered set, and the rest of a paged album is built the
        // same way.
        var numbered = item.Kind == "album";
        var now = RowsFor(folder, got, false, numbered);
        if (rest != null)
            later!(WholeAsync(rest, g => RowsFor(folder, g, false, numbered)));
        return now;
    }

    /// <summary>The rows for the rest of a listing, once it arrives.</summary>
    private static async Task<List<Row>> WholeAsync(Task<List<AppleMusicItem>> whole,
        Func<List<AppleMusicItem>, List<Row>> made)
    {
        // Task.Yield makes the row building run as a separate continuation rather than inline
        // wherever the fetch completed.
        var got = await whole.ConfigureAwait(false);
        await Task.Yield();
        return made(got);
    }

    /// <summary>The next batch of a station; its existing rows stay where they are.</summary>
    public static async Task<List<Row>> MoreFromStationAsync(string folder, CancellationToken token)
    {
        // Any path that is not remembered as a station returns no rows and makes no request.
        var station = ItemAt(folder);
        if (station is not { Kind: "station" }) return [];
        var more = await Client().StationTracksAsync(station, token).ConfigureAwait(false);
        // Only the appended rows come back; Grew and the favorite check follow only when there are
        // some.
        var fresh = AppendToStation(folder, more);
        if (fresh.Count > 0)
        {
            Grew?.Invoke(folder);
            _ = RateAsync(folder);
        }
        return fresh;
    }

    /// <summary>Adds songs after the rows a station already has and returns the new rows.</summary>
    internal static List<Row> AppendToStation(string folder, List<AppleMusicItem> more)
    {
        // Passing the held rows as taken means no existing path is reused, so a repeated song name
        // in a new batch becomes "Name (2)" and the like, and existing rows keep their paths.
        lock (Gate)
        {
            var held = Listings.TryGetValue(folder, out var known) ? known : new List<Row>();
            var fresh = RowsFor(folder, more, false, false, held.Count, held);
            Listings[folder] = held.Concat(fresh).ToList();
            // Displayed is extended too, so next and previous in the shown order carry on into the
            // new songs at the end.
            if (Displayed.TryGetValue(folder, out var shown))
                Displayed[folder] = shown.Concat(fresh.Select(r => r.Path)).ToList();
            return fresh;
        }
    }

    /// <summary>The folder autoplay fills.</summary>
    public static string AutoplayFolder => Root + "\\Autoplay";

    /// <summary>The catalog id to play a song by, or null when there is none.</summary>
    public static string? CatalogIdOrNull(string path)
    {
        // Only AppleMusicException becomes null; other exceptions still propagate.
        try { return CatalogIdForPlaying(path); }
        catch (AppleMusicException) { return null; }
    }

    /// <summary>Fills the Autoplay folder from the station of the last song played.</summary>
    public static async Task<List<Row>> StartAutoplayAsync(string lastSong, CancellationToken token)
    {
        // The station id is the last song's catalog id with the "ra." prefix. CatalogIdForPlaying
        // throws when the song is gone or has no id.
        var id = CatalogIdForPlaying(lastSong);
        var station = new AppleMusicItem { Kind = "station", Id = "ra." + id, Name = "Autoplay" };
        var songs = await Client().StationTracksAsync(station, token).ConfigureAwait(false);

        var folder = AutoplayFolder;
        List<Row> shown;
        lock (Gate)
        {
            // Registering the station under the folder path makes ItemAt report a station, so
            // CanRefresh refuses, InStation is true for its songs and MoreFromStationAsync can add
            // more.
            Items[folder] = station;
            // Removing the old rows and shown order first stops RowsFor from reusing the previous
            // autoplay's paths.
            Listings.Remove(folder);
            Displayed.Remove(folder);
            shown = RowsFor(folder, songs, false);
            Listings[folder] = shown;
        }
        // An empty batch leaves the folder empty and raises nothing.
        if (shown.Count > 0)
        {
            Grew?.Invoke(folder);
            _ = RateAsync(folder);
        }
        return shown;
    }

    /// <summary>The folder a song's own station fills.</summary>
    public static string SongStationFolder => Root + "\\Song station";

    /// <summary>Fills the Song station folder from the station of the song at the path.</summary>
    public static async Task<List<Row>> StartSongStationAsync(string songPath, CancellationToken token)
    {
        // Works like StartAutoplayAsync, but the path must be a remembered song and an empty
        // station is an error. That error is thrown after the folder's cache has already been
        // replaced.
        var song = ItemAt(songPath);
        if (song == null || !song.IsSong)
            throw new AppleMusicException("That isn't a song.", false);
        var id = CatalogIdForPlaying(songPath);
        var station = new AppleMusicItem { Kind = "station", Id = "ra." + id, Name = "Station from " + song.Name };
        var songs = await Client().StationTracksAsync(station, token).ConfigureAwait(false);

        var folder = SongStationFolder;
        List<Row> shown;
        lock (Gate)
        {
            Items[folder] = station;
            Listings.Remove(folder);
            Displayed.Remove(folder);
            shown = RowsFor(folder, songs, false);
            Listings[folder] = shown;
        }
        if (shown.Count == 0)
            throw new AppleMusicException("Apple Music has no station for " + song.Name + " right now.", false);
        Grew?.Invoke(folder);
        _ = RateAsync(folder);
        return shown;
    }

    /// <summary>True for an album, a playlist or an artist (whose songs are their
    /// albums').</summary>
    public static bool CanPlayAll(string? path)
    {
        // Unknown paths and every other kind are false.
        if (path == null) return false;
        var kind = ItemAt(path)?.Kind;
        return kind is "album" or "playlist" or "artist";
    }

    /// <summary>The songs at an album, playlist or artist path, in the order Play all
    /// plays them, with the name to say and the folder they play from (none for an
    /// artist).</summary>
    public static async Task<(string Name, List<string> Songs, string? Folder)> SongsOfAsync(string path, CancellationToken token)
    {
        // Play all uses ListAsync without fresh, so cached rows and their order are used where
        // they exist.
        path = path.TrimEnd('\\');
        var item = ItemAt(path);
        if (item == null || !CanPlayAll(path))
            throw new AppleMusicException("That isn't an album, a playlist or an artist.", false);
        var rows = await ListAsync(path, false, token).ConfigureAwait(false);
        var songs = new List<string>();
        // An artist's albums are each listed in turn, which can mean one request per album that is
        // not cached yet.
        if (item.Kind == "artist")
        {
            // An artist's songs are its albums' songs, album by album.
            foreach (var album in rows.Where(r => r.IsFolder && ItemAt(r.Path)?.Kind == "album"))
            {
                var tracks = await ListAsync(album.Path, false, token).ConfigureAwait(false);
                songs.AddRange(tracks.Where(r => !r.IsFolder).Select(r => r.Path));
            }
        }
        else
            songs.AddRange(rows.Where(r => !r.IsFolder).Select(r => r.Path));
        if (songs.Count == 0)
            throw new AppleMusicException("There are no songs in " + item.Name + ".", false);
        // An artist gets no folder because its songs come from several album folders.
        return (item.Name, songs, item.Kind == "artist" ? null : path);
    }

    /// <summary>A song's lyrics, one line each, or null when there are none.</summary>
    public static async Task<List<string>?> LyricsAsync(string songPath, CancellationToken token)
    {
        // Throws when the path is not a playable song; null means the client returned no lyrics or
        // no line survived LyricsLines.
        var id = CatalogIdForPlaying(songPath);
        var ttml = await Client().LyricsTtmlAsync(id, token).ConfigureAwait(false);
        if (ttml == null) return null;
        var lines = LyricsLines(ttml);
        return lines.Count == 0 ? null : lines;
    }

    /// <summary>The lines of a TTML lyric, with a blank line between one part of the
    /// song and the next.</summary>
    internal static List<string> LyricsLines(string ttml)
    {
        var lines = new List<string>();
        XDocument doc;
        // PreserveWhitespace keeps the spaces between spans inside a line; Tidy collapses them
        // afterwards.
        try { doc = XDocument.Parse(ttml, LoadOptions.PreserveWhitespace); }
        catch (XmlException)
        {
            // Not well-formed: take the text between the tags.
            var plain = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(ttml, @"<br\s*/?>|</p>", "\n"), "<[^>]+>", ""));
            return plain.Split('\n').Select(Tidy).Where(l => l.Length > 0).ToList();
        }
        // Elements are matched by local name, so the TTML namespace does not matter.
        var body = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "body");
        if (body == null) return lines;
        var divs = body.Descendants().Where(e => e.Name.LocalName == "div").ToList();

        // Each div is one part of the song; with no divs the whole body is a single part.
        foreach (var div in divs.Count > 0 ? divs : new List<XElement> { body })
        {
            var any = false;

            void AddLine(string raw)
            {
                var text = Tidy(raw);
                if (text.Length == 0) return;
                // A blank separator goes in only before a part's first line and only when the
                // previous line is not already blank.
                if (!any && lines.Count > 0 && lines[^1].Length > 0) lines.Add("");
                lines.Add(text);
                any = true;
            }

            foreach (var p in div.Descendants().Where(e => e.Name.LocalName == "p"))
            {
                var line = new StringBuilder();
                foreach (var node in p.DescendantNodes())
                {
                    // DescendantNodes reaches text inside nested spans, and each br ends one line
                    // and starts the next.
                    if (node is XText text) line.Append(text.Value);
                    else if (node is XElement { Name.LocalName: "br" })
                    {
                        AddLine(line.ToString());
                        line.Clear();
                    }
                }
                AddLine(line.ToString());
            }
            // Two parts with lines "A", "B" and then "C" give "A", "B", "", "C" once the trailing
            // blank is trimmed below.
            if (any) lines.Add("");
        }
        while (lines.Count > 0 && lines[^1].Length == 0)
            lines.RemoveAt(lines.Count - 1);
        return lines;

        // Collapses whitespace runs to one space and trims, so a line of only spaces is dropped.
        static string Tidy(string w) => Regex.Replace(w, @"\s+", " ").Trim();
    }

    /// <summary>What is said when Play all starts: shuffle, next or play.</summary>
    public static string PlayAllSaid(string how, string name, int count)
    {
        // For example, ("shuffle", "Days", 1) gives "Shuffling Days, 1 song", and any unrecognized
        // mode gives "Playing Days, 3 songs".
        var songs = count == 1 ? "1 song" : $"{count} songs";
        return how switch
        {
            "shuffle" => "Shuffling " + name + ", " + songs,
            "next" => name + " plays next, " + songs,
            _ => "Playing " + name + ", " + songs
        };
    }

    // -- Rows ---------------------------------------------------------------

    /// <param name="startAt">Where the new rows start in the folder.</param>
    /// <param name="taken">Rows the folder already has, whose paths are not reused.</param>
    private static List<Row> RowsFor(string folder, List<AppleMusicItem> items, bool sort, bool numbered = false,
        int startAt = 0, List<Row>? taken = null)
    {
        // Sorting is by display name in the current culture, ignoring case.
        if (sort)
            items = items.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // Matches Items' case-insensitive keys, so "Intro" and "intro" cannot both be used as
        // paths.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (taken != null)
            foreach (var row in taken)
                used.Add(row.Path);
        var rows = new List<Row>(items.Count);
        lock (Gate)
        {
            // A folder listed again gives its items the paths they had before.
            var kept = new string?[items.Count];
            // On a full rebuild, items reuse the paths their same kind and id had before, so
            // Items, Displayed and a playing path stay valid across a refresh. A song listed twice
            // takes the old paths in order from the queue.
            if (taken == null && Listings.TryGetValue(folder, out var before))
            {
                var byId = new Dictionary<string, Queue<string>>(StringComparer.Ordinal);
                foreach (var row in before)
                {
                    if (Items.TryGetValue(row.Path, out var old) && old.Id.Length > 0)
                    {
                        var key = old.Kind + ":" + old.Id;
                        if (!byId.TryGetValue(key, out var queue)) byId[key] = queue = new Queue<string>();
                        queue.Enqueue(row.Path);
                    }
                }
                for (var n = 0; n < items.Count; n++)
                {
                    if (items[n].Id.Length > 0 && byId.TryGetValue(items[n].Kind + ":" + items[n].Id, out var queue) && queue.Count > 0)
                    {
                        var earlier = queue.Dequeue();
                        // Add fails when the earlier path is already claimed, so no two rows ever
                        // share a path.
                        if (used.Add(earlier)) kept[n] = earlier;
                    }
                }
            }
            for (var q = 0; q < items.Count; q++)
            {
                var item = items[q];
                var name = RowName(item, folder);
                var path = kept[q];
                if (path == null)
                {
                    // New paths come from the name made safe: two songs called "Intro" get
                    // "...\Intro" and "...\Intro (2)", and a third gets "(3)".
                    var leaf = Safe(item.Name);
                    path = folder + "\\" + leaf;
                    for (var n = 2; used.Contains(path); n++)
                        path = $"{folder}\\{leaf} ({n})";
                    used.Add(path);
                }
                // Every row's item is stored or overwritten, and older entries are never removed
                // here, so earlier paths still resolve.
                Items[path] = item;
                // A song with a length shows it, such as "3:25"; an album or playlist shows its
                // subtitle; everything else shows nothing.
                var detail = item.IsSong && item.DurationMs > 0
                    ? Duration(item.DurationMs)
                    : item.Kind is "album" or "playlist" && item.Subtitle.Length > 0 ? item.Subtitle : "";
                // Everything that is not a song opens as a folder.
                rows.Add(new Row(path, name, !item.IsSong, detail));
            }
        }
        return rows;
    }

    /// <summary>
    /// Inside an album the artist is left off. Elsewhere a song "Blue" by "River" reads "River,
    /// Blue", with ", favorited" added once it is known to be a favorite.
    /// </summary>
    private static string SongName(AppleMusicItem song, string folder)
    {
        var name = ItemAt(folder)?.Kind == "album" || song.Subtitle.Length == 0
            ? song.Name
            : song.Subtitle + ", " + song.Name;
        var key = CatalogKey(song);
        if (key.Length > 0 && Favorited.Contains(key)) name += ", favorited";
        return name;
    }

    /// <summary>The path of the song playing now and whether it is paused.</summary>
    public static Func<(string, bool)>? NowPlaying { get; set; }

    public static bool IsNowPlayingRow(string? folder, string? path)
    {
        // Only Home shows song rows directly, so any song row there is the now-playing one.
        if (folder != null && path != null && folder.TrimEnd('\\').Equals(Root, StringComparison.OrdinalIgnoreCase))
            return ItemAt(path) is { IsSong: true };
        return false;
    }

    private static string NowPlayingName(AppleMusicItem song)
    {
        // For example "Paused, Blue by River, from Days, 4:05, favorited"; pieces that are unknown
        // are left out.
        var pieces = new List<string> { _nowPaused ? "Paused" : "Now playing" };
        pieces.Add(song.Subtitle.Length > 0 ? song.Name + " by " + song.Subtitle : song.Name);
        if (song.AlbumName.Length > 0) pieces.Add("from " + song.AlbumName);
        if (song.DurationMs > 0) pieces.Add(Duration(song.DurationMs));
        var key = CatalogKey(song);
        if (key.Length > 0 && Favorited.Contains(key)) pieces.Add("favorited");
        return string.Join(", ", pieces);
    }

    /// <summary>A link to the song on the Apple Music website.</summary>
    public static string? SongLink(string path)
    {
        var item = ItemAt(path);
        if (item == null || !item.IsSong) return null;
        // Library-only songs without a catalog id have no link; songs that are not from the
        // library use their own id.
        var id = item.CatalogId.Length > 0 ? item.CatalogId : item.IsLibrary ? "" : item.Id;
        if (id.Length == 0) return null;
        string storefront;
        // Without a client the storefront falls back to "us".
        lock (Gate) storefront = _client?.Storefront ?? "us";
        return "https://music.apple.com/" + storefront + "/song/" + Uri.EscapeDataString(id);
    }

    /// <summary>One tab-separated line that brings the song back at the position.</summary>
    public static string? ResumeLine(string path, double seconds)
    {
        var item = ItemAt(path);
        if (item == null || !item.IsSong) return null;
        // The same id choice as SongLink, so a song without a catalog id cannot be resumed.
        var id = item.CatalogId.Length > 0 ? item.CatalogId : item.IsLibrary ? "" : item.Id;
        if (id.Length == 0) return null;
        // The fields are id, name, artist, album, length in ms and whole seconds. A position of
        // 83.9 becomes 83 and a negative one becomes 0.
        return string.Join("\t",
            id,
            Clean(item.Name),
            Clean(item.Subtitle),
            Clean(item.AlbumName),
            item.DurationMs.ToString(CultureInfo.InvariantCulture),
            ((long)Math.Max(0d, seconds)).ToString(CultureInfo.InvariantCulture));

        // Tabs and line breaks inside text become spaces, so splitting on tabs always gives back
        // six fields.
        static string Clean(string s) => s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
    }

    /// <summary>The song of a ResumeLine, its catalog id and the position, or null.</summary>
    public static (string Path, string Id, double Seconds)? FromResumeLine(string line)
    {
        var fields = line.Split('\t');
        // Anything other than exactly six fields, an empty id or non-integer numbers gives null.
        if (fields.Length != 6 || fields[0].Length == 0) return null;
        if (!long.TryParse(fields[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var durationMs) ||
            !long.TryParse(fields[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
            return null;
        var song = new AppleMusicItem
        {
            Kind = "song", Id = fields[0], CatalogId = fields[0], Name = fields[1], Subtitle = fields[2],
            AlbumName = fields[3], DurationMs = Math.Max(0L, durationMs)
        };
        // The song is remembered under "::applemusic\Resumed\<id>", so path-based calls such as
        // CatalogIdForPlaying and Details work on it.
        var path = Root + "\\Resumed\\" + Safe(fields[0]);
        lock (Gate) Items[path] = song;
        // A negative saved position is clamped to zero.
        return (path, fields[0], Math.Max(0L, seconds));
    }

    private static string RowName(AppleMusicItem item, string folder)
    {
        // A song listed directly in Home is the now-playing row and is named accordingly.
        if (item.IsSong && folder.Equals(Root, StringComparison.OrdinalIgnoreCase))
            return NowPlayingName(item);
        var name = item.IsSong
            ? SongName(item, folder)
            : item.Kind == "album" && item.Subtitle.Length > 0 && ItemAt(folder)?.Kind != "artist"
                ? item.Subtitle + ", " + item.Name
                : item.Name;
        // Live stations are marked by adding ", live" to their name.
        if (item.Kind == "station" && item.IsLive) name += ", live";
        return name;
    }

    private static string CatalogKey(AppleMusicItem song)
    {
        // A library song without a catalog id has no key, so it can be neither favorited nor
        // checked for favorites.
        if (song.CatalogId.Length > 0) return song.CatalogId;
        return song.IsLibrary ? "" : song.Id;
    }

    // -- Favorites ----------------------------------------------------------

    /// <summary>Whether the song is a favorite; null when it isn't a song or hasn't
    /// been asked yet.</summary>
    public static bool? IsFavorite(string path)
    {
        lock (Gate)
        {
            // Null both for paths that are not songs and for songs whose rating has not been asked
            // yet.
            if (!Items.TryGetValue(path, out var item) || !item.IsSong) return null;
            var key = CatalogKey(item);
            if (key.Length == 0 || !RatingKnown.Contains(key)) return null;
            return Favorited.Contains(key);
        }
    }

    /// <summary>Asks which of the folder's songs are favorites and renames the rows.</summary>
    private static async Task RateAsync(string folder)
    {
        // Collects catalog keys from the folder's rows. For a search, the rows of its kind folders
        // are included too, such as "Search\x\Songs" when rating "Search\x".
        try
        {
            List<string> ids;
            int account;
            lock (Gate)
            {
                account = _account;
                ids = Listings
                    .Where(l => l.Key.Equals(folder, StringComparison.OrdinalIgnoreCase) ||
                                folder.StartsWith(SearchFolder + "\\", StringComparison.OrdinalIgnoreCase) &&
                                l.Key.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase))
                    .SelectMany(l => l.Value)
                    .Select(r => Items.TryGetValue(r.Path, out var i) && i.IsSong ? CatalogKey(i) : "")
                    .Where(id => id.Length > 0)
                    .Distinct()
                    .ToList();
            }
            if (ids.Count == 0) return;
            // Only the ids the client reports as asked become known, and the request is not
            // cancellable.
            var (favorites, asked) = await Client().FavoritesAmongAsync(ids, CancellationToken.None).ConfigureAwait(false);
            lock (Gate)
            {
                // Answers for an earlier sign-in are dropped here.
                if (account != _account) return;
                foreach (var id in asked)
                {
                    RatingKnown.Add(id);
                    if (favorites.Contains(id)) Favorited.Add(id);
                    else Favorited.Remove(id);
                }
            }
            RenameAll();
        }
        catch (AppleMusicException) { }
        catch (OperationCanceledException) { }
    }

    /// <summary>Gives every song row the name it should have now.</summary>
    private static void RenameAll()
    {
        // Recomputes the name of every song row in every listing. A folder whose names change gets
        // a copied list, so lists already handed out stay as they were.
        var renamed = new List<string>();
        lock (Gate)
        {
            foreach (var folder in Listings.Keys.ToList())
            {
                var rows = Listings[folder];
                List<Row>? changed = null;
                for (var n = 0; n < rows.Count; n++)
                {
                    if (!Items.TryGetValue(rows[n].Path, out var item) || !item.IsSong) continue;
                    var name = RowName(item, folder);
                    if (name == rows[n].Name) continue;
                    changed ??= new List<Row>(rows);
                    changed[n] = rows[n] with { Name = name };
                }
                if (changed != null)
                {
                    Listings[folder] = changed;
                    renamed.Add(folder);
                }
            }
        }
        // Grew is raised after Gate is released, so handlers do not run while the lock is held.
        foreach (var folder in renamed)
            Grew?.Invoke(folder);
    }

    /// <summary>
    /// The cached rating changes only after the client call returns; a failure leaves it as it was.
    /// </summary>
    public static async Task<string> SetFavoriteAsync(string path, bool favorite, CancellationToken token)
    {
        var item = ItemAt(path);
        if (item == null || !item.IsSong)
            throw new AppleMusicException("That isn't a song.", false);
        var id = CatalogKey(item);
        if (id.Length == 0)
            throw new AppleMusicException("Apple Music can't favorite that song.", false);
        await Client().SetFavoriteAsync(id, favorite, token).ConfigureAwait(false);
        lock (Gate)
        {
            RatingKnown.Add(id);
            if (favorite) Favorited.Add(id);
            else Favorited.Remove(id);
        }
        RenameAll();
        return favorite ? "Favorited " + item.Name : "Unfavorited " + item.Name;
    }

    // -- Playlists and library ----------------------------------------------

    /// <summary>Every key a song is known by: catalog ("c:") and library ("l:").</summary>
    internal static HashSet<string> SongKeys(AppleMusicItem song)
    {
        // A library song with Id "L1" and catalog id "C1" gives {"c:C1", "l:L1"}. A catalog song
        // whose Id and CatalogId are both "C1" gives just {"c:C1"}, because the set removes the
        // duplicate.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        if (song.CatalogId.Length > 0) keys.Add("c:" + song.CatalogId);
        if (song.IsLibrary && song.Id.Length > 0) keys.Add("l:" + song.Id);
        else if (!song.IsLibrary && song.Id.Length > 0) keys.Add("c:" + song.Id);
        return keys;
    }

    /// <summary>The person's playlists that songs can be added to, or null before
    /// they are loaded.</summary>
    public static IReadOnlyList<AppleMusicItem>? EditablePlaylists
    {
        // Null until KeepPlaylists has run at least once for this sign-in.
        get { lock (Gate) return _playlists; }
    }

    /// <summary>Loads the editable playlists in the background, unless they are
    /// loading or were loaded in the last five minutes.</summary>
    public static void LoadPlaylistsSoon()
    {
        lock (Gate)
        {
            // IsSetUp takes Gate again, which the reentrant lock allows on the same thread.
            if (!IsSetUp || _playlistsLoading is { IsCompleted: false }) return;
            if (_playlists != null && Environment.TickCount64 - _playlistsAt < 300_000) return;
            var account = _account;
            // Task.Run starts the load, so Gate is held only while the load is started, not while
            // it runs.
            _playlistsLoading = Task.Run(async () =>
            {
                try
                {
                    var all = await Client().ListAllAsync("/v1/me/library/playlists?limit=100", CancellationToken.None, 50000).ConfigureAwait(false);
                    lock (Gate)
                    {
                        // A sign-in change during the load discards the result.
                        if (account != _account) return;
                    }
                    KeepPlaylists(all);
                }
                catch (AppleMusicException) { }
                catch (OperationCanceledException) { }
            });
        }
    }

    private static void KeepPlaylists(List<AppleMusicItem> all)
    {
        // Keeps only editable playlists and sorts them by name in the current culture, ignoring
        // case.
        var editable = all.Where(p => p.Kind == "playlist" && p.CanEdit)
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        lock (Gate)
        {
            _playlists = editable;
            _playlistsAt = Environment.TickCount64;
        }
    }

    public static async Task<string> AddToPlaylistAsync(string path, AppleMusicItem playlist, CancellationToken token)
    {
        var item = ItemAt(path);
        if (item == null || !item.IsSong)
            throw new AppleMusicException("That isn't a song.", false);

        SemaphoreSlim gate;
        lock (Gate)
        {
            // Created the first time a playlist is used and kept for the rest of the app's run.
            if (!PlaylistGates.TryGetValue(playlist.Id, out var known))
                PlaylistGates[playlist.Id] = known = new SemaphoreSlim(1, 1);
            gate = known;
        }

        // Adds to the same playlist run one at a time, so two adds of the same song cannot both
        // pass the check and add it twice.
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var keys = SongKeys(item);
            var now = Environment.TickCount64;
            bool added;
            // A song whose keys were added to this playlist less than 60,000 ms ago counts as
            // present without asking; added 20 seconds ago means "already in".
            lock (Gate)
                added = AddedTo.TryGetValue(playlist.Id, out var trusted) &&
                        keys.Any(k => trusted.TryGetValue(k, out var at) && now - at < AddedTrustMs);
            if (!added)
            {
                try
                {
                    var songs = await Client().PlaylistSongsAsync(playlist.Id, token).ConfigureAwait(false);
                    // Matching on any shared key means a library copy and its catalog song count
                    // as the same song.
                    added = songs.Any(s => SongKeys(s).Overlaps(keys));
                    if (!added)
                        await Client().AddToPlaylistAsync(playlist.Id, item, token).ConfigureAwait(false);
                }
                catch (AppleMusicException ex) when (ex.NotFound)
                {
                    lock (Gate)
                    {
                        // A playlist Apple no longer finds is dropped from the editable list
                        // before the error is reported.
                        if (_playlists != null)
                            _playlists = _playlists.Where(p => p.Id != playlist.Id).ToList();
                    }
                    throw new AppleMusicException(playlist.Name + " isn't in your library any more", false);
                }
            }
            if (added)
                throw new AppleMusicException(item.Name + " is already in " + playlist.Name, false);
            lock (Gate)
            {
                if (!AddedTo.TryGetValue(playlist.Id, out var mine))
                    AddedTo[playlist.Id] = mine = new Dictionary<string, long>(StringComparer.Ordinal);
                // Every key is stamped, so the trust window applies whichever form of the song is
                // added next.
                foreach (var key in keys)
                    mine[key] = Environment.TickCount64;
            }
        }
        finally
        {
            // Released in finally, so a failed add does not block later adds to this playlist.
            gate.Release();
        }

        // The playlist's open listings are out of date now.
        lock (Gate)
        {
            foreach (var folder in Listings.Keys.ToList())
            {
                // Open listings are found by the playlist item behind the folder path. They are
                // dropped so the next open fetches the new contents.
                if (Items.TryGetValue(folder, out var open) && open.Kind == "playlist" && open.Id == playlist.Id)
                {
                    Listings.Remove(folder);
                    Fetched.Remove(folder);
                }
            }
        }
        return "Added " + item.Name + " to " + playlist.Name;
    }

    /// <summary>The path of the song's album or artist, next to the song.</summary>
    public static async Task<string> GoToAsync(string songPath, bool album, CancellationToken token)
    {
        var song = ItemAt(songPath);
        if (song == null || !song.IsSong)
            throw new AppleMusicException("That isn't a song.", false);
        // The target path sits beside the song's path. It reuses a path that already holds the
        // same kind and id; otherwise it is numbered, so "Days" taken by another album becomes
        // "Days (2)".
        var (albumOf, artistOf) = await Client().SongHomeAsync(song, token).ConfigureAwait(false);
        var target = album ? albumOf : artistOf;
        if (target == null)
            throw new AppleMusicException(album
                ? "Apple Music doesn't say which album " + song.Name + " is on."
                : "Apple Music doesn't say who " + song.Name + " is by.", false);
        // GetDirectoryName works on the fake path, giving the song's folder; Root is used when
        // there is no parent.
        var parent = Path.GetDirectoryName(songPath) ?? Root;
        lock (Gate)
        {
            var leaf = Safe(target.Name);
            var path = parent + "\\" + leaf;
            for (var n = 2;
                 Items.TryGetValue(path, out var there) && !(there.Kind == target.Kind && there.Id == target.Id);
                 n++)
                path = $"{parent}\\{leaf} ({n})";
            Items[path] = target;
            return path;
        }
    }

    public static bool? InLibrary(string path)
    {
        var item = ItemAt(path);
        if (item == null || !item.IsSong) return null;
        // Null for paths that are not remembered songs; otherwise whether the song came from the
        // library.
        return item.IsLibrary;
    }

    public static async Task<string> AddToLibraryAsync(string path, CancellationToken token)
    {
        var item = ItemAt(path);
        if (item == null || !item.IsSong)
            throw new AppleMusicException("That isn't a song.", false);
        var id = CatalogKey(item);
        // An empty key only happens for a library song without a catalog id, so the song is
        // reported as already in the library.
        if (id.Length == 0)
            throw new AppleMusicException(item.Name + " is already in your library.", false);
        await Client().AddToLibraryAsync(id, token).ConfigureAwait(false);
        // Only fetch times are dropped: the library folders keep their rows but become
        // refreshable.
        ForgetLibraryLists();
        return "Added " + item.Name + " to your library";
    }

    public static async Task<string> RemoveFromLibraryAsync(string path, CancellationToken token)
    {
        var item = ItemAt(path);
        if (item == null || !item.IsSong)
            throw new AppleMusicException("That isn't a song.", false);
        // A library song uses its own id; a catalog song's library id is looked up; a song with
        // neither is reported as not in the library.
        var libraryId = item.IsLibrary
            ? item.Id
            : item.CatalogId.Length > 0
                ? await Client().LibraryIdOfAsync(item.CatalogId, token).ConfigureAwait(false)
                : null;
        if (libraryId == null)
            throw new AppleMusicException(item.Name + " isn't in your library.", false);
        await Client().RemoveFromLibraryAsync(libraryId, token).ConfigureAwait(false);

        // The song's rows go from every open listing.
        var changed = new List<string>();
        lock (Gate)
        {
            foreach (var folder in Listings.Keys.ToList())
            {
                var rows = Listings[folder];
                // Only library song rows with this id are removed; catalog rows of the same song
                // stay.
                var kept = rows.Where(r => !Items.TryGetValue(r.Path, out var i) || !i.IsSong || !i.IsLibrary || i.Id != libraryId).ToList();
                if (kept.Count == rows.Count) continue;
                Listings[folder] = kept;
                if (Displayed.TryGetValue(folder, out var shown))
                {
                    var still = new HashSet<string>(kept.Select(r => r.Path), StringComparer.OrdinalIgnoreCase);
                    // The shown order loses the same paths, so next and previous skip the removed
                    // song.
                    Displayed[folder] = shown.Where(still.Contains).ToList();
                }
                changed.Add(folder);
            }
        }
        ForgetLibraryLists();
        foreach (var folder in changed)
            Grew?.Invoke(folder);
        return "Removed " + item.Name + " from your library";
    }

    /// <summary>
    /// Playlists is not in this set, and the rows themselves stay cached; only CanRefresh changes.
    /// </summary>
    private static void ForgetLibraryLists()
    {
        lock (Gate)
        {
            foreach (var leaf in new[] { "Recently added", "Albums", "Artists", "Songs" })
                Fetched.Remove(Root + "\\Library\\" + leaf);
        }
    }

    public static async Task<string> CreatePlaylistAsync(string path, string name, CancellationToken token)
    {
        var item = ItemAt(path);
        if (item == null || !item.IsSong)
            throw new AppleMusicException("That isn't a song.", false);
        // A name made only of spaces counts as empty.
        name = name.Trim();
        if (name.Length == 0)
            throw new AppleMusicException("A playlist needs a name.", false);
        var made = await Client().CreatePlaylistAsync(name, item, token).ConfigureAwait(false);
        lock (Gate)
        {
            // The new playlist joins the editable list only if that list was already loaded,
            // keeping it sorted by name.
            if (_playlists != null)
                _playlists = _playlists.Append(made).OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            if (!AddedTo.TryGetValue(made.Id, out var mine))
                AddedTo[made.Id] = mine = new Dictionary<string, long>(StringComparer.Ordinal);
            // The song is recorded as just added, so an immediate add to the new playlist reports
            // it as already in.
            foreach (var key in SongKeys(item))
                mine[key] = Environment.TickCount64;
            Listings.Remove(Root + "\\Library\\Playlists");
            Fetched.Remove(Root + "\\Library\\Playlists");
        }
        return $"Made the playlist {made.Name} with {item.Name} in it";
    }

    /// <summary>The folder's songs in the order they were shown, or null when the
    /// folder isn't listed.</summary>
    public static List<string>? SongsShown(string folder)
    {
        folder = folder.TrimEnd('\\');
        lock (Gate)
        {
            // Once a folder has been shown, its shown order is used, keeping only songs; before
            // that its listing order is used, keeping rows that are not folders.
            if (Displayed.TryGetValue(folder, out var shown))
                return shown.Where(p => Items.TryGetValue(p, out var i) && i.IsSong).ToList();
            return Listings.TryGetValue(folder, out var rows)
                ? rows.Where(r => !r.IsFolder).Select(r => r.Path).ToList()
                : null;
        }
    }

    // -- Words --------------------------------------------------------------

    internal static string Duration(long ms)
    {
        // For example 245,000 ms gives "4:05", 65,000 ms gives "1:05" and 3,725,000 ms gives
        // "1:02:05".
        var span = TimeSpan.FromMilliseconds(ms);
        return span.TotalHours >= 1
            ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
            : $"{span.Minutes}:{span.Seconds:00}";
    }

    /// <summary>
    /// "Songs" becomes "song"; every trailing "s" is removed before lowercasing.
    /// </summary>
    private static string Singular(string kind) => kind.TrimEnd('s').ToLowerInvariant();

    /// <summary>
    /// For example (1, "song") gives "1 song" and (3, "album") gives "3 albums".
    /// </summary>
    private static string Count(int n, string kind) => n == 1 ? "1 " + kind : $"{n} {kind}s";

    /// <summary>A name that can be one step of a path.</summary>
    internal static string Safe(string name)
    {
        // Slashes and backslashes become hyphens so a name stays one path step, so "A/B" becomes
        // "A-B"; a blank name becomes "Untitled".
        var safe = name.Replace('\\', '-').Replace('/', '-').Trim();
        return safe.Length == 0 ? "Untitled" : safe;
    }

    // -- Sorting ------------------------------------------------------------

    internal static string SortName(Sort sort) => sort switch
    {
        Sort.Name => "name",
        Sort.RecentlyAdded => "recently added",
        Sort.RecentlyUpdated => "recently updated",
        Sort.Artist => "artist",
        Sort.Album => "album",
        Sort.ReleaseDate => "release date",
        Sort.Length => "length",
        _ => "Apple's order"
    };

    /// <summary>Dates start newest first, everything else A to Z.</summary>
    internal static bool StartsAscending(Sort sort) =>
        sort is not (Sort.RecentlyAdded or Sort.RecentlyUpdated or Sort.ReleaseDate);

    /// <summary>What Apple's own order is called in this folder; null where it has
    /// no meaning.</summary>
    internal static string? AppleOrderName(string folder)
    {
        // The kind of item behind the folder decides first; paths are checked only for folders
        // with no item.
        switch (ItemAt(folder)?.Kind)
        {
            case "album": return "Track order";
            case "playlist": return "Playlist order";
            case "station": return "Station order";
            case "artist": return "Apple's order";
        }
        // Home itself has nothing after the root, so it falls to "Apple's order".
        var relative = folder.Length > Root.Length ? folder[(Root.Length + 1)..] : "";
        if (relative.StartsWith("Search\\", StringComparison.OrdinalIgnoreCase)) return "Best match";
        if (relative.Equals("Library\\Recently added", StringComparison.OrdinalIgnoreCase)) return "Recently added";
        // Other library folders have no named Apple order, so SortsFor offers no Apple sort there.
        if (relative.StartsWith("Library\\", StringComparison.OrdinalIgnoreCase)) return null;
        return "Apple's order";
    }

    /// <summary>The sorts that mean something for the folder's rows; none when there
    /// is only one.</summary>
    internal static List<Sort> SortsFor(string folder)
    {
        var sorts = new List<Sort>();
        List<Row>? rows;
        lock (Gate) rows = Listings.TryGetValue(folder.TrimEnd('\\'), out var known) ? known : null;
        // Nothing is offered for folders that are not listed, are empty, or keep their built
        // order.
        if (rows == null || rows.Count == 0 || IsFixedFolder(folder)) return sorts;

        var items = rows.Select(row => ItemAt(row.Path)).Where(i => i != null).Select(i => i!).ToList();
        if (items.Count == 0) return sorts;
        var songs = items.Any(i => i.IsSong);
        var albums = items.Any(i => i.Kind == "album");
        var playlists = items.Any(i => i.Kind == "playlist");

        if (AppleOrderName(folder) != null) sorts.Add(Sort.Apple);
        sorts.Add(Sort.Name);
        // Recently added is offered when items carry a rank or a date, but not where Apple's own
        // order already is recently added.
        if (items.Any(i => i.AddedRank >= 0 || i.DateAdded.Length > 0) &&
            !string.Equals(AppleOrderName(folder), "Recently added", StringComparison.Ordinal))
            sorts.Add(Sort.RecentlyAdded);
        if (playlists && items.Any(i => i.LastModified.Length > 0))
            sorts.Add(Sort.RecentlyUpdated);
        // Artist, album and release date sorts are not offered inside an album.
        if ((songs || albums) && items.Any(i => i.Subtitle.Length > 0) && ItemAt(folder)?.Kind != "album")
            sorts.Add(Sort.Artist);
        if (songs && items.Any(i => i.AlbumName.Length > 0) && ItemAt(folder)?.Kind != "album")
            sorts.Add(Sort.Album);
        if ((songs || albums) && items.Any(i => i.ReleaseDate.Length > 0) && ItemAt(folder)?.Kind != "album")
            sorts.Add(Sort.ReleaseDate);
        if (songs && items.Any(i => i.DurationMs > 0))
            sorts.Add(Sort.Length);
        // One sort alone leaves nothing to choose, so the list comes back empty.
        return sorts.Count <= 1 ? [] : sorts;
    }

    // Home, Library, Search and a search's kinds keep the order they were built in.
    private static bool IsFixedFolder(string folder)
    {
        folder = folder.TrimEnd('\\');
        // "Search\term" is fixed but "Search\term\Songs" is not, because IndexOf finds a backslash
        // after the term.
        return folder.Equals(Root, StringComparison.OrdinalIgnoreCase) ||
               folder.Equals(Root + "\\Library", StringComparison.OrdinalIgnoreCase) ||
               folder.Equals(SearchFolder, StringComparison.OrdinalIgnoreCase) ||
               folder.StartsWith(SearchFolder + "\\", StringComparison.OrdinalIgnoreCase) &&
               folder.IndexOf('\\', SearchFolder.Length + 1) < 0;
    }

    internal static (Sort By, bool Ascending) DefaultSort(string folder)
    {
        // Folders with a named Apple order, or with a fixed order, start in Apple's order. Others
        // start by artist when that sort is offered, and by name otherwise.
        if (AppleOrderName(folder) != null || IsFixedFolder(folder)) return (Sort.Apple, true);
        return SortsFor(folder).Contains(Sort.Artist) ? (Sort.Artist, true) : (Sort.Name, true);
    }

    /// <summary>The rows in the order asked for, remembered as what the folder shows.</summary>
    internal static List<Row> Ordered(string folder, List<Row> rows, Sort by, bool ascending)
    {
        folder = folder.TrimEnd('\\');
        List<Row> ordered;
        // Apple's order and fixed folders keep the given order; descending reverses it only for
        // Apple's order in folders that are not fixed.
        if (by == Sort.Apple || IsFixedFolder(folder))
        {
            ordered = new List<Row>(rows);
            if (!ascending && by == Sort.Apple && !IsFixedFolder(folder))
                ordered.Reverse();
        }
        else
        {
            // Each row's original position is the last tie-break, because List.Sort is not stable
            // and equal rows would otherwise move.
            var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var n = 0; n < rows.Count; n++)
                index[rows[n].Path] = n;
            ordered = new List<Row>(rows);
            ordered.Sort((x, y) =>
            {
                var first = ItemAt(x.Path);
                var second = ItemAt(y.Path);
                // Rows whose items are unknown compare equal on the key and fall through to their
                // names.
                var result = first == null || second == null ? 0 : Compare(by, first, second);
                // Descending flips only the chosen key; the name tie-break still runs A to Z.
                if (!ascending) result = -result;
                if (result == 0) result = string.Compare(x.Name, y.Name, StringComparison.CurrentCultureIgnoreCase);
                if (result == 0) result = index[x.Path].CompareTo(index[y.Path]);
                return result;
            });
        }
        // The shown order is what next, previous and SongsShown follow.
        lock (Gate) Displayed[folder] = ordered.Select(r => r.Path).ToList();
        return ordered;
    }

    private static int Compare(Sort by, AppleMusicItem x, AppleMusicItem y)
    {
        switch (by)
        {
            case Sort.Name:
                return Text(x.Name, y.Name);
            case Sort.Artist:
            {
                var result = Text(x.Subtitle, y.Subtitle);
                if (result == 0) result = Text(x.AlbumName, y.AlbumName);
                // Disc and track combine as disc × 1000 + track, so disc 2 track 3 (2003) comes
                // after disc 1 track 12 (1012).
                if (result == 0) result = (x.DiscNumber * 1000 + x.TrackNumber).CompareTo(y.DiscNumber * 1000 + y.TrackNumber);
                return result;
            }
            case Sort.Album:
            {
                var result = Text(x.AlbumName, y.AlbumName);
                if (result == 0) result = (x.DiscNumber * 1000 + x.TrackNumber).CompareTo(y.DiscNumber * 1000 + y.TrackNumber);
                return result;
            }
            case Sort.ReleaseDate:
                // Dates are compared as text, ordinally, and an empty date sorts first in
                // ascending order.
                return string.CompareOrdinal(x.ReleaseDate, y.ReleaseDate);
            case Sort.Length:
                return x.DurationMs.CompareTo(y.DurationMs);
            case Sort.RecentlyUpdated:
                return string.CompareOrdinal(x.LastModified, y.LastModified);
            case Sort.RecentlyAdded:
                // Rank 0 is Apple's newest, so the comparison is reversed: ascending means oldest
                // first, matching the date comparison below.
                if (x.AddedRank >= 0 && y.AddedRank >= 0) return y.AddedRank.CompareTo(x.AddedRank);
                return string.CompareOrdinal(x.DateAdded, y.DateAdded);
            default:
                return 0;
        }

        // Empty text sorts last.
        static int Text(string a, string b)
        {
            // An empty value sorts after any text, whichever value is on which side.
            if (a.Length == 0 && b.Length > 0) return 1;
            if (b.Length == 0 && a.Length > 0) return -1;
            return string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
        }
    }

    // -- Playing ------------------------------------------------------------

    /// <summary>The song after this one in its folder, as the folder shows it.</summary>
    public static string? NextSongAfter(string path)
    {
        // The shown order is used when the song is in it, skipping rows that are not songs;
        // otherwise the listing order is used, skipping folders. A path found in neither gives
        // null.
        var folder = Path.GetDirectoryName(path);
        if (folder == null) return null;
        lock (Gate)
        {
            if (Displayed.TryGetValue(folder, out var shown))
            {
                var at = shown.FindIndex(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
                if (at >= 0)
                {
                    for (var i = at + 1; i < shown.Count; i++)
                        if (Items.TryGetValue(shown[i], out var next) && next.IsSong)
                            return shown[i];
                    return null;
                }
            }
            if (!Listings.TryGetValue(folder, out var rows)) return null;
            var index = rows.FindIndex(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));
            // When the path is not in the listing, index is -1 and the loop does not run.
            for (var i = index + 1; index >= 0 && i < rows.Count; i++)
                if (!rows[i].IsFolder)
                    return rows[i].Path;
        }
        return null;
    }

    /// <summary>The song before this one in its folder, as the folder shows it.</summary>
    public static string? PreviousSongBefore(string path)
    {
        // The mirror of NextSongAfter: it walks backwards through the shown order or the listing.
        var folder = Path.GetDirectoryName(path);
        if (folder == null) return null;
        lock (Gate)
        {
            if (Displayed.TryGetValue(folder, out var shown))
            {
                var at = shown.FindIndex(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
                if (at >= 0)
                {
                    for (var i = at - 1; i >= 0; i--)
                        if (Items.TryGetValue(shown[i], out var previous) && previous.IsSong)
                            return shown[i];
                    return null;
                }
            }
            if (!Listings.TryGetValue(folder, out var rows)) return null;
            var index = rows.FindIndex(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));
            // index > 0 also covers a path missing from the listing (index -1) and the first row,
            // which has nothing before it.
            for (var i = index - 1; index > 0 && i >= 0; i--)
                if (!rows[i].IsFolder)
                    return rows[i].Path;
        }
        return null;
    }

    public static bool InStation(string path)
    {
        var folder = Path.GetDirectoryName(path);
        // True for songs opened from a station folder, including Autoplay and Song station, whose
        // items are stations.
        return folder != null && ItemAt(folder)?.Kind == "station";
    }

    public static string CatalogIdForPlaying(string path)
    {
        var item = ItemAt(path) ?? throw new AppleMusicException("That song isn't there any more. Open its folder again.", false);
        if (!item.IsSong)
            throw new AppleMusicException("That isn't a song.", false);
        // The catalog id is preferred, but unlike CatalogKey this falls back to the item's own id
        // even for library songs.
        var id = item.CatalogId.Length > 0 ? item.CatalogId : item.Id;
        if (id.Length == 0)
            throw new AppleMusicException("Apple Music can't play that song.", false);
        return id;
    }

    /// <summary>
    /// Throws the set-up message through Client() when nobody is signed in.
    /// </summary>
    public static Task<string> DeveloperTokenAsync(CancellationToken token) =>
        Client().DeveloperTokenForPlayerAsync(token);

    public static string UserToken
    {
        // Read under Gate because Configure replaces it.
        get { lock (Gate) return _token; }
    }

    // -- Tests --------------------------------------------------------------

    internal static void ResetForTests()
    {
        // Empties the token, client and caches so each test starts from nothing remembered.
        lock (Gate)
        {
            _token = "";
            _client = null;
            Items.Clear();
            Listings.Clear();
            Displayed.Clear();
            Fetched.Clear();
            Favorited.Clear();
            RatingKnown.Clear();
            _playlists = null;
            AddedTo.Clear();
        }
    }

    /// <summary>
    /// Marks ids as known favorites or known non-favorites, then renames rows just as RateAsync
    /// does.
    /// </summary>
    internal static void SetFavoritesForTests(IEnumerable<string> favorited, IEnumerable<string> notFavorited)
    {
        lock (Gate)
        {
            foreach (var id in favorited)
            {
                Favorited.Add(id);
                RatingKnown.Add(id);
            }
            foreach (var id in notFavorited)
            {
                Favorited.Remove(id);
                RatingKnown.Add(id);
            }
        }
        RenameAll();
    }

    /// <summary>
    /// Goes through the same filter and sort as a real load.
    /// </summary>
    internal static void SetPlaylistsForTests(List<AppleMusicItem> all) => KeepPlaylists(all);

    /// <summary>
    /// Uses Configure itself, so the caches are cleared and the account counter moves on.
    /// </summary>
    internal static void ConfigureForTests(string token = "test-token") => Configure(token);

    /// <summary>
    /// Builds rows through RowsFor and stores them as the folder's listing without any request.
    /// </summary>
    internal static List<Row> SeedForTests(string folder, List<AppleMusicItem> items, bool numbered = false)
    {
        var rows = RowsFor(folder.TrimEnd('\\'), items, false, numbered);
        lock (Gate) Listings[folder.TrimEnd('\\')] = rows;
        return rows;
    }

    /// <summary>
    /// Registers an item behind a folder path, so kind-based branches such as album or station
    /// apply to it.
    /// </summary>
    internal static void SetContainerForTests(string folder, AppleMusicItem item)
    {
        lock (Gate) Items[folder.TrimEnd('\\')] = item;
    }

    // -- Signing in ---------------------------------------------------------

    public static string TokenFromCookiesText(string text) => AppleMusicClient.TokenFromCookies(text);

    /// <summary>
    /// Uses a separate client that is never stored, so checking a sign-in changes nothing that
    /// Configure set up.
    /// </summary>
    public static async Task<string> CheckSignInAsync(string token, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(token))
            throw new AppleMusicException("There's no sign-in to check yet.", false);
        var client = new AppleMusicClient(token);
        await client.StartAsync(ct).ConfigureAwait(false);
        return "Signed in to Apple Music (" + client.Storefront.ToUpperInvariant() + " store).";
    }

    /// <summary>One row of a folder.</summary>
    internal readonly record struct Row(string Path, string Name, bool IsFolder, string Detail);

    internal enum Sort
    {
        /// <summary>
        /// Zero, so a default Sort value is Apple's order.
        /// </summary>
        Apple = 0,
        Name = 1,
        RecentlyAdded = 2,
        RecentlyUpdated = 3,
        Artist = 4,
        Album = 5,
        ReleaseDate = 6,
        Length = 7
    }
}
