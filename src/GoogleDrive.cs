using System.Collections.Concurrent;

namespace ExplorerNative;

/// <summary>
/// Google Drive once signed in: shown as a drive letter, listed from Drive's own feed, and
/// changed through its API so that moves, copies, renames and the trash stay Drive's own.
/// </summary>
public sealed class GoogleDrive : IDisposable
{
    /// <summary>The folder the trash is shown as, at the top of the letter.</summary>
    internal const string TrashName = "Trash";

    /// <summary>How long a folder's listing counts as fresh.</summary>
    internal static TimeSpan ListingFresh { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>How long a search waits for the folders to be listed before saying it is not ready.</summary>
    internal static TimeSpan GraphWait { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>A Drive folder holding more than this is not checked item by item after a copy.</summary>
    internal const int MostToVerify = 20000;

    private static readonly string? TraceFile = Environment.GetEnvironmentVariable("EXPLORERNATIVE_DRIVETRACE");
    private static readonly object TraceGate = new();

    /// <summary>Where the Google client and the sign-in are kept.</summary>
    public static string CredentialsDirectory => Path.Combine(Settings.AppDataDir, "Google");

    /// <summary>Whether a sign-in is saved from before.</summary>
    public static bool HasSavedSignIn => GoogleAuth.HasSignIn(CredentialsDirectory);

    /// <summary>Forgets the saved sign-in, so the next start asks again.</summary>
    public static void ForgetSignIn() => GoogleAuth.Forget(CredentialsDirectory);

    /// <summary>Notes a timing or a step of Drive's work for whoever is tracing it.</summary>
    public static void Trace(string line)
    {
        System.Diagnostics.Trace.WriteLine("Google Drive: " + line);
        if (TraceFile is not { Length: > 0 }) return;
        try { lock (TraceGate) File.AppendAllText(TraceFile, $"{DateTime.Now:HH:mm:ss.fff} {line}{Environment.NewLine}"); }
        catch (IOException) { }
    }

    /// <summary>The letter Drive is shown on, such as "G:"; null until it has one.</summary>
    public string? Letter { get; private set; }

    /// <summary>Whether Windows shows the letter yet.</summary>
    public bool LetterShown { get; private set; }

    /// <summary>Bytes of the storage quota in use, and the quota; zero when not known.</summary>
    public long QuotaUsed { get; private set; }
    public long QuotaLimit { get; private set; }

    internal DriveClient Client { get; private set; } = null!;

    /// <summary>Says something to the user: the sentence's id and the sentence.</summary>
    internal Action<string, string>? Said { get; set; }

    /// <summary>The letter came or went: true when Windows shows it now.</summary>
    internal event Action<bool>? LetterShownChanged;

    /// <summary>The server Drive is asked at, as the settings gave it.</summary>
    internal string? Server => _server;

    /// <summary>Whether this drive has been signed in (and so a missing sign-in means a sign-out).</summary>
    internal bool SignedIn { get; private set; }

    /// <summary>Files still on their way up to Drive, through the letter or an upload.</summary>
    internal int Unsent => Volatile.Read(ref _unsent);

    private readonly string? _server;
    private readonly object _gate = new();
    private readonly Dictionary<string, Listing> _listings = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _ids = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _lifetime = new();
    private DriveSizeIndex? _sizes;
    private readonly List<(string[] Paths, FetchWatch Watch)> _watches = [];
    private readonly ConcurrentDictionary<string, Task<bool>> _listing = new(StringComparer.OrdinalIgnoreCase);
    private Task<Dictionary<string, (string Parent, string Name)>>? _graph;
    private string? _rootId;
    private int _unsent;
    private System.Threading.Timer? _poll;
    private DriveMount? _mount;
    private long _quotaAt = long.MinValue / 2;

    internal GoogleDrive(string? server, string letter)
    {
        _server = server;
        Letter = NormalLetter(letter);
        DrivePaths.Letter = Letter;
        Client = new DriveClient(server, CredentialsDirectory);
        DriveSizeIndex.Log ??= Trace;
    }

    /// <summary>"g", "G:" and "G:\" all become "G:"; anything else is no letter.</summary>
    internal static string? NormalLetter(string? letter)
    {
        letter = (letter ?? "").Trim().TrimEnd('\\');
        if (letter.Length is 1 or 2 && char.IsAsciiLetter(letter[0]) && (letter.Length == 1 || letter[1] == ':'))
            return char.ToUpperInvariant(letter[0]) + ":";
        return null;
    }

    /// <summary>The first letter from G on that Windows does not use.</summary>
    internal static string FreeLetter()
    {
        var used = DriveInfo.GetDrives().Select(d => char.ToUpperInvariant(d.Name[0])).ToHashSet();
        for (char c = 'G'; c <= 'Z'; c++)
            if (!used.Contains(c)) return c + ":";
        return "G:";
    }

    // ---------------------------------------------------------------- starting and stopping

    /// <summary>
    /// Signs in when there is no sign-in yet, reads the quota, shows Drive on its letter and
    /// starts watching for the letter. Says what went wrong, if anything did.
    /// </summary>
    internal async Task StartAsync()
    {
        var token = _lifetime.Token;
        try
        {
            if (!HasSavedSignIn && !await SignInAsync(token).ConfigureAwait(false)) return;
            try { _rootId = await Client.RootId(token).ConfigureAwait(false); }
            catch (GoogleSignInRequiredException)
            {
                // The sign-in saved before is no longer taken: the browser is asked again.
                if (!await SignInAsync(token).ConfigureAwait(false)) return;
                _rootId = await Client.RootId(token).ConfigureAwait(false);
            }
            SignedIn = true;
            await RefreshQuota(token).ConfigureAwait(false);
            _mount = new DriveMount(this);
            if (_mount.Mount(Letter!) is { } problem) Say("drive.letter", problem);
            _poll = new System.Threading.Timer(_ => Poll(), null, 0, 2000);
            // The sizes kept between starts belong to this account's drive, whose root id names them.
            _sizes = new DriveSizeIndex(null, Path.Combine(CredentialsDirectory, "sizes-" + _rootId + ".bin"));
            _ = _sizes.Refresh(Client, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (GoogleSignInRequiredException e) { Say("drive.signin", e.Message); }
        catch (Exception e)
        {
            Trace("start: " + e);
            Say("drive.failed", "Google Drive could not start: " + e.Message.TrimEnd('.'));
        }
    }

    /// <summary>Starts Drive's work without waiting for it.</summary>
    internal void Begin() => _ = StartAsync();

    /// <summary>Signs in through the browser; false (having said why) when there is no Google client to sign in as.</summary>
    private async Task<bool> SignInAsync(CancellationToken token)
    {
        if (GoogleAuth.Credentials(CredentialsDirectory) is null)
        {
            Say("drive.signin", "Google Drive is switched on, but no Google client is set up. Add its ID and secret in Preferences, Google Drive, then sign in");
            return false;
        }
        Say("drive.signin", "Sign in to Google in your browser");
        await GoogleAuth.SignInAsync(_server, CredentialsDirectory, token).ConfigureAwait(false);
        Say("drive.signin", "Signed in to Google Drive");
        return true;
    }

    /// <summary>Takes Drive off its letter and stops all its work.</summary>
    public void Dispose()
    {
        if (_lifetime.IsCancellationRequested) return;
        _lifetime.Cancel();
        _poll?.Dispose();
        _mount?.Dispose();
        try { _sizes?.SaveNow(); } catch { }
        if (DrivePaths.Letter == Letter) DrivePaths.Letter = null;
    }

    /// <summary>Shows Drive on another letter.</summary>
    internal void MoveLetter(string letter)
    {
        string? to = NormalLetter(letter);
        if (to is null || to == Letter) return;
        _mount?.Dispose();
        lock (_gate) { _listings.Clear(); _ids.Clear(); }
        Letter = to;
        DrivePaths.Letter = to;
        LetterShown = false;
        if (_mount is not null && _mount.Mount(to) is { } problem) Say("drive.letter", problem);
        Poll();
    }

    private void Poll()
    {
        if (_lifetime.IsCancellationRequested || Letter is not { } letter) return;
        bool shown;
        try { shown = Directory.Exists(letter + "\\"); } catch { shown = false; }
        if (shown != LetterShown)
        {
            LetterShown = shown;
            Trace("letter " + letter + (shown ? " shown" : " gone"));
            try { LetterShownChanged?.Invoke(shown); } catch (Exception e) { Trace("letter change: " + e.Message); }
        }
        if (Environment.TickCount64 - _quotaAt > 30000)
            _ = RefreshQuota(_lifetime.Token).ContinueWith(t => Trace("quota: " + t.Exception?.GetBaseException().Message),
                TaskContinuationOptions.OnlyOnFaulted);
    }

    private async Task RefreshQuota(CancellationToken token)
    {
        _quotaAt = Environment.TickCount64;
        var (used, limit) = await Client.Quota(token).ConfigureAwait(false);
        QuotaUsed = used;
        QuotaLimit = limit;
    }

    private void Say(string id, string sentence)
    {
        Trace("said: " + sentence);
        try { Said?.Invoke(id, sentence); } catch { }
    }

    internal void BeginSending() => Interlocked.Increment(ref _unsent);
    internal void EndSending() => Interlocked.Decrement(ref _unsent);

    // ---------------------------------------------------------------- paths

    /// <summary>Whether the path is on Drive's letter.</summary>
    public bool Owns(string path)
    {
        string? letter = Letter;
        if (string.IsNullOrEmpty(letter) || string.IsNullOrEmpty(path)) return false;
        // "G:" and "G:\" both stand for the letter; "G:x" is not under it.
        letter = letter.TrimEnd('\\');
        return path.StartsWith(letter, StringComparison.OrdinalIgnoreCase)
            && (path.Length == letter.Length || path[letter.Length] == '\\');
    }

    /// <summary>The path as the caches key it: "G:" for the root, no trailing backslash.</summary>
    private string Key(string path)
    {
        path = path.TrimEnd('\\');
        return path.Length <= 2 ? Letter! : char.ToUpperInvariant(path[0]) + path[1..];
    }

    private string RootKey => Letter!;
    private string TrashKey => Letter + "\\" + TrashName;

    private static string ParentKey(string key) => key[..key.LastIndexOf('\\')];

    private static string LeafOf(string key) => key[(key.LastIndexOf('\\') + 1)..];

    /// <summary>Whether the path is inside Drive's trash as the letter shows it.</summary>
    public bool IsInTrash(string path) =>
        Owns(path) && Key(path).StartsWith(TrashKey + "\\", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the path is the trash folder itself.</summary>
    public bool IsTrashFolder(string path) =>
        Owns(path) && string.Equals(Key(path), TrashKey, StringComparison.OrdinalIgnoreCase);

    /// <summary>The name an item shows under on the letter, before any numbering.</summary>
    internal static string PlacedName(DriveFound item) =>
        DriveMount.Sanitise(item.Name) + (item.IsGoogleDocument ? DriveMount.DocumentExtension(item.MimeType) : "");

    // ---------------------------------------------------------------- listings

    private sealed class Listing
    {
        public required string FolderId;
        public required List<(DriveFound Item, string Placed)> Children;
        public long At;

        public IReadOnlyList<DrivePlaced> Placed(bool withTrash) =>
            (withTrash ? [new DrivePlaced(TrashName, true, 0, DateTime.Now)] : Array.Empty<DrivePlaced>())
                .Concat(Children.Select(c => new DrivePlaced(c.Placed, c.Item.IsFolder, c.Item.IsFolder ? 0 : c.Item.Size,
                    c.Item.Modified == DateTime.MinValue ? DateTime.MinValue : c.Item.Modified.ToLocalTime())))
                .ToList();
    }

    /// <summary>
    /// Lists a folder from Drive, handing each page to <paramref name="page"/> as it comes;
    /// fresh asks Drive again rather than answering from what is known. Blocks until done.
    /// </summary>
    internal void Populate(string folder, Action<IReadOnlyList<DrivePlaced>>? page, bool fresh)
    {
        if (!Owns(folder)) return;
        if (!fresh && TryListing(folder, out var known))
        {
            page?.Invoke(known);
            return;
        }
        try { ListAsync(Key(folder), page, _lifetime.Token).GetAwaiter().GetResult(); }
        catch (Exception e) { Trace("listing " + folder + ": " + e.Message); }
    }

    /// <summary>The folder's listing when it is known; false when it is not.</summary>
    internal bool TryListing(string folder, out IReadOnlyList<DrivePlaced> listing)
    {
        listing = [];
        if (!Owns(folder)) return false;
        string key = Key(folder);
        lock (_gate)
        {
            if (!_listings.TryGetValue(key, out var found)) return false;
            listing = found.Placed(key == RootKey);
            return true;
        }
    }

    /// <summary>Lists the folder from Drive and keeps what it holds; false when the folder is not there.</summary>
    private Task<bool> ListAsync(string key, Action<IReadOnlyList<DrivePlaced>>? page, CancellationToken token)
    {
        // A folder being listed already is not listed twice at once, unless pages are wanted;
        // a listing that has ended stands in for no new one, though its removal may not have run yet.
        if (page is not null) return ListCore(key, page, token);
        var task = _listing.AddOrUpdate(key, k => ListCore(k, null, token), (k, known) => known.IsCompleted ? ListCore(k, null, token) : known);
        task.ContinueWith(_ => _listing.TryRemove(new KeyValuePair<string, Task<bool>>(key, task)), TaskScheduler.Default);
        return task;
    }

    private async Task<bool> ListCore(string key, Action<IReadOnlyList<DrivePlaced>>? page, CancellationToken token)
    {
        bool trash = string.Equals(key, TrashKey, StringComparison.OrdinalIgnoreCase);
        bool root = key == RootKey;
        string? folderId = trash ? "" : await ResolveId(key, token).ConfigureAwait(false);
        if (folderId is null) return false;
        var children = new List<(DriveFound, string)>();
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (root) taken.Add(TrashName);
        void Place(List<DriveFound> found)
        {
            var placed = new List<(DriveFound, string)>(found.Count);
            foreach (var item in found)
            {
                if (item.Id.Length == 0) continue;
                string name = PlacedName(item);
                if (taken.Contains(name)) name = NameRules.UniqueAmong(DriveMount.RoomForNumber(name), taken.Contains, item.IsFolder);
                taken.Add(name);
                placed.Add((item, name));
            }
            children.AddRange(placed);
            if (page is not null)
            {
                var shown = new Listing { FolderId = folderId, Children = placed }.Placed(root && children.Count == placed.Count);
                page(shown);
            }
        }
        if (trash)
        {
            // What was put in the trash itself shows there; what was in a trashed folder shows inside it.
            var all = new List<DriveFound>();
            await Client.List("trashed = true", "folder,name", all.AddRange, token).ConfigureAwait(false);
            var trashed = all.Select(a => a.Id).ToHashSet(StringComparer.Ordinal);
            Place(all.Where(a => !trashed.Contains(a.ParentId)).ToList());
        }
        else
            await Client.List(DriveClient.InParents(folderId) + " and trashed = " + (IsInTrash(key) ? "true" : "false"),
                "folder,name", Place, token).ConfigureAwait(false);
        lock (_gate)
        {
            foreach (var stale in _ids.Keys.Where(k => k.Length > key.Length && k.StartsWith(key + "\\", StringComparison.OrdinalIgnoreCase)
                         && k.IndexOf('\\', key.Length + 1) < 0).ToList())
                _ids.Remove(stale);
            foreach (var (item, placed) in children) _ids[key + "\\" + placed] = item.Id;
            _listings[key] = new Listing { FolderId = folderId, Children = children, At = Environment.TickCount64 };
        }
        return true;
    }

    /// <summary>The Drive id of the item at the path, listing the folders above it as needed; null when it is not there.</summary>
    internal async Task<string?> ResolveId(string path, CancellationToken token)
    {
        if (!Owns(path)) return null;
        string key = Key(path);
        if (key == RootKey) return _rootId ??= await Client.RootId(token).ConfigureAwait(false);
        if (string.Equals(key, TrashKey, StringComparison.OrdinalIgnoreCase)) return null;
        lock (_gate) if (_ids.TryGetValue(key, out var id)) return id;
        string parent = ParentKey(key);
        bool listed;
        lock (_gate) listed = _listings.ContainsKey(parent);
        if (!listed && !await ListAsync(parent, null, token).ConfigureAwait(false)) return null;
        lock (_gate) return _ids.GetValueOrDefault(key);
    }

    /// <summary>The item at the path as Drive listed it, listing its folder when it is not known.</summary>
    internal async Task<DriveFound?> FindAsync(string path, CancellationToken token)
    {
        if (!Owns(path)) return null;
        string key = Key(path);
        if (key == RootKey || string.Equals(key, TrashKey, StringComparison.OrdinalIgnoreCase))
            return new DriveFound(key == RootKey ? await ResolveId(key, token).ConfigureAwait(false) ?? "" : "", LeafOf(key),
                DriveClient.FolderType, 0, DateTime.MinValue, "");
        if (await ResolveId(key, token).ConfigureAwait(false) is not { } id) return null;
        lock (_gate)
            return _listings.TryGetValue(ParentKey(key), out var listing)
                ? listing.Children.FirstOrDefault(c => c.Item.Id == id).Item : null;
    }

    /// <summary>The same, for callers that cannot wait on a task.</summary>
    internal DriveFound? Find(string path) => FindAsync(path, _lifetime.Token).GetAwaiter().GetResult();

    /// <summary>Drops what is known of a folder, so it is listed again.</summary>
    public void Forget(string folder)
    {
        if (!Owns(folder)) return;
        string key = Key(folder);
        lock (_gate)
        {
            foreach (var k in _listings.Keys.Where(k => Within(k, key, true)).ToList()) _listings.Remove(k);
            foreach (var k in _ids.Keys.Where(k => Within(k, key, false)).ToList()) _ids.Remove(k);
        }
        _mount?.Changed(key);
    }

    /// <summary>Drops what is known of an item and everything in it.</summary>
    private void ForgetItem(string path)
    {
        Forget(path);
        lock (_gate) _ids.Remove(Key(path));
        string key = Key(path);
        if (key != RootKey) Forget(ParentKey(key));
    }

    private static bool Within(string candidate, string folder, bool orSelf) =>
        (orSelf && string.Equals(candidate, folder, StringComparison.OrdinalIgnoreCase))
        || (candidate.Length > folder.Length && candidate[folder.Length] == '\\'
            && candidate.StartsWith(folder, StringComparison.OrdinalIgnoreCase));

    /// <summary>Drops what is known of the folders' ties to each other.</summary>
    public void ForgetFolderGraph() => _graph = null;

    /// <summary>Lets folder sizes be asked for again, unless they are being worked out now.</summary>
    public void ExpireSizesIfIdle() => _sizes?.ExpireIfIdle();

    /// <summary>Lists a folder again unless its listing is fresh.</summary>
    public void RelistUnlessFresh(string folder)
    {
        if (!Owns(folder)) return;
        lock (_gate)
            if (_listings.TryGetValue(Key(folder), out var known)
                && Environment.TickCount64 - known.At < ListingFresh.TotalMilliseconds) return;
        Populate(folder, null, true);
    }

    /// <summary>Gets ready for paths that are likely to be pasted next.</summary>
    public void Warm(string[] paths)
    {
        var owned = paths.Where(Owns).ToArray();
        if (owned.Length == 0) return;
        _ = Task.Run(async () =>
        {
            foreach (var path in owned)
            {
                try { await ResolveId(path, _lifetime.Token).ConfigureAwait(false); }
                catch (Exception e) { Trace("warm " + path + ": " + e.Message); return; }
            }
        });
    }

    /// <summary>
    /// The names in a folder as the letter shows them, fresh and free to change, compared
    /// without case; null when the folder could not be listed.
    /// </summary>
    public HashSet<string>? NamesIn(string folder)
    {
        if (!TryListing(folder, out _)) Populate(folder, null, false);
        if (!TryListing(folder, out var listing)) return null;
        return new HashSet<string>(listing.Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The Drive id of the item at the path, when it is known.</summary>
    public string? KnownIdOf(string path)
    {
        if (!Owns(path)) return null;
        string key = Key(path);
        if (key == RootKey) return _rootId;
        lock (_gate) return _ids.GetValueOrDefault(key);
    }

    /// <summary>The item's name as Drive has it, which the letter may show changed.</summary>
    public async Task<string?> DriveNameOf(string path, CancellationToken token) =>
        (await FindAsync(path, token).ConfigureAwait(false))?.Name;

    // ---------------------------------------------------------------- changes

    /// <summary>The id of the folder that holds the item, for a move.</summary>
    private Task<string?> ParentIdOf(string path, CancellationToken token) => ResolveId(ParentKey(Key(path)), token);

    private static bool Refused(Exception e) => e is DriveClient.DriveStatusException { Status: 403 or 404 };

    /// <summary>Moves an item into another Drive folder under the given name.</summary>
    public async Task<bool> MoveOnDrive(string source, string destinationFolder, string name, CancellationToken token)
    {
        if (!Owns(source) || !Owns(destinationFolder) || Key(source) == RootKey) return false;
        var id = await ResolveId(source, token).ConfigureAwait(false);
        var into = await ResolveId(destinationFolder, token).ConfigureAwait(false);
        var from = await ParentIdOf(source, token).ConfigureAwait(false);
        if (id is null || into is null || from is null) return false;
        try { await Client.Update(id, name: name, addParent: into, removeParent: from, token: token).ConfigureAwait(false); }
        catch (Exception e) when (Refused(e)) { Trace("move: " + e.Message); return false; }
        finally
        {
            ForgetItem(source);
            Forget(destinationFolder);
            _sizes?.Expire();
        }
        return true;
    }

    /// <summary>Copies an item into another Drive folder under the given name; how many items were made.</summary>
    internal async Task<int> CopyOnDrive(string source, string destinationFolder, string name, CancellationToken token,
        DriveCopyReport? report)
    {
        var item = await FindAsync(source, token).ConfigureAwait(false);
        var into = await ResolveId(destinationFolder, token).ConfigureAwait(false);
        if (item is null || item.Id.Length == 0 || into is null) return 0;
        try { return await CopyItem(item, into, name, report, token).ConfigureAwait(false); }
        finally
        {
            Forget(destinationFolder);
            _sizes?.Expire();
        }
    }

    private async Task<int> CopyItem(DriveFound item, string into, string name, DriveCopyReport? report, CancellationToken token)
    {
        report?.OnStarting?.Invoke(name);
        if (!item.IsFolder)
        {
            await Client.Copy(item.Id, into, name, token).ConfigureAwait(false);
            report?.OnCopied?.Invoke(name, item.Size);
            return 1;
        }
        // Drive copies files only, so a folder is made again and what is in it copied into it.
        var made = await Client.Create(into, name, DriveClient.FolderType, null, token).ConfigureAwait(false);
        int count = 1;
        foreach (var child in await Client.Children(item.Id, false, token).ConfigureAwait(false))
        {
            try { count += await CopyItem(child, made.Id, child.Name, report, token).ConfigureAwait(false); }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                report?.OnFailed?.Invoke(child.Name, e.Message);
            }
        }
        return count;
    }

    /// <summary>Puts the item in Drive's trash.</summary>
    public async Task<bool> TrashPath(string path, CancellationToken token = default)
    {
        if (!Owns(path) || Key(path) == RootKey || IsTrashFolder(path) || IsInTrash(path)) return false;
        var id = await ResolveId(path, token).ConfigureAwait(false);
        if (id is null) return false;
        try { await Client.Trash(id, token).ConfigureAwait(false); }
        catch (Exception e) when (Refused(e)) { Trace("trash: " + e.Message); return false; }
        finally
        {
            ForgetItem(path);
            Forget(TrashKey);
            _sizes?.Expire();
        }
        return true;
    }

    /// <summary>Whether Drive holds nothing at all in the folder.</summary>
    public async Task<bool> IsEmptyOnDrive(string folder, CancellationToken token)
    {
        var id = await ResolveId(folder, token).ConfigureAwait(false);
        if (id is null) return true;
        return (await Client.Children(id, IsInTrash(folder), token).ConfigureAwait(false)).Count == 0;
    }

    /// <summary>Whether the folder holds Google documents or shortcuts anywhere inside.</summary>
    public async Task<bool> HasDocumentsIn(string folder, CancellationToken token)
    {
        var id = await ResolveId(folder, token).ConfigureAwait(false);
        return id is not null && await HasDocuments(id, token).ConfigureAwait(false);
    }

    private async Task<bool> HasDocuments(string folderId, CancellationToken token)
    {
        foreach (var child in await Client.Children(folderId, false, token).ConfigureAwait(false))
        {
            if (child.IsGoogleDocument) return true;
            if (child.IsFolder && await HasDocuments(child.Id, token).ConfigureAwait(false)) return true;
        }
        return false;
    }

    /// <summary>
    /// Renames an item; the name it was placed under, or null when it was not renamed (and the
    /// user has been told why, when tellUser).
    /// </summary>
    public async Task<string?> RenameOnDrive(string path, string newName, CancellationToken token, bool tellUser)
    {
        string? Refuse(string why)
        {
            if (tellUser) Say("rename.failed", why);
            return null;
        }
        if (!Owns(path) || Key(path) == RootKey || IsTrashFolder(path) || IsInTrash(path))
            return Refuse("That cannot be renamed on Google Drive");
        var item = await FindAsync(path, token).ConfigureAwait(false);
        if (item is null || item.Id.Length == 0) return Refuse("Google Drive could not find " + LeafOf(Key(path)));
        string folder = ParentKey(Key(path));
        string wanted = DriveMount.Sanitise(newName) + (item.IsGoogleDocument ? DriveMount.DocumentExtension(item.MimeType) : "");
        var names = NamesIn(folder);
        if (names is not null && names.Contains(wanted) && !string.Equals(wanted, LeafOf(Key(path)), StringComparison.OrdinalIgnoreCase))
            return Refuse("A file with that name already exists");
        try { await Client.Update(item.Id, name: newName, token: token).ConfigureAwait(false); }
        catch (Exception e) when (Refused(e) || e is DriveClient.DriveStatusException { Status: 400 })
        {
            return Refuse("Could not rename: " + e.Message);
        }
        finally { ForgetItem(path); }
        // The name it shows under is read back, in case Drive holds another of the same name.
        Populate(folder, null, true);
        lock (_gate)
            if (_listings.TryGetValue(folder, out var listing) && listing.Children.FirstOrDefault(c => c.Item.Id == item.Id) is { Placed: { } placed })
                return placed;
        return wanted;
    }

    /// <summary>Makes a folder; its full path, or null.</summary>
    public async Task<string?> CreateFolderIn(string folder, string name)
    {
        var id = await ResolveId(folder, _lifetime.Token).ConfigureAwait(false);
        if (id is null || IsInTrash(folder) || IsTrashFolder(folder)) return null;
        var made = await Client.Create(id, name, DriveClient.FolderType, null, _lifetime.Token).ConfigureAwait(false);
        Forget(folder);
        return Path.Combine(Key(folder) + "\\", PlacedName(made));
    }

    /// <summary>Makes an empty file; the name it was placed under, or null.</summary>
    public async Task<string?> CreateFileIn(string folder, string name)
    {
        var id = await ResolveId(folder, _lifetime.Token).ConfigureAwait(false);
        if (id is null || IsInTrash(folder) || IsTrashFolder(folder)) return null;
        var made = await Client.Create(id, name, null, DateTime.UtcNow, _lifetime.Token).ConfigureAwait(false);
        Forget(folder);
        return PlacedName(made);
    }

    /// <summary>The item's Drive link, made readable by anyone with it when makePublic.</summary>
    public async Task<string?> LinkFor(string path, bool makePublic)
    {
        if (IsTrashFolder(path) || IsInTrash(path))
        {
            Say("drive.link.failed", "Things in the trash have no Drive link");
            return null;
        }
        var id = await ResolveId(path, _lifetime.Token).ConfigureAwait(false);
        if (id is null)
        {
            Say("drive.link.failed", "Google Drive could not find it");
            return null;
        }
        if (makePublic) await Client.ShareWithAnyone(id, _lifetime.Token).ConfigureAwait(false);
        var details = await Client.Details(id, "webViewLink", _lifetime.Token).ConfigureAwait(false);
        return details.TryGetProperty("webViewLink", out var link) ? link.GetString() : null;
    }

    /// <summary>Takes an item out of the trash to where it was.</summary>
    public async Task<bool> RestoreFromTrash(string path)
    {
        if (!IsInTrash(path)) return false;
        var id = await ResolveId(path, _lifetime.Token).ConfigureAwait(false);
        if (id is null) return false;
        try { await Client.Update(id, trashed: false, token: _lifetime.Token).ConfigureAwait(false); }
        finally
        {
            lock (_gate) { _listings.Clear(); _ids.Clear(); }
            _sizes?.Expire();
        }
        return true;
    }

    /// <summary>Deletes an item in the trash for good.</summary>
    public async Task<bool> DeleteForever(string path)
    {
        if (!IsInTrash(path)) return false;
        var id = await ResolveId(path, _lifetime.Token).ConfigureAwait(false);
        if (id is null) return false;
        try { await Client.Delete(id, _lifetime.Token).ConfigureAwait(false); }
        finally { ForgetItem(path); }
        return true;
    }

    /// <summary>Deletes everything in the trash for good.</summary>
    public async Task EmptyTrash(CancellationToken token = default)
    {
        try { await Client.EmptyTrash(token).ConfigureAwait(false); }
        finally { Forget(TrashKey); }
        _ = RefreshQuota(_lifetime.Token).ContinueWith(t => Trace("quota: " + t.Exception?.GetBaseException().Message),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    // ---------------------------------------------------------------- sizes, search and reading

    /// <summary>A folder's size from Drive's change log; null when it is not known yet.</summary>
    public async Task<FolderSizeResult?> FolderSizeAsync(string folder, CancellationToken token = default)
    {
        if (!Owns(folder) || IsTrashFolder(folder) || IsInTrash(folder) || _sizes is null) return null;
        var id = Key(folder) == RootKey ? "root" : await ResolveId(folder, token).ConfigureAwait(false);
        if (id is null) return null;
        var refresh = _sizes.Refresh(Client, _lifetime.Token);
        if (await Task.WhenAny(refresh, Task.Delay(DriveSizeIndex.AnswerWithin, token)).ConfigureAwait(false) == refresh
            && refresh.IsFaulted)
            Trace("sizes: " + refresh.Exception?.GetBaseException().Message);
        token.ThrowIfCancellationRequested();
        return _sizes.SizeOf(id);
    }

    /// <summary>Counts files and bytes under the paths by listing, telling onFolder of each folder.</summary>
    public async Task<(int Files, long Bytes)> MeasureOnDrive(string[] paths, Action<string>? onFolder,
        CancellationToken token)
    {
        int files = 0;
        long bytes = 0;
        async Task Walk(string folderId, string shown, bool trashed)
        {
            onFolder?.Invoke(shown);
            foreach (var child in await Client.Children(folderId, trashed, token).ConfigureAwait(false))
            {
                token.ThrowIfCancellationRequested();
                if (child.IsFolder) await Walk(child.Id, Path.Combine(shown, PlacedName(child)), trashed).ConfigureAwait(false);
                else { files++; bytes += child.Size; }
            }
        }
        foreach (var path in paths)
        {
            var item = await FindAsync(path, token).ConfigureAwait(false);
            if (item is null || item.Id.Length == 0) continue;
            if (item.IsFolder) await Walk(item.Id, path, IsInTrash(path)).ConfigureAwait(false);
            else { files++; bytes += item.Size; }
        }
        return (files, bytes);
    }

    /// <summary>The file's bytes, read a range at a time; null when it is not there.</summary>
    public IRangeSource? OpenRange(string path)
    {
        var item = Find(path);
        if (item is null || item.Id.Length == 0 || item.IsFolder || item.IsGoogleDocument) return null;
        return new DriveRangeSource(Client, item.Id, item.Size);
    }

    /// <summary>Finds names under root from Drive's listing; null while it is still listing.</summary>
    internal async Task<SearchResult?> SearchAsync(string root, string term, int most, CancellationToken token)
    {
        if (!Owns(root) || IsTrashFolder(root) || IsInTrash(root)) return null;
        var query = SearchQuery.Parse(term);
        var graphTask = _graph ??= Task.Run(() => FolderGraph(_lifetime.Token));
        if (await Task.WhenAny(graphTask, Task.Delay(GraphWait, token)).ConfigureAwait(false) != graphTask) return null;
        token.ThrowIfCancellationRequested();
        Dictionary<string, (string Parent, string Name)> graph;
        try { graph = await graphTask.ConfigureAwait(false); }
        catch { _graph = null; throw; }
        string myDrive = await ResolveId(RootKey, token).ConfigureAwait(false) ?? "";
        string rootKey = Key(root);
        string rootId = await ResolveId(rootKey, token).ConfigureAwait(false)
            ?? throw new DirectoryNotFoundException("Google Drive could not find " + root);

        var clauses = new List<string> { "trashed = false" };
        if (query.DriveHints.Count > 0)
            clauses.Add("(" + string.Join(" or ", query.DriveHints.Select(h => "name contains '" + DriveClient.Quote(h) + "'")) + ")");
        if (query.DriveClauses is { Length: > 0 } facts) clauses.Add(facts);
        var hits = new List<SearchHit>();
        bool truncated = false;
        await Client.List(string.Join(" and ", clauses), "folder,name", page =>
        {
            foreach (var item in page)
            {
                if (truncated) return;
                // The folders from the searched one down to the item, as the letter names them.
                var folders = new List<string>();
                string parent = item.ParentId;
                bool under = rootId == myDrive;
                for (int depth = 0; depth < 128 && parent != myDrive; depth++)
                {
                    if (parent == rootId) under = true;
                    if (!graph.TryGetValue(parent, out var up)) { under = false; break; }
                    if (!under) folders.Insert(0, DriveMount.Sanitise(up.Name));
                    parent = up.Parent;
                }
                if (!under || item.Id == rootId) continue;
                string name = PlacedName(item);
                string relative = string.Join("\\", folders);
                DateTime modified = item.Modified == DateTime.MinValue ? DateTime.MinValue : item.Modified.ToLocalTime();
                if (!query.Matches(name, relative, item.IsFolder, item.Size, modified)) continue;
                if (hits.Count >= most) { truncated = true; return; }
                string full = Path.Combine(rootKey + "\\", relative, name);
                hits.Add(new SearchHit(full, name, item.IsFolder, item.IsFolder ? 0 : item.Size, modified));
            }
        }, token).ConfigureAwait(false);
        return new SearchResult(hits, truncated);
    }

    /// <summary>Every folder of My Drive with the folder it is in, for placing search hits.</summary>
    private async Task<Dictionary<string, (string Parent, string Name)>> FolderGraph(CancellationToken token)
    {
        var graph = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
        await Client.List("mimeType = '" + DriveClient.FolderType + "' and trashed = false", null, page =>
        {
            foreach (var folder in page) graph[folder.Id] = (folder.ParentId, folder.Name);
        }, token).ConfigureAwait(false);
        return graph;
    }

    /// <summary>
    /// Whether a folder copied from Drive arrived whole on the PC; null when it holds too much
    /// to check.
    /// </summary>
    public async Task<bool?> VerifyCopied(string drivePath, string localPath, CancellationToken token)
    {
        var folder = await FindAsync(drivePath, token).ConfigureAwait(false);
        if (folder is null || folder.Id.Length == 0) return false;
        int seen = 0;
        async Task<bool?> Check(string folderId, string local)
        {
            if (!Directory.Exists(NameRules.ExactPath(local))) return false;
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var child in await Client.Children(folderId, false, token).ConfigureAwait(false))
            {
                token.ThrowIfCancellationRequested();
                if (++seen > MostToVerify) return null;
                // A Google document has no bytes to copy, so a folder holding one did not come whole.
                if (child.IsGoogleDocument) return false;
                string name = PlacedName(child);
                if (taken.Contains(name)) name = NameRules.UniqueAmong(DriveMount.RoomForNumber(name), taken.Contains, child.IsFolder);
                taken.Add(name);
                string there = Path.Combine(local, name);
                if (child.IsFolder)
                {
                    var inner = await Check(child.Id, there).ConfigureAwait(false);
                    if (inner != true) return inner;
                }
                else
                {
                    var copy = new FileInfo(NameRules.ExactPath(there));
                    if (!copy.Exists || copy.Length != child.Size) return false;
                }
            }
            return true;
        }
        return await Check(folder.Id, localPath).ConfigureAwait(false);
    }

    /// <summary>The paths this account may not remove from Drive, each with why.</summary>
    public async Task<List<string>> WhyNotRemovable(string[] paths)
    {
        var stuck = new List<string>();
        foreach (var path in paths)
        {
            string name = Path.GetFileName(path.TrimEnd('\\'));
            var id = await ResolveId(path, _lifetime.Token).ConfigureAwait(false);
            if (id is null) { stuck.Add(name + ": Google Drive could not find it"); continue; }
            var details = await Client.Details(id, "capabilities(canTrash)", _lifetime.Token).ConfigureAwait(false);
            if (details.TryGetProperty("capabilities", out var can) && can.TryGetProperty("canTrash", out var trash)
                && !trash.GetBoolean())
                stuck.Add(name + ": its owner has not let you remove it from Google Drive");
        }
        return stuck;
    }

    /// <summary>Counts what the letter fetches for these paths until disposed.</summary>
    internal FetchWatch WatchFetches(string[] paths)
    {
        var watch = new FetchWatch();
        var entry = (paths.Where(Owns).Select(Key).ToArray(), watch);
        lock (_watches) _watches.Add(entry);
        watch.Stop = () => { lock (_watches) _watches.Remove(entry); };
        return watch;
    }

    /// <summary>The letter handed out bytes of a file: every watch over it counts them.</summary>
    internal void NoteFetch(string path, long offset, int count)
    {
        string key = Key(path);
        lock (_watches)
            foreach (var (paths, watch) in _watches)
            {
                if (!paths.Any(p => Within(key, p, true))) continue;
                if (offset == 0 && watch.Current == key && watch.ServedOfCurrent > 0)
                {
                    // The same file fetched again from its start: what was counted for it goes.
                    watch.Restarts++;
                    watch.BytesServed -= watch.ServedOfCurrent;
                    watch.ServedOfCurrent = 0;
                }
                else if (watch.Current != key) watch.ServedOfCurrent = 0;
                watch.Current = key;
                watch.BytesServed += count;
                watch.ServedOfCurrent += count;
            }
    }

    /// <summary>The letter finished with a file it was handing out.</summary>
    internal void NoteFetchDone(string path)
    {
        string key = Key(path);
        lock (_watches)
            foreach (var (_, watch) in _watches)
                if (watch.Current == key) { watch.Current = ""; watch.ServedOfCurrent = 0; }
    }
}
