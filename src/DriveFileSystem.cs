/*
 * Serves Google Drive to WinFsp as a drive letter. Each path the driver passes is joined to the
 * letter and looked up or listed through GoogleDrive, and each open becomes a Handle that carries
 * the item and any reading or writing state until Close. Reads go through a DriveRangeSource made
 * on the first read. The first Write starts a resumable upload and a SpoolStream whose callback
 * puts each piece it is handed. Cleanup then calls Finish, which completes that upload, sends an
 * empty file for a truncation with nothing written, or sets the changed time. Close only disposes
 * what is left, and Status turns exceptions from Drive into WinFsp codes.
 */
using System.IO.Enumeration;
using System.Runtime.InteropServices;

namespace ExplorerNative;

/// <summary>
/// Google Drive as WinFsp asks for it: folders listed from what the drive knows, files read a
/// range at a time through the API, written straight up through a <see cref="SpoolStream"/>,
/// renamed and moved by Drive itself, and deleted into Drive's trash.
/// </summary>
internal sealed class DriveFileSystem : WinFsp.FileSystem
{
    private readonly GoogleDrive _drive;
    /// <summary>
    /// Built on the first read of Security and handed back on every later read.
    /// </summary>
    private byte[]? _security;

    public DriveFileSystem(GoogleDrive drive) => _drive = drive;

    /// <summary>One open of a file or folder.</summary>
    internal sealed class Handle
    {
        /// <summary>
        /// The full path, drive letter included, as Full builds it; ReadOnly and the trash and
        /// rename calls take this form.
        /// </summary>
        public required string Path;
        /// <summary>
        /// The item as found at open, or as Drive returned it from Create.
        /// </summary>
        public required DriveFound Item;
        /// <summary>
        /// Made on the first Read past Drive's end check, and disposed at Close.
        /// </summary>
        public IRangeSource? Reader;
        /// <summary>
        /// Set by Begin on the first Write and cleared by Finish; while set, reads, sizes and
        /// writes go through the spool instead of Drive.
        /// </summary>
        public SpoolStream? Writer;
        /// <summary>
        /// The upload session Begin started; the spool's callback sends every piece to it.
        /// </summary>
        public Uri? Session;
        /// <summary>
        /// Set when the file was cut to nothing with no writer yet, so Finish must send an empty
        /// file; Begin clears it because the spool then holds the content.
        /// </summary>
        public bool Truncated;
        /// <summary>
        /// The size reported while writing or truncated; Open starts it at Drive's size and Write
        /// only ever raises it.
        /// </summary>
        public long Length;
        /// <summary>
        /// Set by SetBasicInfo; Begin passes it to the upload, and Finish sends it on its own when
        /// nothing was written.
        /// </summary>
        public DateTime? WriteTime;
        /// <summary>
        /// Set once a Read returned bytes, so Close reports the end of the fetch to the drive.
        /// </summary>
        public bool Fetched;
    }

    public override byte[] Security
    {
        get
        {
            // The descriptor is cached, so the attempt below runs only until one succeeds.
            if (_security is { } known) return known;
            // If the user-only descriptor cannot be built, the fixed descriptor string below is
            // used and cached instead.
            try { return _security = WinFsp.UserOnlySecurity(); }
            catch { return _security = WinFsp.SecurityFor("O:BAG:BAD:P(A;;FA;;;WD)"); }
        }
    }

    /// <summary>
    /// The driver's root comes as an empty path; it becomes the letter and a backslash. If Letter
    /// were "G:", "" would give "G:\" and "\a.txt" would give "G:\a.txt".
    /// </summary>
    private string Full(string path) => _drive.Letter + (path.Length == 0 ? "\\" : path);

    /// <summary>
    /// The trash folder and everything under it take no writes, creates, truncations or renames.
    /// </summary>
    private bool ReadOnly(string full) => _drive.IsTrashFolder(full) || _drive.IsInTrash(full);

    /// <summary>
    /// Drive's HTTP statuses map to the nearest WinFsp code: 404 to name not found, 401 and 403 to
    /// access denied, a status of 0 to network unreachable. Quota, sign-in and unknown-if-landed
    /// failures have codes of their own, and anything else goes to WinFsp.FromException.
    /// </summary>
    private static int Status(Exception e) => e switch
    {
        DriveClient.DriveStatusException { Status: 404 } => WinFsp.ObjectNameNotFound,
        DriveClient.DriveStatusException { Status: 403 or 401 } => WinFsp.AccessDenied,
        DriveClient.DriveStatusException { Status: 0 } => WinFsp.NetworkUnreachable,
        DriveQuotaException => WinFsp.DiskFull,
        GoogleSignInRequiredException => WinFsp.AccessDenied,
        DriveClient.UnknownIfLandedException => WinFsp.UnexpectedNetworkError,
        _ => WinFsp.FromException(e),
    };

