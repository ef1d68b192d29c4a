/*
 * Keeps a table of one drive's items by id and works out, on demand, how many bytes, files and
 * folders lie below each folder. The table is filled either by a full listing in RebuildAsync or
 * from a saved copy in TryLoad, together with the root id and a changes bookmark. Refresh lets one
 * background refresh run at a time, and skips it while the last check is recent or soon after a
 * failure. Totals are cached in _totals, which is set to null when the table is replaced. Save
 * writes a Brotli-compressed snapshot, and _gate guards all shared state while _saving keeps two
 * saves apart.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;

namespace ExplorerNative;

// Adds up the size of every folder of one drive, reading a change log kept on
// the drive so re-adding up costs one read of those changes and not a walk of
// everything.
internal sealed partial class DriveSizeIndex
{
    /// <summary>
    /// Written first inside the compressed part, and Decode refuses any other number, so a change
    /// to the layout in Encode needs a new value here.
    /// </summary>
    const int FormatVersion = 2;

    readonly string _driveId;
    readonly object _gate = new();
    readonly Dictionary<string, DriveSizeItem> _items = new(StringComparer.Ordinal);
    /// <summary>
    /// Cached result of Totals; null means the next SizeOf works it out again.
    /// </summary>
    Dictionary<string, FolderSizeResult> _totals;
    /// <summary>
    /// The change-log bookmark; Save does nothing while it is null, and Decode rejects an empty
    /// one.
    /// </summary>
    string _changes;
    string _rootId;
    bool _built;
    /// <summary>
    /// Half of MinValue, so now minus it stays far past any Fresh or BackOff without overflowing; a
    /// TickCount64 of 1000 minus it is about 4.6e18, still positive.
    /// </summary>
    long _checkedAt = long.MinValue / 2;
    long _failedAt = long.MinValue / 2;
    int _generation;
    /// <summary>
    /// The running refresh, handed to every caller of Refresh until it ends.
    /// </summary>
    Task _refreshing;

    public static TimeSpan Fresh { get; set; } = TimeSpan.FromSeconds(20);
    public static TimeSpan BackOff { get; set; } = TimeSpan.FromSeconds(30);

    // where the latest list goes to be kept between starts, null keeps nothing
    readonly string _store;

    // true once tried, the mark against loading it a second time
    bool _triedLoad;

    // true when it has changed since it was last saved, and when that was, so a
    // change is not written back on every read
    bool _unsaved;
    long _savedAt = long.MinValue / 2;
    readonly object _saving = new();
    public static TimeSpan SaveEvery { get; set; } = TimeSpan.FromMinutes(10);
    public static TimeSpan AnswerWithin { get; set; } = TimeSpan.FromSeconds(2);
    public static Action<string> Log { get; set; }
    public static Func<bool> MaySave { get; set; }
    static void Say(string line) { try { Log?.Invoke(line); } catch { } }
    string DriveName => _driveId ?? "My Drive";

    public DriveSizeIndex(string driveId, string storePath = null) { _driveId = driveId; _store = storePath; }

    // put what was last saved back in, so the first look after a start fits
    // from the list and not a walk of the drive
    void TryLoad()
    {
        // The mark is set under the lock before the file is read, so only the first caller goes on
        // to read it.
        lock (_gate) { if (_triedLoad || _built || _store == null) return; _triedLoad = true; }
        if (!File.Exists(_store)) return;
        var clock = Stopwatch.StartNew();
        try
        {
            // Decode throws on a wrong header, version, drive or count, and the catch below then
            // deletes the file.
            var (rootId, changes, items) = Decode(ProtectedFile.ReadAllBytes(_store), _driveId);
            lock (_gate)
            {
                if (_built) return; // never puts a saved copy over one built meanwhile
                _items.Clear();
                foreach (var item in items) _items[item.Id] = item;
                _rootId = rootId; _changes = changes; _totals = null; _built = true;
                // not fresh, the saved copy stands until the change log has been asked
                _checkedAt = long.MinValue / 2;
                // Counted as just saved, so SaveIfDue waits a full SaveEvery before writing the
                // same content back.
                _savedAt = Environment.TickCount64;
            }
            Say($"sizes: {DriveName} loaded {items.Count} saved items in {clock.ElapsedMilliseconds} ms");
        }
        catch (Exception ex)
        {
            // one that cannot be read is taken away and the list is built again
            Say($"sizes: {DriveName} saved copy unreadable ({ex.Message}); listing again");
            // Best effort; a file that cannot be deleted is left as it is.
            try { File.Delete(_store); } catch { }
        }
    }

    public void SaveNow()
    {
        lock (_gate) { if (!_unsaved) return; }
        Save();
    }

    void SaveIfDue(bool now)
    {
        if (_store == null) return;
        // Without now, nothing is written until SaveEvery has passed; with 10 minutes and the last
        // save 4 minutes ago, this returns.
        lock (_gate) { if (!_unsaved || (!now && Environment.TickCount64 - _savedAt < (long)SaveEvery.TotalMilliseconds)) return; }
        Save();
    }

    void Save()
    {
        if (_store == null) return;
        // A MaySave that says no or throws skips the save and leaves _unsaved set.
        try { if (MaySave != null && !MaySave()) return; } catch { return; }
        // Keeps two saves from writing the file at once, while _gate is held only for the copy, so
        // readers do not wait on the disk.
        lock (_saving)
        {
            DriveSizeItem[] items; string rootId, changes;
            lock (_gate)
            {
                if (!_built || _changes == null) return;
                items = _items.Values.ToArray(); rootId = _rootId; changes = _changes;
                // Cleared before writing, so changes made during the write mark it unsaved again;
                // a failed write sets it back in the catch.
                _unsaved = false; _savedAt = Environment.TickCount64;
            }
            var clock = Stopwatch.StartNew();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_store));
                var bytes = Encode(_driveId, rootId, changes, items);
                ProtectedFile.WriteAllBytes(_store, bytes);
                Say($"sizes: {DriveName} saved {items.Length} items ({bytes.Length / 1024} KB) in {clock.ElapsedMilliseconds} ms");
            }
            catch (Exception ex)
            {
                lock (_gate) _unsaved = true;
                Say("sizes: " + DriveName + " could not be saved: " + ex.Message);
            }
        }
    }

    // the magic, then Brotli: version, drive, root, bookmark, the ids, and per item
    // its parent (0 none, 1 named, else index + 2), size, flags, name and time
    internal static byte[] Encode(string driveId, string rootId, string changes, IReadOnlyList<DriveSizeItem> items)
    {
        // The position of each id, so a parent inside the list is written as a small number rather
        // than as its id string.
        var index = new Dictionary<string, int>(items.Count, StringComparer.Ordinal);
        for (int i = 0; i < items.Count; i++) index[items[i].Id] = i;
        using var output = new MemoryStream();
        output.Write(FormatMagic);
        using (var brotli = new BrotliStream(output, CompressionLevel.Fastest, true))
        using (var writer = new BinaryWriter(brotli, Encoding.UTF8))
        {
            writer.Write(FormatVersion);
            writer.Write(driveId ?? "");
            writer.Write(rootId ?? "");
            writer.Write(changes);
            writer.Write(items.Count);
            // All ids are written first, so a parent code can point to an item that comes later in
            // the list.
            foreach (var item in items) writer.Write(item.Id);
            foreach (var item in items)
            {
                if (item.Parent == null) writer.Write7BitEncodedInt(0);
                else if (index.TryGetValue(item.Parent, out var parent)) writer.Write7BitEncodedInt(parent + 2);
                else { writer.Write7BitEncodedInt(1); writer.Write(item.Parent); }
                writer.Write7BitEncodedInt64(item.Size);
                // Bit 1 is IsFolder and bit 2 is Counted, the same masks Decode reads.
                writer.Write((byte)((item.IsFolder ? 1 : 0) | (item.Counted ? 2 : 0)));
                writer.Write(item.Name ?? "");
                writer.Write7BitEncodedInt64(item.ModifiedTicks);
            }
        }
        return output.ToArray();
    }

    internal static (string RootId, string Changes, List<DriveSizeItem> Items) Decode(byte[] data, string driveId)
    {
        // Checked before any decompression, so a short or foreign file fails at once.
        if (data.Length < FormatMagic.Length || !data.AsSpan(0, FormatMagic.Length).SequenceEqual(FormatMagic))
            throw new InvalidDataException("not a saved size index");
        using var input = new MemoryStream(data, FormatMagic.Length, data.Length - FormatMagic.Length);
        using var brotli = new BrotliStream(input, System.IO.Compression.CompressionMode.Decompress);
        using var reader = new BinaryReader(brotli, Encoding.UTF8);
        if (reader.ReadInt32() != FormatVersion) throw new InvalidDataException("saved by another version");
        if (reader.ReadString() != (driveId ?? "")) throw new InvalidDataException("saved for another drive");
        var rootId = reader.ReadString();
        var changes = reader.ReadString();
        if (changes.Length == 0) throw new InvalidDataException("no changes bookmark");
        var count = reader.ReadInt32();
        // Bounds the arrays allocated next against a corrupt count.
        if (count < 0 || count > 50_000_000) throw new InvalidDataException("bad item count");
        var ids = new string[count];
        for (int i = 0; i < count; i++) ids[i] = reader.ReadString();
        var items = new List<DriveSizeItem>(count);
        for (int i = 0; i < count; i++)
        {
            var code = reader.Read7BitEncodedInt();
            string parent = code switch
            {
                0 => null,
                1 => reader.ReadString(),
                _ when code - 2 < count => ids[code - 2],
                _ => throw new InvalidDataException("bad parent"),
            };
            var size = reader.Read7BitEncodedInt64();
            var flags = reader.ReadByte();
            var name = reader.ReadString();
            var modified = reader.Read7BitEncodedInt64();
            items.Add(new DriveSizeItem(ids[i], parent, size, (flags & 1) != 0, (flags & 2) != 0, name, modified));
        }
        // The empty string that Encode writes for a null root comes back as null.
        return (rootId.Length == 0 ? null : rootId, changes, items);
    }

    public bool Built
    {
        get { lock (_gate) return _built; }
    }

    public IReadOnlyList<DriveSizeItem> Snapshot()
    {
        // A copy, so callers can walk it without holding the lock; null until built.
        lock (_gate) return _built ? _items.Values.ToArray() : null;
    }

    static readonly byte[] FormatMagic = { (byte)'E', (byte)'N', (byte)'S', (byte)'Z' };

    public void Expire()
    {
        lock (_gate)
        {
            _checkedAt = long.MinValue / 2;
            _failedAt = long.MinValue / 2;
            _generation++;
            // With a built table, the running refresh is let go, so the next Refresh starts
            // another instead of returning the old one.
            if (_built && _changes != null) _refreshing = null;
        }
    }

    public void ExpireIfIdle()
    {
        // Leaves a running refresh alone, so its result is not thrown away.
        lock (_gate) { if (_refreshing != null) return; }
        Expire();
    }

    public Task Refresh(DriveClient client, CancellationToken lifetime)
    {
        lock (_gate)
        {
            // A refresh already under way is returned to the caller instead of starting a second
            // one.
            if (_refreshing != null) return _refreshing;
            var now = Environment.TickCount64;
            // With Fresh at 20 s, a call 12 s after the last check returns at once.
            if (_built && now - _checkedAt < (long)Fresh.TotalMilliseconds) return Task.CompletedTask;
            // The back-off holds whether or not the table is built.
            if (now - _failedAt < (long)BackOff.TotalMilliseconds) return Task.CompletedTask;
            var task = Task.Run(() => RefreshCore(client, lifetime), lifetime);
            _refreshing = task;
            // Clears the slot only if it still holds this task, since Expire may have dropped it
            // and a newer refresh may have taken its place.
            task.ContinueWith(_ => { lock (_gate) if (ReferenceEquals(_refreshing, task)) _refreshing = null; },
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return task;
        }
    }

    private async Task RebuildAsync(DriveClient client, CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        var gzipBefore = DriveClient.GzipAnswers;
        // The bookmark is taken before the listing, so changes made while listing are still in the
        // log for the catch-up below.
        var start = await client.ChangesStartToken(_driveId, token).ConfigureAwait(false);
        var rootId = _driveId == null ? await client.RootId(token).ConfigureAwait(false) : _driveId;
        var items = await client.ListForSizes(_driveId, token).ConfigureAwait(false);
        Say($"sizes: {DriveName} listed whole, {items.Count} items in {clock.Elapsed.TotalSeconds:0.0} s " +
            $"({DriveClient.GzipAnswers - gzipBefore} answers gzip)");
        lock (_gate)
        {
            _items.Clear();
            foreach (var item in items) _items[item.Id] = item;
            _rootId = rootId;
            _changes = start;
            _totals = null;
            _built = true;
            _unsaved = true;
            _checkedAt = Environment.TickCount64;
        }
        // Marked not fresh again before the catch-up from the start bookmark.
        lock (_gate) _checkedAt = long.MinValue / 2;
        await RefreshCore(client, token, true).ConfigureAwait(false);
        // Saved at once, without waiting for SaveEvery.
        SaveIfDue(true);
    }

    public FolderSizeResult? SizeOf(string folderId)
    {
        lock (_gate)
        {
            if (!_built) return null;
            // "root" stands for the drive's root id once that is known.
            if (folderId == "root" && _rootId is not null) folderId = _rootId;
            _totals ??= Totals(_items);
            if (_totals.TryGetValue(folderId, out var result)) return result;
            // A known item or the root with nothing counted below it gets a zero result, while an
            // unknown id gets null.
            return _items.ContainsKey(folderId) || folderId == _rootId
                ? new FolderSizeResult(0, 0, 0, true) : null;
        }
    }

    // every counted item adds to each folder above it, at most 128 levels up
    internal static Dictionary<string, FolderSizeResult> Totals(IReadOnlyDictionary<string, DriveSizeItem> items)
    {
        var bytes = new Dictionary<string, long>(StringComparer.Ordinal);
        var files = new Dictionary<string, int>(StringComparer.Ordinal);
        var folders = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var item in items.Values)
        {
            if (!item.Counted) continue;
            var parent = item.Parent;
            // The 128-level limit stops a parent cycle from looping forever; a counted 5-byte file
            // in B, which sits in A, adds 5 bytes and one file to both B and A.
            for (int depth = 0; parent != null && depth < 128; depth++)
            {
                if (item.IsFolder) folders[parent] = folders.GetValueOrDefault(parent) + 1;
                else
                {
                    files[parent] = files.GetValueOrDefault(parent) + 1;
                    bytes[parent] = bytes.GetValueOrDefault(parent) + item.Size;
                }
                // A parent not in the table is still credited, and then the climb ends there.
                parent = items.TryGetValue(parent, out var above) ? above.Parent : null;
            }
        }
        var totals = new Dictionary<string, FolderSizeResult>(StringComparer.Ordinal);
        // Each folder that got bytes, files or folders appears once, with zero for the counts it
        // lacks.
        foreach (var id in bytes.Keys.Concat(files.Keys).Concat(folders.Keys).Distinct())
            totals[id] = new FolderSizeResult(bytes.GetValueOrDefault(id), files.GetValueOrDefault(id), folders.GetValueOrDefault(id), true);
        return totals;
    }
}
