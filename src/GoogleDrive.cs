namespace ExplorerNative;

/// <summary>
/// Google Drive once signed in: shown as a drive letter, listed from Drive's own feed, and
/// changed through its API so that moves, copies, renames and the trash stay Drive's own.
/// </summary>
public sealed class GoogleDrive
{
    /// <summary>Where the Google client and the sign-in are kept.</summary>
    public static string CredentialsDirectory => throw new NotImplementedException("Google Drive");

    /// <summary>Whether a sign-in is saved from before.</summary>
    public static bool HasSavedSignIn => throw new NotImplementedException("Google Drive");

    /// <summary>Forgets the saved sign-in, so the next start asks again.</summary>
    public static void ForgetSignIn() => throw new NotImplementedException("Google Drive");

    /// <summary>Notes a timing or a step of Drive's work for whoever is tracing it.</summary>
    public static void Trace(string line) => throw new NotImplementedException("Google Drive");

    /// <summary>The letter Drive is shown on, such as "G:"; null until it has one.</summary>
    public string? Letter { get; private set; }

    /// <summary>Whether Windows shows the letter yet.</summary>
    public bool LetterShown { get; private set; }

    /// <summary>Bytes of the storage quota in use, and the quota; zero when not known.</summary>
    public long QuotaUsed { get; private set; }
    public long QuotaLimit { get; private set; }

    internal DriveClient Client { get; private set; } = null!;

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

    /// <summary>
    /// Lists a folder from Drive, handing each page to <paramref name="page"/> as it comes;
    /// fresh asks Drive again rather than answering from what is known. Blocks until done.
    /// </summary>
    internal void Populate(string folder, Action<IReadOnlyList<DrivePlaced>>? page, bool fresh) =>
        throw new NotImplementedException("Google Drive");

    /// <summary>The folder's listing when it is known; false when it is not.</summary>
    internal bool TryListing(string folder, out IReadOnlyList<DrivePlaced> listing) =>
        throw new NotImplementedException("Google Drive");

    /// <summary>Drops what is known of a folder, so it is listed again.</summary>
    public void Forget(string folder) => throw new NotImplementedException("Google Drive");

    /// <summary>Drops what is known of the folders' ties to each other.</summary>
    public void ForgetFolderGraph() => throw new NotImplementedException("Google Drive");

    /// <summary>Lets folder sizes be asked for again, unless they are being worked out now.</summary>
    public void ExpireSizesIfIdle() => throw new NotImplementedException("Google Drive");

    /// <summary>Lists a folder again unless its listing is fresh.</summary>
    public void RelistUnlessFresh(string folder) => throw new NotImplementedException("Google Drive");

    /// <summary>Gets ready for paths that are likely to be pasted next.</summary>
    public void Warm(string[] paths) => throw new NotImplementedException("Google Drive");

    /// <summary>
    /// The names in a folder as the letter shows them, fresh and free to change, compared
    /// without case; null when the folder could not be listed.
    /// </summary>
    public HashSet<string>? NamesIn(string folder) => throw new NotImplementedException("Google Drive");

    /// <summary>The Drive id of the item at the path, when it is known.</summary>
    public string? KnownIdOf(string path) => throw new NotImplementedException("Google Drive");

    /// <summary>The item's name as Drive has it, which the letter may show changed.</summary>
    public Task<string?> DriveNameOf(string path, CancellationToken token) =>
        throw new NotImplementedException("Google Drive");

    /// <summary>Moves an item into another Drive folder under the given name.</summary>
    public Task<bool> MoveOnDrive(string source, string destinationFolder, string name, CancellationToken token) =>
        throw new NotImplementedException("Google Drive");

    /// <summary>Copies an item into another Drive folder under the given name; how many items were made.</summary>
    internal Task<int> CopyOnDrive(string source, string destinationFolder, string name, CancellationToken token,
        DriveCopyReport? report) =>
        throw new NotImplementedException("Google Drive");