    /// <summary>
    /// Folders always report size 0. For files, a given length takes the place of Drive's size.
    /// Allocation rounds up to 4 KiB: 5000 bytes gives (5000 + 4095) / 4096 * 4096 = 8192, and 0
    /// stays 0. A Modified of DateTime.MinValue makes all four times 0. The index number is the
    /// ordinal hash of the Drive id cut to 32 bits; .NET randomizes string hashes per process, so
    /// it holds for one run only.
    /// </summary>
    internal static WinFsp.FileInfo InfoOf(DriveFound item, long? length = null)
    {
        long size = item.IsFolder ? 0 : length ?? item.Size;
        ulong time = item.Modified == DateTime.MinValue ? 0 : (ulong)item.Modified.ToFileTimeUtc();
        return new WinFsp.FileInfo
        {
            FileAttributes = item.IsFolder ? WinFsp.AttributeDirectory
                : item.IsGoogleDocument ? WinFsp.AttributeReadOnly | WinFsp.AttributeArchive : WinFsp.AttributeArchive,
            FileSize = (ulong)size,
            AllocationSize = (ulong)((size + 4095) / 4096 * 4096),
            CreationTime = time,
            LastAccessTime = time,
            LastWriteTime = time,
            ChangeTime = time,
            IndexNumber = (ulong)(uint)StringComparer.Ordinal.GetHashCode(item.Id),
        };
    }

    /// <summary>
    /// The handle's Length stands in for Drive's size only while a writer exists or the file was
    /// cut. A pending WriteTime shows as the last write time, but the other times stay as Drive has
    /// them.
    /// </summary>
    private WinFsp.FileInfo InfoOf(Handle handle)
    {
        var info = InfoOf(handle.Item, handle.Writer is not null || handle.Truncated ? handle.Length : null);
        if (handle.WriteTime is { } t) info.LastWriteTime = (ulong)t.ToFileTimeUtc();
        return info;
    }

    public override int GetVolumeInfo(out ulong total, out ulong free, out string label)
    {
        // With no quota known (0 or less) the volume reports 1 TiB (1 << 40 bytes). Free space is
        // clamped at 0 when usage runs past the limit.
        long limit = _drive.QuotaLimit > 0 ? _drive.QuotaLimit : 1L << 40;
        total = (ulong)limit;
        free = (ulong)Math.Max(0, limit - _drive.QuotaUsed);
        label = "Google Drive";
        return WinFsp.Success;
    }

    public override int GetAttributes(string path, out uint attributes)
    {
        attributes = 0;
        try
        {
            var item = _drive.Find(Full(path));
            // The driver expects "path not found" when a folder on the way is missing, and "name
            // not found" when only the last part is.
            if (item is null) return ParentMissing(path) ? WinFsp.ObjectPathNotFound : WinFsp.ObjectNameNotFound;
            attributes = InfoOf(item).FileAttributes;
            return WinFsp.Success;
        }
        catch (Exception e) { return Status(e); }
    }

    /// <summary>
    /// True when the path has a parent below the root and that parent is missing or is not a
    /// folder. For "\docs\a.txt" the slash is at 5 and "\docs" is looked up. For "\a.txt" the slash
    /// is at 0, so the root is never checked and the answer is false.
    /// </summary>
    private bool ParentMissing(string path)
    {
        int slash = path.LastIndexOf('\\');
        return slash > 0 && _drive.Find(Full(path[..slash])) is not { IsFolder: true };
    }

