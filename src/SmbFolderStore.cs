/*
 * Serves one local folder to SMBLibrary as an INTFileStore. CreateFile resolves each SMB path
 * through Locate, applies the read-only and create-disposition rules, and hands back an Open as
 * the handle. Every later call takes that handle back and locks on it, while _gate guards only the
 * set of live handles that CloseAll empties when the server stops. Listings filter names with a
 * Windows-style wildcard matcher, and file facts come from FileSystemInfo, reshaped into whichever
 * information class the client asks for. Deleting is deferred: CreateFile or SetFileInformation
 * only marks an Open, and CloseFile does the delete.
 */
using SMBLibrary;
using IOFileAttributes = System.IO.FileAttributes;
using SmbFileAttributes = SMBLibrary.FileAttributes;

namespace ExplorerNative.Smb;

/// <summary>
/// The shared folder as the SMB server sees it: SMB's file calls (open, read, write, list, rename,
/// delete on close) carried out on the folder's own files with System.IO. Every path goes through
/// <see cref="ServedFolder.Resolve"/>, and a read-only share refuses anything that would change a
/// file.
/// </summary>
internal sealed class SmbFolderStore : INTFileStore
{
    /// <summary>
    /// The allocation unit reported for sizes and free space; Allocation rounds to it, and with
    /// SectorBytes it gives 4096 / 512 = 8 sectors per unit.
    /// </summary>
    private const int ClusterBytes = 4096;
    private const int SectorBytes = 512;

    /// <summary>
    /// The folder as given; IsRoot compares against its full path.
    /// </summary>
    private readonly string _root;
    /// <summary>
    /// Reported to clients as the volume label.
    /// </summary>
    private readonly string _volumeName;
    private readonly bool _readOnly;
    /// <summary>
    /// Guards only _opens; the state of each handle is guarded by locking that Open itself.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Each handle CreateFile returned and CloseFile has not yet removed, so that CloseAll can let
    /// go of their streams.
    /// </summary>
    private readonly HashSet<Open> _opens = new();

    /// <summary>One open file or folder, the handle SMB holds on to.</summary>
    private sealed class Open
    {
        /// <summary>
        /// Full local path, changed by Rename so later calls follow the moved item.
        /// </summary>
        public required string Path;
        public bool IsFolder;
        /// <summary>
        /// Null for folders, and for files opened without read or write data rights.
        /// </summary>
        public FileStream? Stream;
        /// <summary>
        /// What the stream was opened with, reused when Rename reopens it.
        /// </summary>
        public FileAccess Access;
        /// <summary>
        /// The client's sharing, reused when Rename reopens the stream.
        /// </summary>
        public FileShare Share;
        /// <summary>
        /// The rights after read-only filtering, reported back through FileAccessInformation.
        /// </summary>
        public AccessMask Granted;
        /// <summary>
        /// Set by the create option or by disposition information; CloseFile deletes the item when
        /// it is set.
        /// </summary>
        public bool DeleteOnClose;
    }

    // The rights that change something, refused on a read-only share.
    private const FileAccessMask WriteRights = FileAccessMask.FILE_WRITE_DATA | FileAccessMask.FILE_APPEND_DATA
        | FileAccessMask.FILE_WRITE_EA | FileAccessMask.FILE_WRITE_ATTRIBUTES | FileAccessMask.FILE_DELETE_CHILD
        | FileAccessMask.DELETE | FileAccessMask.WRITE_DAC | FileAccessMask.WRITE_OWNER
        | FileAccessMask.GENERIC_WRITE | FileAccessMask.GENERIC_ALL;

    /// <summary>
    /// Any of these gives the stream FileAccess.Read; MAXIMUM_ALLOWED is included so that asking
    /// for everything opens the file for reading.
    /// </summary>
    private const FileAccessMask ReadDataRights = FileAccessMask.FILE_READ_DATA | FileAccessMask.FILE_EXECUTE
        | FileAccessMask.GENERIC_READ | FileAccessMask.GENERIC_EXECUTE | FileAccessMask.GENERIC_ALL | FileAccessMask.MAXIMUM_ALLOWED;

    /// <summary>
    /// Any of these gives FileAccess.Write, but only on a writable share.
    /// </summary>
    private const FileAccessMask WriteDataRights = FileAccessMask.FILE_WRITE_DATA | FileAccessMask.FILE_APPEND_DATA
        | FileAccessMask.GENERIC_WRITE | FileAccessMask.GENERIC_ALL | FileAccessMask.MAXIMUM_ALLOWED;

    /// <summary>
    /// Nothing is checked or opened here; paths are resolved call by call.
    /// </summary>
    public SmbFolderStore(string folder, string volumeName, bool readOnly)
    {
        _root = folder;
        _volumeName = volumeName;
        _readOnly = readOnly;
    }

    /// <summary>Closes every file still open, so stopping the server lets go of them all.</summary>
    public void CloseAll()
    {
        // Copies and empties the set under the lock, then disposes outside it, so a slow or
        // failing dispose does not hold up other calls on _gate.
        List<Open> all;
        lock (_gate) { all = _opens.ToList(); _opens.Clear(); }
        // A stream that throws on dispose is skipped, so the rest are still closed.
        foreach (var open in all)
            try { open.Stream?.Dispose(); } catch { }
    }

    // ---------------------------------------------------------------- paths

    /// <summary>Where an SMB path ("\folder\file") leads inside the shared folder, or why not.</summary>
    private NTStatus Locate(string smbPath, out string local)
    {
        // Left empty on every failure, so a caller that ignores the status does not act on a stale
        // path.
        local = "";
        // SMB's backslashes become forward slashes before ServedFolder.Resolve sees the path, and
        // a null path is treated as empty.
        var path = (smbPath ?? "").Replace('\\', '/');
        // A name with a colon asks for one of a file's alternate streams, which are not shared.
        if (path.Contains(':')) return NTStatus.STATUS_OBJECT_NAME_NOT_FOUND;
        // A path Resolve will not serve comes back null and is reported as an invalid name, not as
        // a missing one.
        var found = ServedFolder.Resolve(_root, path);
        if (found is null) return NTStatus.STATUS_OBJECT_NAME_INVALID;
        local = found;
        return NTStatus.STATUS_SUCCESS;
    }