    /// <summary>Puts the item in Drive's trash.</summary>
    public Task<bool> TrashPath(string path, CancellationToken token = default) =>
        throw new NotImplementedException("Google Drive");

    /// <summary>Whether Drive holds nothing at all in the folder.</summary>
    public Task<bool> IsEmptyOnDrive(string folder, CancellationToken token) =>
        throw new NotImplementedException("Google Drive");

    /// <summary>Whether the folder holds Google documents or shortcuts anywhere inside.</summary>
    public Task<bool> HasDocumentsIn(string folder, CancellationToken token) =>
        throw new NotImplementedException("Google Drive");

    /// <summary>
    /// Renames an item; the name it was placed under, or null when it was not renamed (and the
    /// user has been told why, when tellUser).
    /// </summary>
    public Task<string?> RenameOnDrive(string path, string newName, CancellationToken token, bool tellUser) =>
        throw new NotImplementedException("Google Drive");

    /// <summary>Makes a folder; its full path, or null.</summary>
    public Task<string?> CreateFolderIn(string folder, string name) =>
        throw new NotImplementedException("Google Drive");

    /// <summary>Makes an empty file; the name it was placed under, or null.</summary>
    public Task<string?> CreateFileIn(string folder, string name) =>
        throw new NotImplementedException("Google Drive");

    /// <summary>The item's Drive link, made readable by anyone with it when makePublic.</summary>
    public Task<string?> LinkFor(string path, bool makePublic) =>
        throw new NotImplementedException("Google Drive");

    /// <summary>Whether the path is inside Drive's trash as the letter shows it.</summary>
    public bool IsInTrash(string path) => throw new NotImplementedException("Google Drive");

    /// <summary>Whether the path is the trash folder itself.</summary>
    public bool IsTrashFolder(string path) => throw new NotImplementedException("Google Drive");

    /// <summary>Takes an item out of the trash to where it was.</summary>
    public Task<bool> RestoreFromTrash(string path) => throw new NotImplementedException("Google Drive");

    /// <summary>Deletes an item in the trash for good.</summary>
    public Task<bool> DeleteForever(string path) => throw new NotImplementedException("Google Drive");

    /// <summary>Deletes everything in the trash for good.</summary>
    public Task EmptyTrash(CancellationToken token = default) =>
        throw new NotImplementedException("Google Drive");

    /// <summary>A folder's size from Drive's change log; null when it is not known yet.</summary>
    public Task<FolderSizeResult?> FolderSizeAsync(string folder, CancellationToken token = default) =>
        throw new NotImplementedException("Google Drive");

    /// <summary>Counts files and bytes under the paths by listing, telling onFolder of each folder.</summary>
    public Task<(int Files, long Bytes)> MeasureOnDrive(string[] paths, Action<string>? onFolder,
        CancellationToken token) =>
        throw new NotImplementedException("Google Drive");

    /// <summary>The file's bytes, read a range at a time; null when it is not there.</summary>
    public IRangeSource? OpenRange(string path) => throw new NotImplementedException("Google Drive");

    /// <summary>Finds names under root from Drive's listing; null while it is still listing.</summary>
    internal Task<SearchResult?> SearchAsync(string root, string term, int most, CancellationToken token) =>
        throw new NotImplementedException("Google Drive");

    /// <summary>
    /// Whether a folder copied from Drive arrived whole on the PC; null when it holds too much
    /// to check.
    /// </summary>
    public Task<bool?> VerifyCopied(string drivePath, string localPath, CancellationToken token) =>
        throw new NotImplementedException("Google Drive");

    /// <summary>The paths this account may not remove from Drive, each with why.</summary>
    public Task<List<string>> WhyNotRemovable(string[] paths) =>
        throw new NotImplementedException("Google Drive");

    /// <summary>Counts what the letter fetches for these paths until disposed.</summary>
    internal FetchWatch WatchFetches(string[] paths) => throw new NotImplementedException("Google Drive");
}