    public override int Create(string path, uint createOptions, uint grantedAccess, uint attributes,
        out object context, out WinFsp.FileInfo info, out string? normalized)
    {
        context = null!;
        info = default;
        normalized = null;
        try
        {
            string full = Full(path);
            // Nothing is made in the trash or below it.
            if (ReadOnly(full)) return WinFsp.MediaWriteProtected;
            if (_drive.Find(full) is not null) return WinFsp.ObjectNameCollision;
            // Splits off the name: "\docs\a.txt" gives folder "\docs" and name "a.txt". "\a.txt"
            // gives an empty folder part, which Full turns into the root.
            int slash = path.LastIndexOf('\\');
            string folder = Full(path[..slash]);
            string name = path[(slash + 1)..];
            // The parent's Drive id is needed to create inside it; if it resolves to nothing, the
            // folder on the way is missing.
            var into = _drive.ResolveId(folder, CancellationToken.None).GetAwaiter().GetResult();
            if (into is null) return WinFsp.ObjectPathNotFound;
            bool directory = (createOptions & WinFsp.FileDirectoryFile) != 0;
            // A new file is made by its name alone; Drive takes no upload of nothing, so the bytes,
            // if any come, replace it afterwards.
            var made = _drive.Client.Create(into, name, directory ? DriveClient.FolderType : null, DateTime.UtcNow,
                CancellationToken.None).GetAwaiter().GetResult();
            _drive.Forget(folder);
            // A new handle's Length is 0 and it has no writer, so its info shows Drive's size for
            // the new item.
            var handle = new Handle { Path = full, Item = made };
            context = handle;
            info = InfoOf(handle);
            return WinFsp.Success;
        }
        catch (Exception e) { return Status(e); }
    }

    public override int Open(string path, uint createOptions, uint grantedAccess,
        out object context, out WinFsp.FileInfo info, out string? normalized)
    {
        context = null!;
        info = default;
        normalized = null;
        try
        {
            string full = Full(path);
            var item = _drive.Find(full);
            if (item is null) return ParentMissing(path) ? WinFsp.ObjectPathNotFound : WinFsp.ObjectNameNotFound;
            // Length starts at Drive's size, so a later SetFileSize or Write compares against the
            // file's real length.
            var handle = new Handle { Path = full, Item = item, Length = item.Size };
            context = handle;
            info = InfoOf(handle);
            return WinFsp.Success;
        }
        catch (Exception e) { return Status(e); }
    }

    public override int Overwrite(object context, uint attributes, bool replaceAttributes, out WinFsp.FileInfo info)
    {
        var handle = (Handle)context;
        info = default;
        // Google documents have no bytes to replace, and items in the trash take no writes.
        if (ReadOnly(handle.Path) || handle.Item.IsGoogleDocument) return WinFsp.AccessDenied;
        // Any spooled bytes are dropped. Only Truncated and a Length of 0 are kept, and nothing
        // reaches Drive until Finish.
        handle.Writer?.Dispose();
        handle.Writer = null;
        handle.Truncated = true;
        handle.Length = 0;
        info = InfoOf(handle);
        return WinFsp.Success;
    }

    /// <summary>
    /// A delete-on-close sends the item to Drive's trash and skips Finish, so spooled bytes are
    /// dropped. Otherwise Finish sends what is pending. Cleanup returns nothing, so a failure can
    /// only be traced.
    /// </summary>
    public override void Cleanup(object context, string? path, uint flags)
    {
        var handle = (Handle)context;
        try
        {
            if ((flags & WinFsp.CleanupDelete) != 0)
            {
                handle.Writer?.Dispose();
                handle.Writer = null;
                _drive.TrashPath(handle.Path).GetAwaiter().GetResult();
                return;
            }
            Finish(handle);
        }
        catch (Exception e)
        {
            GoogleDrive.Trace("letter: " + handle.Path + " was not finished: " + e.Message);
        }
    }

    /// <summary>Sends the rest of what was written, or an empty file for one cut to nothing, and the time set.</summary>
    internal void Finish(Handle handle)
    {
        if (handle.Writer is { } writer)
        {
            // The writer is cleared before completing, so Close cannot dispose it or end sending a
            // second time, even if Complete throws.
            handle.Writer = null;
            try
            {
                // A length set beyond what was written is made up with zeros, as a disk would.
                if (handle.Length > writer.Length)
                {
                    writer.Position = writer.Length;
                    writer.Write(new byte[handle.Length - writer.Length]);
                }
                writer.Complete();
            }
            finally
            {
                writer.Dispose();
                // Pairs with the BeginSending call in Begin, whether Complete succeeded or threw.
                _drive.EndSending();
            }
            handle.Truncated = false;
            _drive.Forget(Path.GetDirectoryName(handle.Path)!);
        }
        else if (handle.Truncated)
        {
            // The upload of a file cut to nothing is declared with a total of 0 bytes and finished
            // by one empty piece at offset 0.
            var session = _drive.Client.StartUpload(handle.Item.Id, null, handle.Item.Name, handle.WriteTime, 0, CancellationToken.None).GetAwaiter().GetResult();
            _drive.Client.PutPiece(session, 0, ReadOnlyMemory<byte>.Empty, 0, CancellationToken.None).GetAwaiter().GetResult();
            handle.Truncated = false;
            _drive.Forget(Path.GetDirectoryName(handle.Path)!);
        }
        else if (handle.WriteTime is { } time)
            _drive.Client.Update(handle.Item.Id, modifiedUtc: time, token: CancellationToken.None).GetAwaiter().GetResult();
        // Cleared so a later Finish on the same handle does not send the time again.
        handle.WriteTime = null;
    }