    /// <summary>
    /// Trailing separators are trimmed and case is ignored, so "C:\Share\" and "c:\share" both
    /// count as the root.
    /// </summary>
    private bool IsRoot(string local) =>
        string.Equals(Path.TrimEndingDirectorySeparator(local), Path.TrimEndingDirectorySeparator(Path.GetFullPath(_root)), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The two specific not-found exceptions are matched first; everything else goes through
    /// ServedFolder.Classify, and anything it cannot place becomes STATUS_DATA_ERROR.
    /// </summary>
    private static NTStatus StatusOf(Exception error) => error switch
    {
        FileNotFoundException => NTStatus.STATUS_OBJECT_NAME_NOT_FOUND,
        DirectoryNotFoundException => NTStatus.STATUS_OBJECT_PATH_NOT_FOUND,
        _ => ServedFolder.Classify(error) switch
        {
            ServedProblem.NotFound => NTStatus.STATUS_OBJECT_NAME_NOT_FOUND,
            ServedProblem.Denied => NTStatus.STATUS_ACCESS_DENIED,
            ServedProblem.InUse => NTStatus.STATUS_SHARING_VIOLATION,
            ServedProblem.DiskFull => NTStatus.STATUS_DISK_FULL,
            _ => NTStatus.STATUS_DATA_ERROR,
        },
    };

    // ---------------------------------------------------------------- opening and closing

    public NTStatus CreateFile(out object handle, out FileStatus fileStatus, string path, AccessMask desiredAccess,
        SmbFileAttributes fileAttributes, ShareAccess shareAccess, CreateDisposition createDisposition,
        CreateOptions createOptions, SecurityContext securityContext)
    {
        // Defaults for every early return: no handle, and the item reported as absent.
        handle = null!;
        fileStatus = FileStatus.FILE_DOES_NOT_EXIST;
        var located = Locate(path, out var local);
        if (located != NTStatus.STATUS_SUCCESS) return located;

        // The client may demand a folder, demand a file, or neither; neither accepts whatever is
        // there.
        bool wantFolder = (createOptions & CreateOptions.FILE_DIRECTORY_FILE) != 0;
        bool wantFile = (createOptions & CreateOptions.FILE_NON_DIRECTORY_FILE) != 0;
        bool deleteOnClose = (createOptions & CreateOptions.FILE_DELETE_ON_CLOSE) != 0;
        // Taken as FileAccessMask so it can be tested against the masks above.
        var rights = (FileAccessMask)(uint)desiredAccess;
        // Looked up once; every later decision in this call uses these two answers.
        bool isFolder = Directory.Exists(local);
        bool exists = isFolder || File.Exists(local);
        // Whether this disposition would make or replace something: FILE_OPEN never does,
        // FILE_OPEN_IF only when missing, FILE_OVERWRITE only when present, and FILE_CREATE,
        // FILE_OVERWRITE_IF and FILE_SUPERSEDE always do.
        bool creates = createDisposition switch
        {
            CreateDisposition.FILE_OPEN => false,
            CreateDisposition.FILE_OPEN_IF => !exists,
            CreateDisposition.FILE_OVERWRITE => exists,
            _ => true,
        };

        // Runs before the existence checks, so on a read-only share a write request is refused
        // even where those checks would return another status.
        if (_readOnly)
        {
            // Asking for everything it may have gets reading alone; asking for a right that writes
            // is refused, as is making, emptying or replacing anything. Something that is not
            // there is still answered as not there.
            bool asksAll = (desiredAccess & AccessMask.MAXIMUM_ALLOWED) != 0;
            rights &= ~FileAccessMask.MAXIMUM_ALLOWED;
            // The exists-or-creates test lets a write request for a missing file under FILE_OPEN
            // fall through, so it is later answered STATUS_OBJECT_NAME_NOT_FOUND rather than
            // denied.
            if (((rights & WriteRights) != 0 || deleteOnClose || creates) && (exists || creates))
            {
                fileStatus = exists ? FileStatus.FILE_EXISTS : FileStatus.FILE_DOES_NOT_EXIST;
                return NTStatus.STATUS_ACCESS_DENIED;
            }
            if (asksAll) rights |= FileAccessMask.GENERIC_READ;
        }

        // From here, what exists must fit what was asked for.
        if (exists)
        {
            fileStatus = FileStatus.FILE_EXISTS;
            // FILE_CREATE only makes something new, so an existing name collides.
            if (createDisposition == CreateDisposition.FILE_CREATE) return NTStatus.STATUS_OBJECT_NAME_COLLISION;
            if (isFolder && wantFile) return NTStatus.STATUS_FILE_IS_A_DIRECTORY;
            if (!isFolder && wantFolder) return NTStatus.STATUS_NOT_A_DIRECTORY;
            // A folder cannot be emptied or replaced like a file.
            if (isFolder && createDisposition is CreateDisposition.FILE_OVERWRITE or CreateDisposition.FILE_OVERWRITE_IF
                    or CreateDisposition.FILE_SUPERSEDE)
                return NTStatus.STATUS_FILE_IS_A_DIRECTORY;
        }
        else
        {
            // Tells a missing name from a missing path: for "\a\b.txt", if "\a" exists the answer
            // is name-not-found, otherwise path-not-found.
            if (createDisposition is CreateDisposition.FILE_OPEN or CreateDisposition.FILE_OVERWRITE)
                return Directory.Exists(Path.GetDirectoryName(local)) ? NTStatus.STATUS_OBJECT_NAME_NOT_FOUND : NTStatus.STATUS_OBJECT_PATH_NOT_FOUND;
            // One folder at a time: what to make it in has to be there already.
            if (!Directory.Exists(Path.GetDirectoryName(local))) return NTStatus.STATUS_OBJECT_PATH_NOT_FOUND;
        }
        // The share's own root can never be set to delete on close.
        if (deleteOnClose && IsRoot(local)) return NTStatus.STATUS_ACCESS_DENIED;

        // A missing item becomes a folder only when FILE_DIRECTORY_FILE was asked for; otherwise
        // it is created as a file.
        var open = new Open { Path = local, IsFolder = isFolder || (!exists && wantFolder), Granted = (AccessMask)(uint)rights, DeleteOnClose = deleteOnClose };
        // The stream's access follows from the rights; Write is never added on a read-only share.
        var access = (FileAccess)0;
        if ((rights & ReadDataRights) != 0) access |= FileAccess.Read;
        if (!_readOnly && (rights & WriteDataRights) != 0) access |= FileAccess.Write;
        open.Access = access;
        // The client's share access, converted by SMBLibrary's helper.
        open.Share = NTFileStoreHelper.ToFileShare(shareAccess);

        try
        {
            // Folders get no stream; they are only created, if missing.
            if (open.IsFolder)
            {
                if (!exists)
                {
                    Directory.CreateDirectory(local);
                    fileStatus = FileStatus.FILE_CREATED;
                }
                else fileStatus = FileStatus.FILE_OPENED;
            }
            else
            {
                FileMode mode;
                // A missing file gets CreateNew, which throws if something appears there first;
                // supersede maps to Create, overwrite to Truncate, and everything else opens the
                // file as it is.
                if (!exists) { mode = FileMode.CreateNew; fileStatus = FileStatus.FILE_CREATED; }
                else if (createDisposition == CreateDisposition.FILE_SUPERSEDE) { mode = FileMode.Create; fileStatus = FileStatus.FILE_SUPERSEDED; }
                else if (createDisposition is CreateDisposition.FILE_OVERWRITE or CreateDisposition.FILE_OVERWRITE_IF) { mode = FileMode.Truncate; fileStatus = FileStatus.FILE_OVERWRITTEN; }
                else { mode = FileMode.Open; fileStatus = FileStatus.FILE_OPENED; }

                // A buffer size of 1 turns FileStream's own buffering off, so every read and write
                // goes straight to the file. FileShare.Delete is added so that other handles can
                // still rename or delete the file while this one is open.
                if (mode != FileMode.Open)
                {
                    // Making or emptying a file needs writing, whatever the client means to do next.
                    var stream = new FileStream(local, mode, access | FileAccess.Write, open.Share | FileShare.Delete, 1, FileOptions.None);
                    // The stream that made or emptied the file is closed when the client asked for
                    // no data rights. Otherwise it is kept, and Access records the added Write so
                    // a reopen after a rename gets the same rights.
                    if (access == 0) stream.Dispose();
                    else { open.Access = access | FileAccess.Write; open.Stream = stream; }
                }
                // Opened for its name, times or attributes alone, no stream is needed.
                else if (access != 0)
                    open.Stream = new FileStream(local, FileMode.Open, access, open.Share | FileShare.Delete, 1, FileOptions.None);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // On failure the status describes the item as it was before this call.
            fileStatus = exists ? FileStatus.FILE_EXISTS : FileStatus.FILE_DOES_NOT_EXIST;
            return StatusOf(e);
        }

        // Registered only once everything has succeeded, so a failed open leaves nothing behind
        // for CloseAll.
        lock (_gate) _opens.Add(open);
        handle = open;
        return NTStatus.STATUS_SUCCESS;
    }

    public NTStatus CloseFile(object handle)
    {
        // A handle that is not an Open from this store is refused.
        if (handle is not Open open) return NTStatus.STATUS_INVALID_HANDLE;
        // Taken out of the set first, so CloseAll will not reach this handle's stream after this
        // point.
        lock (_gate) _opens.Remove(open);
        lock (open)
        {
            // The stream is released before any delete, so this handle's own file does not stand
            // in the way.
            try { open.Stream?.Dispose(); } catch { }
            open.Stream = null;
            if (!open.DeleteOnClose) return NTStatus.STATUS_SUCCESS;
            try
            {
                // Not recursive: a folder that has gained entries since it was marked fails here,
                // and the failure comes back as a status.
                if (open.IsFolder) Directory.Delete(open.Path, recursive: false);
                else File.Delete(open.Path);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return StatusOf(e); }
        }
        return NTStatus.STATUS_SUCCESS;
    }

    // ---------------------------------------------------------------- reading and writing

    public NTStatus ReadFile(out byte[] data, object handle, long offset, int maxCount)
    {
        data = [];
        if (handle is not Open open) return NTStatus.STATUS_INVALID_HANDLE;
        lock (open)
        {
            // Folders, and files opened without read rights, have no readable stream.
            if (open.Stream is not { CanRead: true } stream) return NTStatus.STATUS_ACCESS_DENIED;
            try
            {
                // For a 100-byte file, offset 100 or more gives STATUS_END_OF_FILE; offset 99
                // still reads one byte.
                if (offset >= stream.Length) return NTStatus.STATUS_END_OF_FILE;
                stream.Position = offset;
                // A negative count is treated as zero, giving an empty read.
                var buffer = new byte[Math.Max(0, maxCount)];
                int filled = 0;
                // A single Read may return fewer bytes than asked, so the loop keeps going until
                // the buffer is full or the file ends.
                while (filled < buffer.Length)
                {
                    int read = stream.Read(buffer, filled, buffer.Length - filled);
                    if (read <= 0) break;
                    filled += read;
                }
                // Trimmed when the file ended early: with a 100-byte file, offset 90 and a count
                // of 64, the reply is 10 bytes.
                data = filled == buffer.Length ? buffer : buffer[..filled];
                return NTStatus.STATUS_SUCCESS;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return StatusOf(e); }
        }
    }

    public NTStatus WriteFile(out int numberOfBytesWritten, object handle, long offset, byte[] data)
    {
        numberOfBytesWritten = 0;
        if (handle is not Open open) return NTStatus.STATUS_INVALID_HANDLE;
        // Checked before the lock; on a read-only share no stream is ever opened for writing
        // either.
        if (_readOnly) return NTStatus.STATUS_ACCESS_DENIED;
        lock (open)
        {
            if (open.Stream is not { CanWrite: true } stream) return NTStatus.STATUS_ACCESS_DENIED;
            try
            {
                // An offset of all ones is SMB's "at the end of the file".
                stream.Position = offset < 0 ? stream.Length : offset;
                // Write either writes everything or throws, so the full length is reported on
                // success.
                stream.Write(data, 0, data.Length);
                numberOfBytesWritten = data.Length;
                return NTStatus.STATUS_SUCCESS;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return StatusOf(e); }
        }
    }

    /// <summary>
    /// An open with no stream has nothing to flush and succeeds.
    /// </summary>
    public NTStatus FlushFileBuffers(object handle)
    {
        if (handle is not Open open) return NTStatus.STATUS_INVALID_HANDLE;
        lock (open)
        {
            try { open.Stream?.Flush(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return StatusOf(e); }
        }
        return NTStatus.STATUS_SUCCESS;
    }

    public NTStatus LockFile(object handle, long byteOffset, long length, bool exclusiveLock)
    {
        if (handle is not Open open) return NTStatus.STATUS_INVALID_HANDLE;
        // A shared lock keeps nobody out on this PC, so there is nothing to take for it.
        if (!exclusiveLock) return NTStatus.STATUS_SUCCESS;
        // Only exclusive locks reach here; each range is taken with FileStream.Lock on this
        // handle's stream.
        lock (open)
        {
            // Folders, and files opened without data rights, have nothing to lock.
            if (open.Stream is not { } stream) return NTStatus.STATUS_INVALID_HANDLE;
            // An overlapping range held elsewhere throws IOException and is refused; where locking
            // is not supported, the lock is reported as granted.
            try { stream.Lock(byteOffset, length); return NTStatus.STATUS_SUCCESS; }
            catch (IOException) { return NTStatus.STATUS_LOCK_NOT_GRANTED; }
            catch (PlatformNotSupportedException) { return NTStatus.STATUS_SUCCESS; }
        }
    }

    public NTStatus UnlockFile(object handle, long byteOffset, long length)
    {
        if (handle is not Open open) return NTStatus.STATUS_INVALID_HANDLE;
        lock (open)
        {
            if (open.Stream is not { } stream) return NTStatus.STATUS_INVALID_HANDLE;
            // Unlocking a range that was never locked throws IOException and is reported as such.
            try { stream.Unlock(byteOffset, length); return NTStatus.STATUS_SUCCESS; }
            catch (IOException) { return NTStatus.STATUS_RANGE_NOT_LOCKED; }
            catch (PlatformNotSupportedException) { return NTStatus.STATUS_SUCCESS; }
        }
    }

    // ---------------------------------------------------------------- listing

    public NTStatus QueryDirectory(out List<QueryDirectoryFileInformation> result, object handle, string fileName, FileInformationClass informationClass)
    {
        result = [];
        // Only folder handles can be listed.
        if (handle is not Open { IsFolder: true } open) return NTStatus.STATUS_INVALID_PARAMETER;
        if (string.IsNullOrEmpty(fileName)) return NTStatus.STATUS_INVALID_PARAMETER;
        var items = new List<(string Name, FileSystemInfo Info)>();
        try
        {
            var folder = new DirectoryInfo(open.Path);
            // Without any wildcard character, the name is looked up on its own instead of
            // enumerating the folder.
            if (fileName.IndexOfAny(['*', '?', '<', '>', '"']) < 0)
            {
                // One name asked for by itself.
                if (ServedFolder.Resolve(open.Path, fileName) is not { } one) return NTStatus.STATUS_NO_SUCH_FILE;
                // A folder of that name wins over a file; FileInfo.Exists then catches names that
                // are neither.
                FileSystemInfo info = Directory.Exists(one) ? new DirectoryInfo(one) : new FileInfo(one);
                if (!info.Exists) return NTStatus.STATUS_NO_SUCH_FILE;
                // The on-disk spelling is returned, not the case the client typed.
                items.Add((info.Name, info));
            }
            else
            {
                // "." and ".." come first, as Windows lists them, so an empty folder still answers.
                items.Add((".", folder));
                // At the share root, ".." points back to the root itself, so nothing above the
                // share is described.
                items.Add(("..", IsRoot(open.Path) ? folder : folder.Parent ?? folder));
                // Each entry is passed through Resolve, so names the share will not serve are left
                // out of listings too.
                foreach (var info in folder.EnumerateFileSystemInfos())
                    if (ServedFolder.Resolve(open.Path, info.Name) is not null) items.Add((info.Name, info));
                // The pattern is applied last, to "." and ".." as well, so "*.txt" drops them.
                items.RemoveAll(item => !Matches(item.Name, fileName));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return StatusOf(e); }
        // An empty result is STATUS_NO_SUCH_FILE, which is what ends a client's search.
        if (items.Count == 0) return NTStatus.STATUS_NO_SUCH_FILE;

        foreach (var (name, info) in items)
        {
            // Facts refreshes each entry, so the values are read now rather than taken from the
            // enumeration.
            var (created, accessed, written, attributes, length) = Facts(info);
            var allocated = Allocation(length);
            QueryDirectoryFileInformation row;
            // Every row is built the same way; ChangeTime repeats the last write time, because no
            // separate change time is read.
            switch (informationClass)
            {
                case FileInformationClass.FileDirectoryInformation:
                    row = new FileDirectoryInformation { CreationTime = created, LastAccessTime = accessed, LastWriteTime = written, ChangeTime = written, EndOfFile = length, AllocationSize = allocated, FileAttributes = attributes, FileName = name };
                    break;
                case FileInformationClass.FileFullDirectoryInformation:
                    row = new FileFullDirectoryInformation { CreationTime = created, LastAccessTime = accessed, LastWriteTime = written, ChangeTime = written, EndOfFile = length, AllocationSize = allocated, FileAttributes = attributes, FileName = name };
                    break;
                case FileInformationClass.FileIdFullDirectoryInformation:
                    row = new FileIdFullDirectoryInformation { CreationTime = created, LastAccessTime = accessed, LastWriteTime = written, ChangeTime = written, EndOfFile = length, AllocationSize = allocated, FileAttributes = attributes, FileId = IdOf(info.FullName), FileName = name };
                    break;
                case FileInformationClass.FileBothDirectoryInformation:
                    // No short names are kept, so they are sent empty.
                    row = new FileBothDirectoryInformation { CreationTime = created, LastAccessTime = accessed, LastWriteTime = written, ChangeTime = written, EndOfFile = length, AllocationSize = allocated, FileAttributes = attributes, ShortName = "", FileName = name };
                    break;
                case FileInformationClass.FileIdBothDirectoryInformation:
                    row = new FileIdBothDirectoryInformation { CreationTime = created, LastAccessTime = accessed, LastWriteTime = written, ChangeTime = written, EndOfFile = length, AllocationSize = allocated, FileAttributes = attributes, ShortName = "", FileId = IdOf(info.FullName), FileName = name };
                    break;
                case FileInformationClass.FileNamesInformation:
                    row = new FileNamesInformation { FileName = name };
                    break;
                // An unsupported class fails the whole request, even after rows have been built.
                default:
                    return NTStatus.STATUS_INVALID_INFO_CLASS;
            }
            result.Add(row);
        }
        return NTStatus.STATUS_SUCCESS;
    }

    /// <summary>
    /// Whether a name fits a search pattern as Windows reads one: * any run, ? one character,
    /// &lt; any run up to the last dot, &gt; one character or none before a dot or the end, and
    /// " a dot or the end. Letter case is not told apart.
    /// </summary>
    internal static bool Matches(string name, string pattern)
    {
        // The patterns that match any name skip the matcher.
        if (pattern is "*" or "*.*" or "<.*") return true;
        // Both sides are upper-cased, so every comparison in Match ignores case.
        return Match(name.ToUpperInvariant(), 0, pattern.ToUpperInvariant(), 0);
    }

    /// <summary>
    /// Matches by recursion with backtracking: n is the position in the name and p the position in
    /// the pattern, and a true answer needs both used up together.
    /// </summary>
    private static bool Match(string name, int n, string pattern, int p)
    {
        while (p < pattern.Length)
        {
            char c = pattern[p];
            switch (c)
            {
                case '*':
                    // Tries every split from the empty run up to the whole rest: "*.TXT" against
                    // "A.TXT" fails at 0 and succeeds at 1.
                    for (int at = n; at <= name.Length; at++)
                        if (Match(name, at, pattern, p + 1)) return true;
                    return false;
                case '<':
                {
                    // Any run that does not pass the name's last dot.
                    int lastDot = name.LastIndexOf('.');
                    for (int at = n; at <= name.Length; at++)
                    {
                        // Never tries a split past the last dot: with "<.TXT" against "A.B.TXT",
                        // the run may end at "A" or "A.B" but not beyond.
                        if (lastDot >= 0 && at > lastDot) break;
                        if (Match(name, at, pattern, p + 1)) return true;
                    }
                    // Reached once the loop has found nothing: if no dot lies at or after n, the
                    // run may still take the whole rest of the name.
                    return lastDot < n && Match(name, name.Length, pattern, p + 1);
                }
                case '>':
                    // Takes one character when there is one that is not a dot; otherwise it
                    // matches nothing and the pattern moves on.
                    if (n < name.Length && name[n] != '.') { n++; p++; continue; }
                    p++;
                    continue;
                case '"':
                    // Matches the end of the name, or a dot that it consumes.
                    if (n == name.Length) { p++; continue; }
                    if (name[n] == '.') { n++; p++; continue; }
                    return false;
                case '?':
                    // '?' needs a character to consume.
                    if (n == name.Length) return false;
                    n++; p++;
                    continue;
                default:
                    // Any other pattern character must equal the name's character at n.
                    if (n == name.Length || name[n] != c) return false;
                    n++; p++;
                    continue;
            }
        }
        // The pattern is used up; it is a match only if the name is too.
        return n == name.Length;
    }

    // ---------------------------------------------------------------- facts

    private (DateTime Created, DateTime Accessed, DateTime Written, SmbFileAttributes Attributes, long Length) Facts(FileSystemInfo info)
    {
        // Refresh ensures each call reads the disk now, not values cached by an earlier call.
        info.Refresh();
        // Folders report a length of zero.
        long length = info is FileInfo file ? file.Length : 0;
        return (info.CreationTimeUtc, info.LastAccessTimeUtc, info.LastWriteTimeUtc, AttributesOf(info), length);
    }

    private SmbFileAttributes AttributesOf(FileSystemInfo info)
    {
        // Only the plain attributes are passed on: a link or an offline file is shown as what it holds.
        const IOFileAttributes passed = IOFileAttributes.ReadOnly | IOFileAttributes.Hidden | IOFileAttributes.System
            | IOFileAttributes.Directory | IOFileAttributes.Archive | IOFileAttributes.Temporary | IOFileAttributes.NotContentIndexed;
        // The cast relies on the two attribute enums using the same bit values for these flags.
        var attributes = (SmbFileAttributes)(uint)(info.Attributes & passed);
        // A file on a read-only share is marked ReadOnly whatever its attributes on disk are.
        if (info is DirectoryInfo) attributes |= SmbFileAttributes.Directory;
        else if (_readOnly) attributes |= SmbFileAttributes.ReadOnly;
        // SMB uses Normal for a file with no other attribute set.
        return attributes == 0 ? SmbFileAttributes.Normal : attributes;
    }

    /// <summary>
    /// Rounds up to whole clusters: 0 gives 0, 1 and 4096 give 4096, and 4097 gives 8192.
    /// </summary>
    private static long Allocation(long length) => (length + ClusterBytes - 1) / ClusterBytes * ClusterBytes;

    // A number that stays the same for one path for as long as the server runs.
    private static ulong IdOf(string path) =>
        (ulong)StringComparer.OrdinalIgnoreCase.GetHashCode(path) & 0x7FFFFFFF | 0x100000000UL;

    /// <summary>
    /// Built from the current Path each time, so it follows a rename.
    /// </summary>
    private static FileSystemInfo InfoOf(Open open) =>
        open.IsFolder ? new DirectoryInfo(open.Path) : new FileInfo(open.Path);

    public NTStatus GetFileInformation(out FileInformation result, object handle, FileInformationClass informationClass)
    {
        result = null!;
        if (handle is not Open open) return NTStatus.STATUS_INVALID_HANDLE;
        var info = InfoOf(open);
        DateTime created, accessed, written;
        SmbFileAttributes attributes;
        long length;
        lock (open)
        {
            try
            {
                // Flushed first, so the size and write time read from disk include everything
                // written through this handle.
                open.Stream?.Flush();
                if (!info.Exists) return NTStatus.STATUS_OBJECT_NAME_NOT_FOUND;
                (created, accessed, written, attributes, length) = Facts(info);
                // For a file open here, the stream's length is the one reported.
                if (open.Stream is { } stream) length = stream.Length;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return StatusOf(e); }
        }
        var allocated = Allocation(length);
        switch (informationClass)
        {
            case FileInformationClass.FileBasicInformation:
                result = new FileBasicInformation { CreationTime = created, LastAccessTime = accessed, LastWriteTime = written, ChangeTime = written, FileAttributes = attributes };
                return NTStatus.STATUS_SUCCESS;
            case FileInformationClass.FileStandardInformation:
                // Every item is reported with one link, and a pending delete is reported as set.
                result = new FileStandardInformation { AllocationSize = allocated, EndOfFile = length, NumberOfLinks = 1, DeletePending = open.DeleteOnClose, Directory = open.IsFolder };
                return NTStatus.STATUS_SUCCESS;
            case FileInformationClass.FileInternalInformation:
                // Same number as the listings' FileId, so a client can match the two.
                result = new FileInternalInformation { IndexNumber = (long)IdOf(open.Path) };
                return NTStatus.STATUS_SUCCESS;
            case FileInformationClass.FileEaInformation:
                // No extended attributes are kept, and the position, mode and alignment answers
                // are left at their defaults.
                result = new FileEaInformation { EaSize = 0 };
                return NTStatus.STATUS_SUCCESS;
            case FileInformationClass.FileAccessInformation:
                result = new FileAccessInformation { AccessFlags = open.Granted };
                return NTStatus.STATUS_SUCCESS;
            case FileInformationClass.FilePositionInformation:
                result = new FilePositionInformation();
                return NTStatus.STATUS_SUCCESS;
            case FileInformationClass.FileModeInformation:
                result = new FileModeInformation();
                return NTStatus.STATUS_SUCCESS;
            case FileInformationClass.FileAlignmentInformation:
                result = new FileAlignmentInformation();
                return NTStatus.STATUS_SUCCESS;
            case FileInformationClass.FileNameInformation:
                // Path relative to the root with a leading backslash: with root "C:\Share",
                // "C:\Share\a\b.txt" gives "\a\b.txt", and the root itself gives "." trimmed to
                // "\".
                result = new FileNameInformation { FileName = NameOnShare(open.Path) };
                return NTStatus.STATUS_SUCCESS;
            case FileInformationClass.FileAllInformation:
            {
                // Fills the sub-records of the combined answer with the same values the single
                // classes give; the rest keep their defaults.
                var all = new FileAllInformation();
                all.BasicInformation.CreationTime = created;
                all.BasicInformation.LastAccessTime = accessed;
                all.BasicInformation.LastWriteTime = written;
                all.BasicInformation.ChangeTime = written;
                all.BasicInformation.FileAttributes = attributes;
                all.StandardInformation.AllocationSize = allocated;
                all.StandardInformation.EndOfFile = length;
                all.StandardInformation.NumberOfLinks = 1;
                all.StandardInformation.DeletePending = open.DeleteOnClose;
                all.StandardInformation.Directory = open.IsFolder;
                all.InternalInformation.IndexNumber = (long)IdOf(open.Path);
                all.AccessInformation.AccessFlags = open.Granted;
                all.NameInformation.FileName = NameOnShare(open.Path);
                result = all;
                return NTStatus.STATUS_SUCCESS;
            }
            case FileInformationClass.FileNetworkOpenInformation:
                result = new FileNetworkOpenInformation { CreationTime = created, LastAccessTime = accessed, LastWriteTime = written, ChangeTime = written, AllocationSize = allocated, EndOfFile = length, FileAttributes = attributes };
                return NTStatus.STATUS_SUCCESS;
            case FileInformationClass.FileAttributeTagInformation:
                result = new FileAttributeTagInformation { FileAttributes = attributes };
                return NTStatus.STATUS_SUCCESS;
            case FileInformationClass.FileStreamInformation:
            {
                // The stream list only ever holds the one unnamed data stream, matching Locate's
                // refusal of names with a colon.
                var streams = new FileStreamInformation();
                // A file has its one unnamed stream; a folder has none.
                if (!open.IsFolder)
                    streams.Entries.Add(new FileStreamEntry { StreamName = "::$DATA", StreamSize = length, StreamAllocationSize = allocated });
                result = streams;
                return NTStatus.STATUS_SUCCESS;
            }
            case FileInformationClass.FileAlternateNameInformation:
                // There are no short names to give.
                return NTStatus.STATUS_OBJECT_NAME_NOT_FOUND;
            // Any other class is refused.
            default:
                return NTStatus.STATUS_INVALID_INFO_CLASS;
        }
    }

    // The path as the client names it, from the top of the share.
    private string NameOnShare(string local) =>
        "\\" + Path.GetRelativePath(_root, local).Replace(Path.DirectorySeparatorChar, '\\').TrimStart('.');

    // ---------------------------------------------------------------- changing

    public NTStatus SetFileInformation(object handle, FileInformation information)
    {
        if (handle is not Open open) return NTStatus.STATUS_INVALID_HANDLE;
        // Checked before any class is looked at, so a read-only share refuses even the changes
        // that do nothing.
        if (_readOnly) return NTStatus.STATUS_ACCESS_DENIED;
        // Held for the whole change, so a read, write or close on the same handle cannot run in
        // the middle of it.
        lock (open)
        {
            try
            {
                switch (information)
                {
                    case FileBasicInformation basic:
                        return SetBasic(open, basic);
                    case FileRenameInformationType2 rename:
                        return Rename(open, rename.FileName, rename.ReplaceIfExists);
                    case FileDispositionInformation disposition:
                        // Marking is checked up front: never the root, and never a folder that
                        // still holds something. The delete itself waits for CloseFile.
                        if (disposition.DeletePending)
                        {
                            if (IsRoot(open.Path)) return NTStatus.STATUS_ACCESS_DENIED;
                            if (open.IsFolder && Directory.EnumerateFileSystemEntries(open.Path).Any())
                                return NTStatus.STATUS_DIRECTORY_NOT_EMPTY;
                        }
                        // A false value cancels a pending delete, including one set at open.
                        open.DeleteOnClose = disposition.DeletePending;
                        return NTStatus.STATUS_SUCCESS;
                    case FileEndOfFileInformation end:
                        // End of file sets the length exactly, growing or cutting the file.
                        return SetLength(open, end.EndOfFile, alwaysSet: true);
                    case FileAllocationInformation allocation:
                        // Room set aside is the disk's business; only a size below the end cuts the file.
                        return SetLength(open, allocation.AllocationSize, alwaysSet: false);
                    // Accepted, with nothing to change.
                    case FilePositionInformation or FileModeInformation:
                        return NTStatus.STATUS_SUCCESS;
                    default:
                        return NTStatus.STATUS_NOT_SUPPORTED;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return StatusOf(e); }
            catch (ArgumentException) { return NTStatus.STATUS_OBJECT_NAME_INVALID; }
        }
    }

    private static NTStatus SetBasic(Open open, FileBasicInformation basic)
    {
        // Flushed first, so no buffered write lands after the times are set and moves the write
        // time again.
        open.Stream?.Flush();
        // Zero attributes mean leave them as they are.
        if (basic.FileAttributes != 0)
        {
            const IOFileAttributes settable = IOFileAttributes.ReadOnly | IOFileAttributes.Hidden | IOFileAttributes.System | IOFileAttributes.Archive;
            var info = InfoOf(open);
            // Only the four settable attributes change; the rest are kept. A Hidden|Archive file
            // asked for ReadOnly ends up ReadOnly.
            var kept = info.Attributes & ~settable;
            var asked = (IOFileAttributes)(uint)basic.FileAttributes & settable;
            var now = kept | asked;
            // Written only when something changes, and an empty result is written as Normal.
            if (now != info.Attributes) info.Attributes = now == 0 ? IOFileAttributes.Normal : now;
        }
        // Each time is applied only when the client sent one; see Set.
        Set(basic.CreationTime, when => { if (open.IsFolder) Directory.SetCreationTimeUtc(open.Path, when); else File.SetCreationTimeUtc(open.Path, when); });
        Set(basic.LastAccessTime, when => { if (open.IsFolder) Directory.SetLastAccessTimeUtc(open.Path, when); else File.SetLastAccessTimeUtc(open.Path, when); });
        Set(basic.LastWriteTime, when =>
        {
            if (open.IsFolder) Directory.SetLastWriteTimeUtc(open.Path, when);
            // Through the open handle where there is one, which the file's sharing always allows.
            else if (open.Stream is { } stream) File.SetLastWriteTimeUtc(stream.SafeFileHandle, when);
            else File.SetLastWriteTimeUtc(open.Path, when);
        });
        return NTStatus.STATUS_SUCCESS;
    }

    // A time the client leaves alone comes as "must not change" or as no time at all.
    private static void Set(SetFileTime time, Action<DateTime> apply)
    {
        // Skips a time the client leaves alone, and any year before 1601, the start of Windows
        // file time, which cannot be stored.
        if (time.MustNotChange || time.Time is not { } when || when.Year < 1601) return;
        // Local times are converted; Unspecified and Utc ones are both taken as UTC.
        apply(when.Kind == DateTimeKind.Local ? when.ToUniversalTime() : DateTime.SpecifyKind(when, DateTimeKind.Utc));
    }

    private NTStatus Rename(Open open, string newName, bool replace)
    {
        // The share's root cannot be renamed, nor can anything take its place.
        if (IsRoot(open.Path)) return NTStatus.STATUS_ACCESS_DENIED;
        // The new name is resolved from the share's root, not from the file's folder; a leading
        // backslash is added when missing.
        var located = Locate(newName.StartsWith('\\') ? newName : "\\" + newName, out var target);
        if (located != NTStatus.STATUS_SUCCESS) return located;
        if (IsRoot(target)) return NTStatus.STATUS_ACCESS_DENIED;
        // A case-only rename such as "a.txt" to "A.txt" targets the same item, so it does not
        // count as a collision.
        bool sameSpelling = string.Equals(open.Path, target, StringComparison.OrdinalIgnoreCase);
        if (!sameSpelling && (Directory.Exists(target) || File.Exists(target)))
        {
            // Replacing is allowed only for a file onto an existing file, and only when the client
            // asked for it.
            if (!replace || open.IsFolder || Directory.Exists(target)) return NTStatus.STATUS_OBJECT_NAME_COLLISION;
        }
        if (!Directory.Exists(Path.GetDirectoryName(target))) return NTStatus.STATUS_OBJECT_PATH_NOT_FOUND;
        // A folder cannot be moved into itself: "\a" to "\a\b" is refused.
        if (open.IsFolder && target.StartsWith(open.Path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return NTStatus.STATUS_INVALID_PARAMETER;

        // The file is let go of for the move and taken up again under its new name.
        bool reopen = open.Stream is not null;
        // The open stream would block the move, so it is closed for the duration of the rename.
        open.Stream?.Dispose();
        open.Stream = null;
        try
        {
            // Directory.Move throws when source and destination are exactly the same, so an
            // identical name is skipped; a case-only change still moves.
            if (open.IsFolder) { if (!string.Equals(open.Path, target, StringComparison.Ordinal)) Directory.Move(open.Path, target); }
            else if (replace && !sameSpelling) ServedFolder.MoveIntoPlace(open.Path, target);
            else File.Move(open.Path, target);
            // Updated only after the move has succeeded.
            open.Path = target;
        }
        finally
        {
            // Reopened whether or not the move succeeded, under the new path or the old one, so
            // the handle keeps its stream.
            if (reopen) open.Stream = new FileStream(open.Path, FileMode.Open, open.Access, open.Share | FileShare.Delete, 1, FileOptions.None);
        }
        return NTStatus.STATUS_SUCCESS;
    }

    private static NTStatus SetLength(Open open, long length, bool alwaysSet)
    {
        // Folders have no length.
        if (open.IsFolder) return NTStatus.STATUS_INVALID_PARAMETER;
        if (open.Stream is { CanWrite: true } stream)
        {
            // With alwaysSet false, a file of 1000 bytes given 4096 stays as it is, and one given
            // 500 is cut to 500.
            if (alwaysSet || length < stream.Length) stream.SetLength(length);
            return NTStatus.STATUS_SUCCESS;
        }
        // Without a writable stream of its own, the handle briefly opens one, sharing with any
        // other handles already open.
        using var temporary = new FileStream(open.Path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        if (alwaysSet || length < temporary.Length) temporary.SetLength(length);
        return NTStatus.STATUS_SUCCESS;
    }

    // ---------------------------------------------------------------- the volume

    public NTStatus GetFileSystemInformation(out FileSystemInformation result, FileSystemInformationClass informationClass)
    {
        result = null!;
        // Stay zero when the drive cannot be read, and are then reported as zero.
        long total = 0, free = 0;
        try
        {
            // The drive holding the shared folder, found from its root path.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_root))!);
            total = drive.TotalSize;
            free = drive.AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
        switch (informationClass)
        {
            case FileSystemInformationClass.FileFsVolumeInformation:
                // The serial number is the path's IdOf value narrowed to 32 bits.
                result = new FileFsVolumeInformation { VolumeLabel = _volumeName, VolumeSerialNumber = (uint)IdOf(_root) };
                return NTStatus.STATUS_SUCCESS;
            case FileSystemInformationClass.FileFsSizeInformation:
                // Bytes are counted in 4096-byte units: 1,099,511,627,776 bytes is 268,435,456
                // units.
                result = new FileFsSizeInformation { TotalAllocationUnits = total / ClusterBytes, AvailableAllocationUnits = free / ClusterBytes, SectorsPerAllocationUnit = ClusterBytes / SectorBytes, BytesPerSector = SectorBytes };
                return NTStatus.STATUS_SUCCESS;
            case FileSystemInformationClass.FileFsFullSizeInformation:
                result = new FileFsFullSizeInformation { TotalAllocationUnits = total / ClusterBytes, CallerAvailableAllocationUnits = free / ClusterBytes, ActualAvailableAllocationUnits = free / ClusterBytes, SectorsPerAllocationUnit = ClusterBytes / SectorBytes, BytesPerSector = SectorBytes };
                return NTStatus.STATUS_SUCCESS;
            case FileSystemInformationClass.FileFsDeviceInformation:
                // A read-only share is flagged as a read-only device.
                result = new FileFsDeviceInformation { DeviceType = DeviceType.Disk, Characteristics = _readOnly ? DeviceCharacteristics.ReadOnlyDevice : 0 };
                return NTStatus.STATUS_SUCCESS;
            case FileSystemInformationClass.FileFsAttributeInformation:
                // Reported as NTFS with case-preserved Unicode names of at most 255 characters,
                // and as a read-only volume when the share is read-only.
                result = new FileFsAttributeInformation
                {
                    FileSystemAttributes = FileSystemAttributes.CasePreservedNames | FileSystemAttributes.UnicodeOnDisk
                        | (_readOnly ? FileSystemAttributes.ReadOnlyVolume : 0),
                    MaximumComponentNameLength = 255,
                    FileSystemName = "NTFS",
                };
                return NTStatus.STATUS_SUCCESS;
            case FileSystemInformationClass.FileFsSectorSizeInformation:
                result = new FileFsSectorSizeInformation
                {
                    LogicalBytesPerSector = SectorBytes, PhysicalBytesPerSectorForAtomicity = SectorBytes,
                    PhysicalBytesPerSectorForPerformance = SectorBytes, FileSystemEffectivePhysicalBytesPerSectorForAtomicity = SectorBytes,
                };
                return NTStatus.STATUS_SUCCESS;
            default:
                return NTStatus.STATUS_INVALID_INFO_CLASS;
        }
    }

    /// <summary>
    /// The volume cannot be changed over the share.
    /// </summary>
    public NTStatus SetFileSystemInformation(FileSystemInformation information) => NTStatus.STATUS_NOT_SUPPORTED;

    // Windows permissions are not handed out over the share: the sign-in is what decides.
    public NTStatus GetSecurityInformation(out SecurityDescriptor result, object handle, SecurityInformation securityInformation)
    {
        result = null!;
        return NTStatus.STATUS_NOT_SUPPORTED;
    }

    /// <summary>
    /// A read-only share denies outright; a writable one reports that permissions cannot be
    /// changed.
    /// </summary>
    public NTStatus SetSecurityInformation(object handle, SecurityInformation securityInformation, SecurityDescriptor securityDescriptor) =>
        _readOnly ? NTStatus.STATUS_ACCESS_DENIED : NTStatus.STATUS_NOT_SUPPORTED;

    // Changes are not pushed to clients; they see them when they list again.
    public NTStatus NotifyChange(out object ioRequest, object handle, NotifyChangeFilter completionFilter, bool watchTree, int outputBufferSize,
        OnNotifyChangeCompleted onNotifyChangeCompleted, object context)
    {
        ioRequest = null!;
        return NTStatus.STATUS_NOT_SUPPORTED;
    }

    public NTStatus Cancel(object ioRequest) => NTStatus.STATUS_NOT_SUPPORTED;

    /// <summary>
    /// No device controls are answered.
    /// </summary>
    public NTStatus DeviceIOControl(object handle, uint ctlCode, byte[] input, out byte[] output, int maxOutputLength)
    {
        output = null!;
        return NTStatus.STATUS_NOT_SUPPORTED;
    }
}
