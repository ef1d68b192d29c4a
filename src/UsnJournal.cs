using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ExplorerNative;

/// <summary>
/// Reads the NTFS change journal for one watched folder, and turns a span
/// of it into the id-keyed marks a pane carries: every folder below the
/// watched root whose entries changed, plus every folder that was created
/// or arrived under a new name.
/// </summary>
/// <remarks>
/// A non-NTFS volume or an absent journal fails every call, and the answer
/// is null.
/// </remarks>
internal static class UsnJournal
{
    const uint FsctlQueryUsnJournal = 0x000900F4;
    const uint FsctlReadUnprivilegedUsnJournal = 0x000903AB;

    /// <summary>More records than this in one span mean the span is not answered.</summary>
    internal static int MostRecords { get; set; } = 4000000;

    /// <summary>More marks than this in one folder's span mean mark-everything is cheaper; these are sets.</summary>
    internal static int MostFolders { get; set; } = 200_000;

    const uint ReasonFileCreate = 0x00000100;
    const uint ReasonRenameNewName = 0x00002000;
    const uint AttributeDirectory = 0x00000010;
    const uint ShareAll = 7;
    const uint GenericZero = 0;
    const uint OpenExisting = 3;
    const uint BackupSemantics = 0x02000000;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFileW(
        string name, uint access, uint share, IntPtr security,
        uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern SafeFileHandle OpenFileById(
        SafeFileHandle hint, ref FileIdDescriptor id,
        uint access, uint share, IntPtr security, uint flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern int GetFinalPathNameByHandleW(
        SafeFileHandle handle, [Out] char[] path, int length, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(
        SafeFileHandle handle, uint code,
        IntPtr input, int inputSize, IntPtr output, int outputSize,
        out int returned, IntPtr overlapped);

    /// <summary>Where the journal stands for one folder, and which names to answer for.</summary>
    internal sealed record Position(ulong JournalId, long First, long Next, string FinalRoot);

    /// <summary>Where the journal stands now for this folder, or null where it cannot be read.</summary>
    public static Position? Where(string root)
    {
        // Any exception counts as an unreadable journal.
        try
        {
            using var h = OpenFolder(root);
            if (h == null) return null;
            string? final = FinalPath(h);
            if (final == null) return null;

            // The first three 64-bit fields are journal id, first USN and next USN.
            IntPtr data = Marshal.AllocHGlobal(80);
            try
            {
                if (!DeviceIoControl(h, FsctlQueryUsnJournal, IntPtr.Zero, 0, data, 80, out _, IntPtr.Zero)) return null;
                return new Position(
                    (ulong)Marshal.ReadInt64(data, 0),
                    Marshal.ReadInt64(data, 8),
                    Marshal.ReadInt64(data,16), final);
            }
            finally { Marshal.FreeHGlobal(data); }
        }
        catch { return null; }
    }

    /// <summary>
    /// Everything that happened to this folder's names between two journal
    /// positions, attributed under it. Null means the span cannot be
    /// answered the cheap way and nothing is known about it at all: the
    /// journal identity changed, the journal wrapped past from, the record
    /// cap or the folder cap was reached, or the volume stopped answering.
    /// </summary>
    public static PcMarks? Since(string root, ulong journalId, long from, long to)
    {
        try
        {
            using var h = OpenFolder(root);
            if (h == null) return null;
            string? final = FinalPath(h);
            // Where opens the folder a second time to find the journal's present bounds.
            var now = Where(root);
            // A from below the journal's first USN means those records are gone; a from past to is
            // no span.
            if (final == null || now == null || now.JournalId != journalId || from < now.First || from > to) return null;

            var parents = new HashSet<FileId>();
            var arrived = new HashSet<FileId>();
            if (!Read(h, journalId, from, to, parents, arrived)) return null;
            // A span so busy that resolving every named folder would cost
            // more than one listing of the whole folder is not answered.
            if (parents.Count + arrived.Count > MostFolders) return null;

            var result = new PcMarks();
            foreach (var id in parents)
                if (Relative(h, id, final) is { } r) result.Folders.Add(r);
            // A folder that was created or arrived under a new name brings
            // its contents with it, so it is marked deep.
            foreach (var id in arrived)
                if (Relative(h, id, final) is { } r) result.Deep.Add(r);
            return result;
        }
        catch { return null; }
    }

    /// <summary>Fills the two sets itself rather than returning one: answering counts them and gives up past the cap, so a busy span costs one pass and not two.</summary>
    static bool Read(SafeFileHandle handle, ulong journalId, long from, long to,
        HashSet<FileId> parents, HashSet<FileId> arrived)
    {
        IntPtr input = Marshal.AllocHGlobal(48);
        IntPtr buffer = Marshal.AllocHGlobal(64 * 1024);
        try
        {
            long startAt = from;
            int seen = 0;
            while (startAt < to)
            {
                // Zeroing leaves the wait fields at zero, so the read returns what exists instead
                // of waiting for more.
                for (int i = 0; i < 48; i += 8) Marshal.WriteInt64(input, i, 0);
                Marshal.WriteInt64(input, 0, startAt);
                Marshal.WriteInt32(input, 8, -1); // every reason
                Marshal.WriteInt64(input, 32, (long)journalId);
                // Input offsets are start at 0, reason mask at 8 and journal id at 32.
                if (!DeviceIoControl(handle, FsctlReadUnprivilegedUsnJournal, input, 40, buffer, 64 * 1024, out int filled, IntPtr.Zero)) return false;
                // Only the leading next-USN value came back, with no records after it.
                if (filled <= 8) return true; // nothing in the range
                long next = Marshal.ReadInt64(buffer, 0);

                int offset = 8;
                while (offset + 8 <= filled)
                {
                    int length = Marshal.ReadInt32(buffer, offset);
                    // A zero or overrunning length would stall the walk or read past the bytes
                    // filled, so the rest of this buffer is dropped.
                    if (length <= 0 || offset + length > filled) break;
                    short version = Marshal.ReadInt16(buffer, offset + 4);
                    FileId id, parent;
                    long usn;
                    uint reason, attributes;
                    if (version == 2)
                    {
                        // Version 2 ids are 64 bits; version 3 ids take 16 bytes each, which
                        // pushes usn from 24 to 40 and reason from 40 to 56.
                        id = new FileId((ulong)Marshal.ReadInt64(buffer, offset + 8), 0, false);
                        parent = new FileId((ulong)Marshal.ReadInt64(buffer, offset + 16), 0, false);
                        usn = Marshal.ReadInt64(buffer, offset + 24);
                        reason = (uint)Marshal.ReadInt32(buffer, offset + 40);
                        attributes = (uint)Marshal.ReadInt32(buffer, offset + 52);
                    }
                    else if (version == 3)
                    {
                        id = new FileId((ulong)Marshal.ReadInt64(buffer, offset + 8), (ulong)Marshal.ReadInt64(buffer, offset + 16), true);
                        parent = new FileId((ulong)Marshal.ReadInt64(buffer, offset + 24), (ulong)Marshal.ReadInt64(buffer, offset + 32), true);
                        usn = Marshal.ReadInt64(buffer, offset + 40);
                        reason = (uint)Marshal.ReadInt32(buffer, offset + 56);
                        attributes = (uint)Marshal.ReadInt32(buffer, offset + 68);
                    }
                    else return false; // a version this does not know how to read
                    // Records come in USN order, so the first one at or past to closes the span;
                    // to itself is excluded.
                    if (usn >= to) return true; // half-open, and records at the span's edge belong to the next turn

                    // Every record marks its parent, files included, because the parent's listing
                    // is what changed.
                    parents.Add(parent);
                    // A new name for a folder moves contents too: its arrivals
                    // are not renames, but they still sit unmarked under it.
                    if ((attributes & AttributeDirectory) != 0 && (reason & (ReasonRenameNewName | ReasonFileCreate)) != 0)
                        arrived.Add(id);

                    // The record is already added when the cap trips, but false discards both sets
                    // anyway.
                    if (++seen > MostRecords) return false;
                    offset += length;
                }
                // A next that does not move forward would repeat the same read forever, so it ends
                // the span.
                if (next <= startAt) return true;
                startAt = next;
            }
            return true;
        }
        finally
        {
            Marshal.FreeHGlobal(input);
            Marshal.FreeHGlobal(buffer);
        }
    }

    static string? Relative(SafeFileHandle hint, FileId id, string finalRoot)
    {
        var descriptor = new FileIdDescriptor
        {
            Size = Marshal.SizeOf<FileIdDescriptor>(),
            Type = id.Wide ? 2 : 0, // FileIdType : ExtendedFileIdType
            Low = id.Low,
            High = id.High,
        };
        using var target = OpenFileById(hint, ref descriptor, GenericZero, ShareAll, IntPtr.Zero, BackupSemantics);
        // An id whose item was deleted since no longer opens, so it drops out unmarked.
        if (target.IsInvalid) return null;
        var path = FinalPath(target);
        if (path == null) return null;

        // This folder itself answers as the empty path.
        if (string.Equals(path, finalRoot, StringComparison.OrdinalIgnoreCase)) return "";
        // Trimming keeps a drive root from doubling its backslash: root C:\Data and path
        // C:\Data\a\b give "a/b".
        var prefix = finalRoot.TrimEnd('\\') + "\\";
        // An item outside this folder, such as one moved away, gives no mark.
        if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        return path[prefix.Length..].Replace('\\', '/');
    }

    static SafeFileHandle? OpenFolder(string path)
    {
        // Backup semantics is what lets a folder be opened, and no access rights are asked for.
        var handle = CreateFileW(path, GenericZero, ShareAll, IntPtr.Zero, OpenExisting, BackupSemantics, IntPtr.Zero);
        if (!handle.IsInvalid) return handle;
        // An invalid handle is still disposed before null is returned.
        handle.Dispose();
        return null;
    }

    static string? FinalPath(SafeFileHandle handle)
    {
        var buffer = new char[1024];
        int length = GetFinalPathNameByHandleW(handle, buffer, buffer.Length, 0);
        // A buffer that is too small makes the call return the size it needs; sizes up to 32768
        // get one retry with room for the terminator.
        if (length >= buffer.Length && length <= 32768)
        {
            buffer = new char[length + 1];
            length = GetFinalPathNameByHandleW(handle, buffer, buffer.Length, 0);
        }
        // A second answer that still does not fit, or a failure, counts as unreadable.
        if (length <= 0 || length >= buffer.Length) return null;
        var p = new string(buffer, 0, length);
        // The long-path prefix is removed so names compare with the root: \\?\UNC\server\share
        // becomes \\server\share.
        if (p.StartsWith(@"\\?\UNC\", StringComparison.Ordinal)) return @"\\" + p[8..];
        if (p.StartsWith(@"\\?\", StringComparison.Ordinal)) return p[4..];
        return p;
    }

    /// <summary>A file or folder id within one volume: 64 bits, or 128 where the volume says so.</summary>
    readonly record struct FileId(ulong Low, ulong High, bool Wide);

    [StructLayout(LayoutKind.Sequential)]
    struct FileIdDescriptor
    {
        public int Size;
        public int Type;   // 0 = file id, 2 = extended id
        public ulong Low;
        public ulong High;
    }
}