    public override void Close(object context)
    {
        var handle = (Handle)context;
        handle.Reader?.Dispose();
        // A writer still held here is disposed without Complete, and the sending count started by
        // Begin is ended.
        if (handle.Writer is { } writer)
        {
            writer.Dispose();
            _drive.EndSending();
        }
        if (handle.Fetched) _drive.NoteFetchDone(handle.Path);
    }

    public override int Read(object context, IntPtr buffer, ulong offset, uint length, out uint transferred)
    {
        var handle = (Handle)context;
        transferred = 0;
        try
        {
            if (handle.Item.IsFolder) return WinFsp.FileIsADirectory;
            // While writing, reads come from the spool and not from Drive, so what was just
            // written reads back.
            if (handle.Writer is { } writer)
            {
                // What is being written reads back from the spool, as far as it still holds it.
                var bytes = new byte[length];
                writer.Position = (long)offset;
                int got = writer.Read(bytes, 0, bytes.Length);
                if (got == 0) return WinFsp.EndOfFile;
                Marshal.Copy(bytes, 0, buffer, got);
                transferred = (uint)got;
                return WinFsp.Success;
            }
            // Reads are bounded by Drive's size as found at open, not by the handle's Length.
            if ((long)offset >= handle.Item.Size) return WinFsp.EndOfFile;
            handle.Reader ??= new DriveRangeSource(_drive.Client, handle.Item.Id, handle.Item.Size);
            // The request is cut to what is left: size 1000, offset 900, length 4096 gives a
            // 100-byte buffer.
            var into = new byte[(int)Math.Min(length, handle.Item.Size - (long)offset)];
            int read = handle.Reader.ReadAsync((long)offset, into, CancellationToken.None).GetAwaiter().GetResult();
            if (read <= 0) return WinFsp.EndOfFile;
            Marshal.Copy(into, 0, buffer, read);
            transferred = (uint)read;
            handle.Fetched = true;
            // Each range that came from Drive is reported to the drive with its offset and byte
            // count.
            _drive.NoteFetch(handle.Path, (long)offset, read);
            return WinFsp.Success;
        }
        catch (Exception e) { return Status(e); }
    }

    public override int Write(object context, IntPtr buffer, ulong offset, uint length, bool toEnd, bool constrained,
        out uint transferred, out WinFsp.FileInfo info)
    {
        var handle = (Handle)context;
        transferred = 0;
        info = default;
        try
        {
            if (handle.Item.IsFolder) return WinFsp.FileIsADirectory;
            // Items in the trash and Google documents take no bytes.
            if (ReadOnly(handle.Path) || handle.Item.IsGoogleDocument) return WinFsp.AccessDenied;
            // The first write of a handle starts the upload; later writes add to the same spool.
            var writer = handle.Writer ?? Begin(handle);
            // An append-to-end write goes at the spool's end, whatever offset the driver passed.
            long at = toEnd ? writer.Length : (long)offset;
            int count = (int)length;
            // Constrained writes (a paging write) go no further than the file's length.
            if (constrained)
            {
                // A paging write wholly past the spooled length succeeds with nothing transferred.
                if (at >= writer.Length) { info = InfoOf(handle); return WinFsp.Success; }
                // For example, 100 bytes spooled, at 90 and length 50 gives a count of 10.
                count = (int)Math.Min(count, writer.Length - at);
            }
            var bytes = new byte[count];
            Marshal.Copy(buffer, bytes, 0, count);
            writer.Position = at;
            writer.Write(bytes, 0, count);
            // Length never shrinks here, so a length set beyond the written bytes survives until
            // Finish pads it.
            handle.Length = Math.Max(handle.Length, writer.Length);
            transferred = (uint)count;
            info = InfoOf(handle);
            return WinFsp.Success;
        }
        catch (Exception e) { return Status(e); }
    }

