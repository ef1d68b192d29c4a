/*
 * Connects the WinFsp user-mode file system library to managed code. NTSTATUS codes, flag values
 * and blittable structs mirror the native layout, and CheckLayout confirms those sizes at run
 * time. Each native callback finds the managed FileSystem through the UserContext slot of the
 * native file system object, treats a null name as the root path, forwards the request, and writes
 * the results back through native pointers. Each open file's context object travels as a GCHandle
 * that is allocated on create or open and freed on close. WinFspSetup downloads, checks and runs
 * the installer when DllPath finds no loader DLL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ExplorerNative;

/// <summary>
/// WinFsp is the free driver that makes a program look like a hard drive.
/// Everything it needs is in the winfsp DLL for this architecture, found
/// where WinFsp was installed.
/// </summary>
internal static partial class WinFsp
{
    /// <summary>
    /// NTSTATUS values returned to the driver. The callbacks below use UnexpectedIoError whenever
    /// managed code throws, and FromException maps .NET exceptions onto the rest.
    /// </summary>
    public const int Success = 0;
    public const int BufferOverflow = unchecked((int)0x80000005);
    public const int Unsuccessful = unchecked((int)0xC0000001);
    public const int NotImplemented = unchecked((int)0xC0000002);
    public const int InvalidParameter = unchecked((int)0xC000000D);
    public const int InvalidDeviceRequest = unchecked((int)0xC0000010);
    public const int EndOfFile = unchecked((int)0xC0000011);
    public const int AccessDenied = unchecked((int)0xC0000022);
    public const int ObjectNameInvalid = unchecked((int)0xC0000033);
    public const int ObjectNameNotFound = unchecked((int)0xC0000034);
    public const int ObjectNameCollision = unchecked((int)0xC0000035);
    public const int ObjectPathNotFound = unchecked((int)0xC000003A);
    public const int DiskFull = unchecked((int)0xC000007F);
    public const int InsufficientResources = unchecked((int)0xC000009A);
    public const int MediaWriteProtected = unchecked((int)0xC00000A2);
    public const int FileIsADirectory = unchecked((int)0xC00000BA);
    public const int IoTimeout = unchecked((int)0xC00000B5);
    public const int UnexpectedNetworkError = unchecked((int)0xC00000C4);
    public const int UnexpectedIoError = unchecked((int)0xC00000E9);
    public const int DirectoryNotEmpty = unchecked((int)0xC0000101);
    public const int NotADirectory = unchecked((int)0xC0000103);
    public const int CannotDelete = unchecked((int)0xC0000121);
    public const int NetworkUnreachable = unchecked((int)0xC000023C);
    public const int CantWait = unchecked((int)0xC00000D8);

    /// <summary>
    /// Create-option and granted-access bits that Create and Open receive as plain uints.
    /// </summary>
    public const uint FileDirectoryFile = 0x00000001;
    public const uint FileNonDirectoryFile = 0x00000040;
    public const uint FileDeleteOnClose = 0x00001000;
    public const uint FileWriteData = 0x00000002;
    public const uint FileAppendData = 0x00000004;

    /// <summary>
    /// Flag bits that the Cleanup callback receives, passed unchanged to FileSystem.Cleanup.
    /// </summary>
    public const uint CleanupDelete = 0x01;
    public const uint CleanupSetAllocationSize = 0x02;
    public const uint CleanupSetArchiveBit = 0x10;
    public const uint CleanupSetLastAccessTime = 0x20;
    public const uint CleanupSetLastWriteTime = 0x40;
    public const uint CleanupSetChangeTime = 0x80;

    public const uint AttributeReadOnly = 0x00000001;
    public const uint AttributeHidden = 0x00000002;
    public const uint AttributeDirectory = 0x00000010;
    public const uint AttributeArchive = 0x00000020;
    public const uint AttributeNormal = 0x00000080;

    /// <summary>
    /// All bits set, the value the Windows API uses for "no attributes".
    /// </summary>
    public const uint InvalidFileAttributes = 0xffffffff;

    /// <summary>
    /// Filter and action values used in change notifications, kept as uint to match the native
    /// fields.
    /// </summary>
    public const uint ChangeFileName = 0x01;
    public const uint ChangeDirName = 0x02;
    public const uint ChangeAttributes = 0x04;
    public const uint ChangeSize = 0x08;
    public const uint ChangeLastWrite = 0x10;

    /// <summary>What a change notification says happened.</summary>
    public const uint ActionAdded = 0x00000001;

    public const uint ActionRemoved = 0x00000002;
    public const uint ActionModified = 0x00000003;

    /// <summary>
    /// Volume capability bits for VolumeParams.Flags.
    /// </summary>
    public const uint CaseSensitiveSearch = 0x00000001;
    public const uint CasePreservedNames = 0x00000002;
    public const uint UnicodeOnDisk = 0x00000004;
    public const uint PersistentAcls = 0x00000008;
    public const uint PostCleanupWhenModifiedOnly = 0x00000400;
    public const uint FlushAndPurgeOnCleanup = 0x00004000;
    public const uint UmFileContextIsUserContext2 = 0x00010000;

    /// <summary>
    /// Bits for VolumeParams.AdditionalFlags that say which of the per-kind timeouts are filled in.
    /// </summary>
    public const uint VolumeInfoTimeoutValid = 0x01;
    public const uint DirInfoTimeoutValid = 0x02;
    public const uint SecurityTimeoutValid = 0x04;

    /// <summary>
    /// Byte size of a directory entry before its name. CheckLayout derives it as 8 + 72 + 24 = 104
    /// from the FileInfo size.
    /// </summary>
    public const int DirInfoHeader = 104;
    public const int NotifyInfoHeader = 12;

    /// <summary>
    /// Blittable copy of the native file information record: 4 + 4 + 7 × 8 + 4 + 4 = 72 bytes, with
    /// no padding.
    /// </summary>
    public struct FileInfo
    {
        public uint FileAttributes;
        public uint ReparseTag;
        public ulong AllocationSize;
        public ulong FileSize;
        public ulong CreationTime;
        public ulong LastAccessTime;
        public ulong LastWriteTime;
        public ulong ChangeTime;
        public ulong IndexNumber;
        public uint HardLinks;
        public uint EaSize;
    }

    /// <summary>
    /// Eight-byte sizes followed by a 2-byte length and a fixed 32-char label. That is 82 bytes,
    /// padded to 88 by the ulong alignment, which CheckLayout expects.
    /// </summary>
    public unsafe struct VolumeInfo
    {
        public ulong TotalSize;
        public ulong FreeSize;
        public ushort VolumeLabelLength;
        public fixed char VolumeLabel[32];
    }

    /// <summary>
    /// Explicit offsets and a fixed 504-byte size keep this identical to the native struct whatever
    /// the C# field order.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 504)]
    public unsafe struct VolumeParams
    {
        [FieldOffset(0)] public ushort Version;
        [FieldOffset(2)] public ushort SectorSize;
        [FieldOffset(4)] public ushort SectorsPerAllocationUnit;
        [FieldOffset(6)] public ushort MaxComponentLength;
        [FieldOffset(8)] public ulong VolumeCreationTime;
        [FieldOffset(16)] public uint VolumeSerialNumber;
        [FieldOffset(20)] public uint TransactTimeout;
        [FieldOffset(24)] public uint IrpTimeout;
        [FieldOffset(28)] public uint IrpCapacity;
        [FieldOffset(32)] public uint FileInfoTimeout;
        [FieldOffset(36)] public uint Flags;
        /// <summary>
        /// 192 chars are 384 bytes, so Prefix runs from 40 to 424, where FileSystemName starts. Its
        /// 16 chars end at 456, where AdditionalFlags starts.
        /// </summary>
        [FieldOffset(40)] public fixed char Prefix[192];
        [FieldOffset(424)] public fixed char FileSystemName[16];
        [FieldOffset(456)] public uint AdditionalFlags;
        [FieldOffset(460)] public uint VolumeInfoTimeout;
        [FieldOffset(464)] public uint DirInfoTimeout;
        [FieldOffset(468)] public uint SecurityTimeout;
        [FieldOffset(472)] public uint StreamInfoTimeout;
        [FieldOffset(476)] public uint EaTimeout;
        [FieldOffset(480)] public uint FsextControlCode;
    }

    /// <summary>FSP_FILE_SYSTEM keeps its UserContext at offset 8.</summary>
    private const int UserContextOffset = 8;

    private static readonly object LoadGate = new();
    private static IntPtr _library;
    private static string? _loadProblem;

    /// <summary>The release the installer fetches.</summary>
    internal const string BundledVersion = "2.1.25156";

    [DllImport("advapi32.dll", EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptorW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(
        string sddl, uint revision, out IntPtr descriptor, out uint size);

    [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
    private static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// Returns null when every managed size matches the native size it mirrors; otherwise returns
    /// one semicolon-joined message listing each mismatch.
    /// </summary>
    internal static unsafe string? CheckLayout()
    {
        var problems = new List<string>();

        void Check(string name, int expected, int actual)
        {
            if (expected != actual) problems.Add($"{name} is {actual}, not {expected}");
        }

        // 0x48 is the 72 bytes summed on FileInfo.
        Check("FSP_FSCTL_FILE_INFO", 0x48, sizeof(FileInfo));
        Check("FSP_FSCTL_VOLUME_INFO", 0x58, sizeof(VolumeInfo));
        Check("FSP_FSCTL_VOLUME_PARAMS", 504, sizeof(VolumeParams));
        Check("FSP_FSCTL_DIR_INFO", DirInfoHeader, 8 + sizeof(FileInfo) + 24);
        // The expected sizes assume a 64-bit process, so a 32-bit process fails this check.
        Check("pointer", 8, IntPtr.Size);
        return problems.Count == 0 ? null : string.Join("; ", problems);
    }

    /// <summary>Where the loader is, if WinFsp is installed at all.</summary>
    internal static string? DllPath()
    {
        try
        {
            // Reads the 32-bit registry view, where this code expects the InstallDir value.
            using var local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using var key = local.OpenSubKey(@"SOFTWARE\WinFsp");
            string? directory = key?.GetValue("InstallDir") as string;
            if (directory is null || directory.Length == 0) return null;
            // Only Arm64, X64 and X86 have a loader DLL name here. Any other architecture gives
            // null, which makes Installed false.
            string? arch = RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.Arm64 => "a64",
                Architecture.X64 => "x64",
                Architecture.X86 => "x86",
                _ => null,
            };
            if (arch is null) return null;
            string dll = Path.Combine(directory, "bin", "winfsp-" + arch + ".dll");
            // Returns the path only if the file is really there. A registry entry left behind
            // after an uninstall then reads as not installed. Any registry or IO exception also
            // yields null.
            return File.Exists(dll) ? dll : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Re-reads the registry and disk on every access, so it reflects an installation made a moment
    /// ago.
    /// </summary>
    internal static bool Installed => DllPath() is not null;

    /// <summary>
    /// The first matching case wins. An IOException whose HRESULT has 112 or 39 in its low 16 bits
    /// (0x80070070 gives 112) becomes DiskFull. Any other HRESULT in the Win32 facility 0x8007xxxx
    /// passes its low 16 bits to FromWin32. Cancellation and timeouts both report IoTimeout.
    /// </summary>
    internal static int FromException(Exception error) => error switch
    {
        FileNotFoundException => ObjectNameNotFound,
        DirectoryNotFoundException => ObjectPathNotFound,
        UnauthorizedAccessException => AccessDenied,
        IOException io when (io.HResult & 0xffff) == 112 || (io.HResult & 0xffff) == 39 => DiskFull,
        IOException io when (io.HResult & 0xffff0000) == 0x80070000 => FromWin32(io.HResult & 0xffff),
        OperationCanceledException => IoTimeout,
        TimeoutException => IoTimeout,
        _ => UnexpectedIoError,
    };

    /// <summary>
    /// The native file system's UserContext, 8 bytes in, must hold a GCHandle to a FileSystem.
    /// Otherwise the cast throws, and the callback's catch turns that into an error status.
    /// </summary>
    private static unsafe FileSystem Owner(IntPtr fs)
    {
        IntPtr user = *(IntPtr*)((byte*)fs + UserContextOffset);
        return (FileSystem)GCHandle.FromIntPtr(user).Target!;
    }

    /// <summary>
    /// Dereferences a per-file GCHandle created by OnCreate or OnOpen. It is valid only until
    /// OnClose frees it.
    /// </summary>
    private static object Context(IntPtr handle) => GCHandle.FromIntPtr(handle).Target!;

    /// <summary>
    /// Copies a null-terminated native string. A null pointer stays null, which the callers usually
    /// replace with the root path.
    /// </summary>
    private static unsafe string? Text(char* p) => p == null ? null : new string(p);

    /// <summary>
    /// Every file shares one descriptor. A null size pointer means nothing was asked, and a null
    /// buffer is a size probe that reports the needed length with Success. Example: a 120-byte
    /// descriptor and a 64-byte buffer set the size to 120 and return BufferOverflow, so the caller
    /// can retry with enough room.
    /// </summary>
    private static unsafe int CopySecurity(byte[] sd, IntPtr into, nuint* size)
    {
        if (size == null) return Success;
        if (into == IntPtr.Zero || *size < (nuint)sd.Length)
        {
            bool probing = into == IntPtr.Zero;
            *size = (nuint)sd.Length;
            return probing ? Success : BufferOverflow;
        }
        Marshal.Copy(sd, 0, into, sd.Length);
        *size = (nuint)sd.Length;
        return Success;
    }

    /// <summary>
    /// Exceptions must not cross an UnmanagedCallersOnly boundary, so this and every callback below
    /// wrap their body in a try that ends in a catch.
    /// </summary>
    [UnmanagedCallersOnly]
    private static unsafe int OnGetSecurityByName(
        IntPtr fs, char* name, uint* attributes, IntPtr sd, nuint* sdSize)
    {
        try
        {
            FileSystem owner = Owner(fs);
            // The attribute lookup runs first, so a missing path returns its own status before any
            // descriptor is copied.
            int result = owner.GetAttributes(Text(name) ?? @"\", out uint given);
            if (result != Success) return result;
            if (attributes != null) *attributes = given;
            return CopySecurity(owner.Security, sd, sdSize);
        }
        catch { return UnexpectedIoError; }
    }

    /// <summary>
    /// The pointer points into a larger native record. Just past the 72-byte FileInfo sit a char
    /// buffer pointer (byte 72) and its capacity in bytes (byte 80). The name is written only if it
    /// fits; "Docs" needs 8 bytes. The length is then replaced with the bytes actually used.
    /// </summary>
    private static unsafe void Normalize(FileInfo* info, string? normalized)
    {
        if (normalized is null) return;
        char* buffer = *(char**)((byte*)info + 72);
        ushort* length = (ushort*)((byte*)info + 80);
        // A null buffer or too small a capacity leaves the driver's own name in place rather than
        // truncating it.
        if (buffer is null || *length < normalized.Length * 2) return;
        for (int i = 0; i < normalized.Length; i++) buffer[i] = normalized[i];
        *length = (ushort)(normalized.Length * 2);
    }

    [UnmanagedCallersOnly]
    private static unsafe int OnCreate(
        IntPtr fs, char* name, uint options, uint access, uint attributes,
        IntPtr sd, ulong allocation, IntPtr* context, FileInfo* info)
    {
        try
        {
            // On success the returned context object is pinned behind a new GCHandle. The driver
            // passes that handle back on every later call for this file until OnClose.
            int result = Owner(fs).Create(
                Text(name) ?? @"\", options, access, attributes, out object handle, out FileInfo given, out string? normalized);
            if (result != Success) return result;
            *context = GCHandle.ToIntPtr(GCHandle.Alloc(handle));
            *info = given;
            Normalize(info, normalized);
            return Success;
        }
        catch { return UnexpectedIoError; }
    }

    [UnmanagedCallersOnly]
    private static unsafe int OnOpen(
        IntPtr fs, char* name, uint options, uint access, IntPtr* context, FileInfo* info)
    {
        try
        {
            // The same handle and name handling as OnCreate, for an existing file.
            int result = Owner(fs).Open(
                Text(name) ?? @"\", options, access, out object handle, out FileInfo given, out string? normalized);
            if (result != Success) return result;
            *context = GCHandle.ToIntPtr(GCHandle.Alloc(handle));
            *info = given;
            Normalize(info, normalized);
            return Success;
        }
        catch { return UnexpectedIoError; }
    }

    [UnmanagedCallersOnly]
    private static unsafe int OnOverwrite(
        IntPtr fs, IntPtr context, uint attributes, byte replace, ulong allocation, FileInfo* info)
    {
        try
        {
            // The native byte flag becomes a bool: any nonzero value means the attributes replace
            // the old ones rather than merging with them.
            int result = Owner(fs).Overwrite(Context(context), attributes, replace != 0, out FileInfo given);
            if (result == Success) *info = given;
            return result;
        }
        catch { return UnexpectedIoError; }
    }

    /// <summary>
    /// Returns nothing to the driver, so any failure in Cleanup is swallowed.
    /// </summary>
    [UnmanagedCallersOnly]
    private static unsafe void OnCleanup(IntPtr fs, IntPtr context, char* name, uint flags)
    {
        try { Owner(fs).Cleanup(Context(context), Text(name), flags); }
        catch { }
    }

    /// <summary>
    /// The handle is freed in finally, even when Close throws, so each context handle is released
    /// exactly once. Any use of it afterwards is invalid.
    /// </summary>
    [UnmanagedCallersOnly]
    private static void OnClose(IntPtr fs, IntPtr context)
    {
        try
        {
            GCHandle handle = GCHandle.FromIntPtr(context);
            try { Owner(fs).Close(handle.Target!); }
            finally { handle.Free(); }
        }
        catch { }
    }

    [UnmanagedCallersOnly]
    private static unsafe int OnRead(IntPtr fs, IntPtr context, IntPtr buffer, ulong offset, uint length, uint* transferred)
    {
        try
        {
            // The byte count is written back even when the result is a failure status.
            int result = Owner(fs).Read(Context(context), buffer, offset, length, out uint read);
            *transferred = read;
            return result;
        }
        catch { return UnexpectedIoError; }
    }

    /// <summary>
    /// toEnd and constrained arrive as native bytes, and any nonzero value means true. FileInfo is
    /// copied back only on success.
    /// </summary>
    [UnmanagedCallersOnly]
    private static unsafe int OnWrite(
        IntPtr fs, IntPtr context, IntPtr buffer, ulong offset, uint length,
        byte toEnd, byte constrained, uint* transferred, FileInfo* info)
    {
        try
        {
            int result = Owner(fs).Write(
                Context(context), buffer, offset, length, toEnd != 0, constrained != 0,
                out uint written, out FileInfo given);
            *transferred = written;
            if (result == Success) *info = given;
            return result;
        }
        catch { return UnexpectedIoError; }
    }

    /// <summary>
    /// A zero context means a flush of the whole volume: the FileSystem receives null.
    /// </summary>
    [UnmanagedCallersOnly]
    private static unsafe int OnFlush(IntPtr fs, IntPtr context, FileInfo* info)
    {
        try
        {
            int result = Owner(fs).Flush(context == IntPtr.Zero ? null : Context(context), out FileInfo given);
            // FileInfo is written only for a real file, and only when the driver supplied
            // somewhere to put it.
            if (result == Success && info != null && context != IntPtr.Zero) *info = given;
            return result;
        }
        catch { return UnexpectedIoError; }
    }

    /// <summary>
    /// Each remaining setter follows one pattern: dereference the context, call the FileSystem, and
    /// copy FileInfo back only on Success.
    /// </summary>
    [UnmanagedCallersOnly]
    private static unsafe int OnGetFileInfo(IntPtr fs, IntPtr context, FileInfo* info)
    {
        try
        {
            int result = Owner(fs).GetFileInfo(Context(context), out FileInfo given);
            if (result == Success) *info = given;
            return result;
        }
        catch { return UnexpectedIoError; }
    }

    [UnmanagedCallersOnly]
    private static unsafe int OnSetBasicInfo(
        IntPtr fs, IntPtr context, uint attributes, ulong created, ulong accessed,
        ulong written, ulong changed, FileInfo* info)
    {
        try
        {
            int result = Owner(fs).SetBasicInfo(
                Context(context), attributes, created, accessed, written, changed, out FileInfo given);
            if (result == Success) *info = given;
            return result;
        }
        catch { return UnexpectedIoError; }
    }

    [UnmanagedCallersOnly]
    private static unsafe int OnSetFileSize(IntPtr fs, IntPtr context, ulong size, byte allocation, FileInfo* info)
    {
        try
        {
            int result = Owner(fs).SetFileSize(Context(context), size, allocation != 0, out FileInfo given);
            if (result == Success) *info = given;
            return result;
        }
        catch { return UnexpectedIoError; }
    }

    /// <summary>
    /// A null name is replaced with the root path, as in the name-based callbacks.
    /// </summary>
    [UnmanagedCallersOnly]
    private static unsafe int OnCanDelete(IntPtr fs, IntPtr context, char* name)
    {
        try { return Owner(fs).CanDelete(Context(context), Text(name) ?? @"\"); }
        catch { return UnexpectedIoError; }
    }

    /// <summary>
    /// Both names fall back to the root path when null, and replace arrives as a nonzero byte.
    /// </summary>
    [UnmanagedCallersOnly]
    private static unsafe int OnRename(IntPtr fs, IntPtr context, char* name, char* newName, byte replace)
    {
        try
        {
            return Owner(fs).Rename(Context(context), Text(name) ?? @"\", Text(newName) ?? @"\", replace != 0);
        }
        catch { return UnexpectedIoError; }
    }

    /// <summary>
    /// Per-file security requests get the same shared descriptor as OnGetSecurityByName.
    /// </summary>
    [UnmanagedCallersOnly]
    private static unsafe int OnGetSecurity(IntPtr fs, IntPtr context, IntPtr sd, nuint* size)
    {
        try { return CopySecurity(Owner(fs).Security, sd, size); }
        catch { return UnexpectedIoError; }
    }

    /// <summary>Changes to the security of the volume are accepted and ignored.</summary>
    [UnmanagedCallersOnly]
    private static int OnSetSecurity(IntPtr fs, IntPtr context, uint what, IntPtr descriptor) => Success;

    /// <summary>
    /// The pattern and marker pointers pass through unconverted, so the FileSystem reads them
    /// itself and fills the raw buffer.
    /// </summary>
    [UnmanagedCallersOnly]
    private static unsafe int OnReadDirectory(
        IntPtr fs, IntPtr context, char* pattern, char* marker, IntPtr buffer, uint length, uint* transferred)
    {
        try
        {
            int result = Owner(fs).ReadDirectory(Context(context), pattern, marker, buffer, length, out uint read);
            *transferred = read;
            return result;
        }
        catch { return UnexpectedIoError; }
    }

    /// <summary>The dispatcher has gone, and with it every handle still open.</summary>
    [UnmanagedCallersOnly]
    private static void OnDispatcherStopped(IntPtr fs, byte normally)
    {
        try { Owner(fs).DispatcherStopped(normally != 0); }
        catch { }
    }

    /// <summary>
    /// Converts SDDL text into self-relative descriptor bytes, revision 1. Invalid text throws with
    /// the Win32 error code.
    /// </summary>
    internal static byte[] SecurityFor(string sddl)
    {
        if (!ConvertStringSecurityDescriptorToSecurityDescriptorW(sddl, 1, out IntPtr descriptor, out uint size))
        {
            throw new InvalidOperationException($"security descriptor refused ({Marshal.GetLastWin32Error()})");
        }
        try
        {
            // The bytes are copied out before the native block is released.
            byte[] bytes = new byte[(int)size];
            Marshal.Copy(descriptor, bytes, 0, (int)size);
            return bytes;
        }
        finally
        {
            // The native API allocates the descriptor with LocalAlloc, so LocalFree releases it
            // whether or not the copy succeeds.
            LocalFree(descriptor);
        }
    }

    /// <summary>
    /// Builds a descriptor for the current user: owner and group are that user's SID. A protected
    /// DACL grants full file access only to that user and to SYSTEM, and inherits nothing.
    /// </summary>
    internal static byte[] UserOnlySecurity()
    {
        using var identity = WindowsIdentity.GetCurrent();
        string sid = identity.User!.Value;
        return SecurityFor($"O:{sid}G:{sid}D:P(A;;FA;;;{sid})(A;;FA;;;SY)");
    }

    internal sealed partial class Host : IDisposable
    {
        /// <summary>
        /// The managed file system this host serves.
        /// </summary>
        private readonly FileSystem _owner;
        private IntPtr _fileSystem;
        /// <summary>
        /// A GCHandle to this instance, kept as a field so it can be freed later.
        /// </summary>
        private GCHandle _self;
        /// <summary>
        /// Lock object for the native file system pointer and the dispatching state.
        /// </summary>
        private readonly object _gate = new();
        private IntPtr _interface;
        private bool _dispatching;

        public string MountPoint { get; private set; }
        public bool Unguarded { get; private set; }

        public Host(FileSystem owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Copies at most `most` chars and always adds a terminator at index length. The target
        /// must therefore hold most + 1 chars.
        /// </summary>
        private static unsafe void Copy(string text, char* into, int most)
        {
            int length = Math.Min(text.Length, most);
            for (int i = 0; i < length; i++) into[i] = text[i];
            into[length] = '\0';
        }

        /// <summary>
        /// Rounds up to a multiple of 8 by adding 7 and clearing the low three bits: 13 becomes 16,
        /// and 16 stays 16.
        /// </summary>
        private static int Align8(int n) => (n + 7) & ~7;
    }

    /// <summary>What WinFsp asks the rest of the program, one call at a time.</summary>
    internal abstract class FileSystem
    {
        /// <summary>
        /// One descriptor serves every file and every security query.
        /// </summary>
        public abstract byte[] Security { get; }

        /// <summary>
        /// Each member returns an NTSTATUS value, with Success meaning its out values are valid.
        /// </summary>
        public abstract int GetVolumeInfo(out ulong total, out ulong free, out string label);
        public abstract int GetAttributes(string path, out uint attributes);

        /// <summary>
        /// The context object returned here is what every later per-file call receives, until
        /// Close.
        /// </summary>
        public abstract int Create(
            string path, uint createOptions, uint grantedAccess, uint attributes,
            out object context, out FileInfo info, out string? normalized);

        public abstract int Open(
            string path, uint createOptions, uint grantedAccess,
            out object context, out FileInfo info, out string? normalized);

        public abstract int Overwrite(object context, uint attributes, bool replaceAttributes, out FileInfo info);
        public abstract void Cleanup(object context, string? path, uint flags);
        public abstract void Close(object context);

        public abstract int Read(object context, IntPtr buffer, ulong offset, uint length, out uint transferred);

        public abstract int Write(
            object context, IntPtr buffer, ulong offset, uint length, bool toEnd, bool constrained,
            out uint transferred, out FileInfo info);

        /// <summary>
        /// A null context asks for the whole volume to be flushed, and its FileInfo is then
        /// ignored.
        /// </summary>
        public abstract int Flush(object? context, out FileInfo info);
        public abstract int GetFileInfo(object context, out FileInfo info);

        public abstract int SetBasicInfo(
            object context, uint attributes, ulong created, ulong accessed,
            ulong written, ulong changed, out FileInfo info);

        public abstract int SetFileSize(object context, ulong size, bool allocation, out FileInfo info);
        public abstract int CanDelete(object context, string path);
        public abstract int Rename(object context, string path, string newPath, bool replace);
        /// <summary>
        /// Receives the native pattern and marker pointers unchanged, and must itself fill the
        /// buffer with directory entries.
        /// </summary>
        public abstract unsafe int ReadDirectory(
            object context, char* pattern, char* marker, IntPtr buffer, uint length, out uint transferred);

        /// <summary>The dispatcher has gone; the handles will not come back.</summary>
        public virtual void DispatcherStopped(bool normally)
        {
        }
    }
}

/// <summary>Fetching WinFsp when it is missing and running its installer.</summary>
internal static class WinFspSetup
{
    /// <summary>
    /// Tied to the version WinFsp declares, so the temp file name and the download agree.
    /// </summary>
    internal const string Version = WinFsp.BundledVersion;
    internal const string Url = "https://github.com/winfsp/winfsp/releases/download/v2.1/winfsp-2.1.25156.msi";
    internal const string Sha256 = "073A70E00F77423E34BED98B86E600DEF93393BA5822204FAC57A29324DB9F7A";

    internal const string Credit =
        "WinFsp - Windows File System Proxy, Copyright (C) Dana Whitfield. https://github.com/winfsp/winfsp";

    /// <returns>null when it is installed now; a plain reason otherwise.</returns>
    public static async Task<string?> InstallAsync(Action<string>? log, CancellationToken token)
    {
        // Returns null at once when WinFsp is already present, before anything is downloaded.
        if (WinFsp.Installed) return null;
        // The fixed name in the temp folder is overwritten by each attempt and deleted in finally.
        string path = Path.Combine(Path.GetTempPath(), "ExplorerNative-winfsp-" + Version + ".msi");
        try
        {
            // The client's timeout raises TaskCanceledException without the caller's token being
            // cancelled. That case falls to the general catch below rather than being rethrown.
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("ExplorerNative");
                byte[] bytes = await http.GetByteArrayAsync(Url, token).ConfigureAwait(false);
                // The whole download is hashed in memory before anything touches disk. A mismatch
                // returns a reason, and the file is never written.
                string digest = Convert.ToHexString(SHA256.HashData(bytes));
                if (!digest.Equals(Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    log?.Invoke("WinFsp download fingerprint " + digest + " does not match");
                    return "the download was not the WinFsp installer it should have been";
                }
                await File.WriteAllBytesAsync(path, bytes, token).ConfigureAwait(false);
            }

            int code;
            try
            {
                // The runas verb asks for elevation and needs UseShellExecute. /passive shows
                // progress without questions, and /norestart suppresses any reboot.
                var start = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
                    WorkingDirectory = Environment.SystemDirectory,
                    Arguments = "/i \"" + path + "\" /passive /norestart",
                    UseShellExecute = true,
                    Verb = "runas",
                };
                using var process = System.Diagnostics.Process.Start(start);
                if (process is null) return "the installer did not start";
                // Cancelling the token stops only this wait; the exception goes to the outer
                // filter and is rethrown.
                await process.WaitForExitAsync(token).ConfigureAwait(false);
                code = process.ExitCode;
            }
            catch (System.ComponentModel.Win32Exception error) when (error.NativeErrorCode == 1223)
            {
                // Native error 1223 arrives here when the elevation request is turned down.
                return "Windows was not given permission to install it";
            }

            log?.Invoke("WinFsp installer finished with " + code);
            if (code == 1602) return "the installer was cancelled";
            // 0 and 3010 are both accepted as successful installs. Any other code besides 1602 is
            // reported with its number.
            if (code is not (0 or 3010)) return "the installer stopped with code " + code;
            // The exit code alone is not trusted: the DLL has to be found on disk as well.
            return WinFsp.Installed ? null : "the installer finished, but WinFsp is still not there";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only cancellation the caller asked for propagates. Every other failure becomes a
            // returned reason string.
            throw;
        }
        catch (Exception error)
        {
            log?.Invoke("WinFsp install: " + error.Message);
            return GoogleNet.Reason(error);
        }
        finally
        {
            // Runs on every exit from the try, including the early returns. Deleting a file that
            // was never written does not throw, and any other error here is ignored.
            try { File.Delete(path); } catch { }
        }
    }
}