    /// <summary>Starts sending a file's new bytes: a resumable upload that replaces what Drive holds.</summary>
    internal SpoolStream Begin(Handle handle)
    {
        // The upload replaces the item's content under its own id. The total is passed as null
        // because the final size is not known yet.
        var session = _drive.Client.StartUpload(handle.Item.Id, null, handle.Item.Name, handle.WriteTime, null, CancellationToken.None).GetAwaiter().GetResult();
        handle.Session = session;
        // The spool calls this with each piece's offset, bytes, count and, once known, the file's
        // total. The loop puts the piece again from wherever Drive stopped until Drive holds at
        // least up to the piece's end or the total.
        var writer = new SpoolStream((offset, buffer, count, total) =>
        {
            long at = offset;
            var piece = new ReadOnlyMemory<byte>(buffer, 0, count);
            while (true)
            {
                // received is how many bytes of the file Drive holds after this put.
                var (received, _) = _drive.Client.PutPiece(session, at, piece, total, CancellationToken.None).GetAwaiter().GetResult();
                long end = offset + count;
                if (received >= end || (total is { } t && received >= t)) return;
                // Drive kept less than was sent: the rest goes again from where it stopped.
                if (received < at) throw new IOException("Google Drive lost part of the file");
                // For example, a piece at 0 with count 100 and received 60 is cut to its last 40
                // bytes and sent again from 60.
                piece = piece[(int)(received - at)..];
                at = received;
            }
        }, CancellationToken.None);
        handle.Writer = writer;
        // Truncated is cleared because the spool now carries the file's full content.
        handle.Truncated = false;
        // Ended by Finish or Close, whichever disposes the writer.
        _drive.BeginSending();
        return writer;
    }

    public override int Flush(object? context, out WinFsp.FileInfo info)
    {
        // The driver may flush the whole volume with no handle; nothing is sent either way.
        info = context is Handle handle ? InfoOf(handle) : default;
        return WinFsp.Success;
    }

    public override int GetFileInfo(object context, out WinFsp.FileInfo info)
    {
        info = InfoOf((Handle)context);
        return WinFsp.Success;
    }

    public override int SetBasicInfo(object context, uint attributes, ulong created, ulong accessed,
        ulong written, ulong changed, out WinFsp.FileInfo info)
    {
        var handle = (Handle)context;
        // Drive keeps one time, when it was last changed; it is set when the file is let go.
        if (written != 0 && !ReadOnly(handle.Path)) handle.WriteTime = DateTime.FromFileTimeUtc((long)written);
        info = InfoOf(handle);
        return WinFsp.Success;
    }

    public override int SetFileSize(object context, ulong size, bool allocation, out WinFsp.FileInfo info)
    {
        var handle = (Handle)context;
        info = InfoOf(handle);
        // Allocation sizes are ignored; only the end of file counts.
        if (allocation) return WinFsp.Success;
        long wanted = (long)size;
        // The current size is the handle's Length while writing or truncated, and Drive's size
        // otherwise.
        long now = handle.Writer is not null || handle.Truncated ? handle.Length : handle.Item.Size;
        if (wanted == now) return WinFsp.Success;
        if (ReadOnly(handle.Path)) return WinFsp.AccessDenied;
        // A cut to nothing before any write is only marked here; Finish sends the empty file.
        if (wanted == 0 && handle.Writer is null)
        {
            handle.Truncated = true;
            handle.Length = 0;
        }
        // What has gone up already cannot be taken back: a file only grows while it is written.
        else if (handle.Writer is { } writer && wanted >= writer.Length) handle.Length = wanted;
        else if (handle.Writer is null && handle.Truncated) handle.Length = wanted;
        else return WinFsp.InvalidDeviceRequest;
        info = InfoOf(handle);
        return WinFsp.Success;
    }

    public override int CanDelete(object context, string path)
    {
        var handle = (Handle)context;
        try
        {
            // A path of one character or less is the root, which cannot be deleted.
            if (ReadOnly(handle.Path) || path.Length <= 1) return WinFsp.AccessDenied;
            // Folders go to the trash only when Drive lists nothing in them.
            if (handle.Item.IsFolder && !_drive.IsEmptyOnDrive(handle.Path, CancellationToken.None).GetAwaiter().GetResult())
                return WinFsp.DirectoryNotEmpty;
            return WinFsp.Success;
        }
        catch (Exception e) { return Status(e); }
    }

    public override int Rename(object context, string path, string newPath, bool replace)
    {
        try
        {
            string from = Full(path), to = Full(newPath);
            if (ReadOnly(from) || ReadOnly(to)) return WinFsp.AccessDenied;
            string fromFolder = Path.GetDirectoryName(from)!, toFolder = Path.GetDirectoryName(to)!;
            string name = Path.GetFileName(to);
            // A rename that only changes letter case names the same item, so the target is not
            // treated as a collision.
            bool sameItem = string.Equals(from, to, StringComparison.OrdinalIgnoreCase);
            if (!sameItem && _drive.Find(to) is { } there)
            {
                // An existing target is replaced only when the driver asks for it and the target
                // is a file.
                if (!replace || there.IsFolder) return WinFsp.ObjectNameCollision;
                // The file already at the target goes to Drive's trash before the rename.
                if (!_drive.TrashPath(to).GetAwaiter().GetResult()) return WinFsp.AccessDenied;
            }
            // Within one folder Drive renames the item; across folders it moves it and gives it
            // the new name.
            if (string.Equals(fromFolder, toFolder, StringComparison.OrdinalIgnoreCase))
                return _drive.RenameOnDrive(from, name, CancellationToken.None, false).GetAwaiter().GetResult() is null
                    ? WinFsp.AccessDenied : WinFsp.Success;
            return _drive.MoveOnDrive(from, toFolder, name, CancellationToken.None).GetAwaiter().GetResult()
                ? WinFsp.Success : WinFsp.AccessDenied;
        }
        catch (Exception e) { return Status(e); }
    }

    public override unsafe int ReadDirectory(object context, char* pattern, char* marker, IntPtr buffer, uint length,
        out uint transferred)
    {
        var handle = (Handle)context;
        transferred = 0;
        try
        {
            if (!handle.Item.IsFolder) return WinFsp.NotADirectory;
            string? after = marker == null ? null : new string(marker);
            string? match = pattern == null ? null : new string(pattern);
            uint used = 0;
            foreach (var (name, info) in Entries(handle))
            {
                // Paging resumes after the marker. Entries skips every name that sorts at or
                // before the marker under the same case-blind order that Entries sorts by.
                if (after is not null && StringComparer.OrdinalIgnoreCase.Compare(name, after) <= 0) continue;
                // "." and ".." are always listed, and a null or "*" pattern lets every name
                // through.
                if (match is not null && match != "*" && name is not ("." or "..")
                    && !FileSystemName.MatchesWin32Expression(match, name, ignoreCase: true)) continue;
                // When the buffer is full, the entries so far are returned without the end mark,
                // so the driver asks again with the last name as marker.
                if (!WinFsp.Host.AddDirInfo(name, info, buffer, length, ref used))
                {
                    transferred = used;
                    return WinFsp.Success;
                }
            }
            WinFsp.Host.EndDirInfo(buffer, length, used);
            transferred = used;
            return WinFsp.Success;
        }
        catch (Exception e) { return Status(e); }
    }

    /// <summary>A folder's entries in the order the driver pages through them, "." and ".." first below the root.</summary>
    internal List<(string Name, WinFsp.FileInfo Info)> Entries(Handle handle)
    {
        // A folder with no listing known yet is populated once, then read again.
        if (!_drive.TryListing(handle.Path, out var listing))
        {
            _drive.Populate(handle.Path, null, false);
            _drive.TryListing(handle.Path, out listing);
        }
        var entries = new List<(string, WinFsp.FileInfo)>();
        var self = InfoOf(handle.Item);
        // The root's path trims to the letter and colon, two characters, so it gets no "." or
        // "..".
        if (handle.Path.TrimEnd('\\').Length > 2)
        {
            entries.Add((".", self));
            entries.Add(("..", self));
        }
        foreach (var item in listing.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Listings carry no Drive id, so each entry is built with an empty id to reuse InfoOf.
            var found = new DriveFound("", item.Name, item.IsFolder ? DriveClient.FolderType : "", item.Size,
                item.Modified == DateTime.MinValue ? DateTime.MinValue : item.Modified.ToUniversalTime(), "");
            var info = InfoOf(found);
            // The index number comes from the entry's full path instead, so entries do not all
            // share the hash of the empty id.
            info.IndexNumber = (ulong)(uint)StringComparer.OrdinalIgnoreCase.GetHashCode(handle.Path + "\\" + item.Name);
            entries.Add((item.Name, info));
        }
        return entries;
    }
}
