using System.Runtime.InteropServices;

namespace ExplorerNative;

internal static partial class WinFsp
{
    /// <summary>
    /// The NTSTATUS for a Windows error code. The common ones get their own status; the rest are
    /// carried in the Win32 facility, which Windows turns back into the same code.
    /// </summary>
    internal static int FromWin32(int error) => error switch
    {
        0 => Success,
        2 => ObjectNameNotFound,        // ERROR_FILE_NOT_FOUND
        3 => ObjectPathNotFound,        // ERROR_PATH_NOT_FOUND
        5 => AccessDenied,              // ERROR_ACCESS_DENIED
        8 or 14 => InsufficientResources, // ERROR_NOT_ENOUGH_MEMORY, ERROR_OUTOFMEMORY
        19 => MediaWriteProtected,      // ERROR_WRITE_PROTECT
        38 => EndOfFile,                // ERROR_HANDLE_EOF
        39 or 112 => DiskFull,          // ERROR_HANDLE_DISK_FULL, ERROR_DISK_FULL
        80 or 183 => ObjectNameCollision, // ERROR_FILE_EXISTS, ERROR_ALREADY_EXISTS
        87 => InvalidParameter,         // ERROR_INVALID_PARAMETER
        123 => ObjectNameInvalid,       // ERROR_INVALID_NAME
        145 => DirectoryNotEmpty,       // ERROR_DIR_NOT_EMPTY
        267 => NotADirectory,           // ERROR_DIRECTORY
        1231 => NetworkUnreachable,     // ERROR_NETWORK_UNREACHABLE
        // FACILITY_NTWIN32 (7) with error severity.
        _ => unchecked((int)0xC0070000) | (error & 0xffff),
    };

    /// <summary>FSP_FILE_SYSTEM_INTERFACE is 64 pointers: 33 operations, then reserved slots.</summary>
    private const int InterfaceSlots = 64;

    /// <summary>Loads WinFsp's library once; null when it is loaded, else why it is not.</summary>
    private static string? Load()
    {
        lock (LoadGate)
        {
            if (_library != IntPtr.Zero) return null;
            if (_loadProblem is not null) return _loadProblem;
            if (DllPath() is not { } dll) return "WinFsp is not installed";
            if (!NativeLibrary.TryLoad(dll, out _library))
                return _loadProblem = "WinFsp's library could not be loaded";
            return null;
        }
    }

    private static IntPtr Export(string name) => NativeLibrary.GetExport(_library, name);

    [UnmanagedCallersOnly]
    private static unsafe int OnGetVolumeInfo(IntPtr fs, VolumeInfo* info)
    {
        try
        {
            int result = Owner(fs).GetVolumeInfo(out ulong total, out ulong free, out string label);
            if (result != Success) return result;
            info->TotalSize = total;
            info->FreeSize = free;
            int length = Math.Min(label.Length, 32);
            for (int i = 0; i < length; i++) info->VolumeLabel[i] = label[i];
            info->VolumeLabelLength = (ushort)(length * 2);
            return Success;
        }
        catch { return UnexpectedIoError; }
    }

    internal sealed partial class Host
    {
        /// <summary>
        /// Makes the file system and shows it on the mount point, such as "G:". Null when it
        /// shows; else why not. The mount point is guarded so that only this account sees it,
        /// unless Windows refuses that (then Unguarded is true).
        /// </summary>
        public unsafe string? Mount(string mountPoint, string name)
        {
            lock (_gate)
            {
                if (Load() is { } problem) return problem;
                var parameters = new VolumeParams
                {
                    Version = (ushort)sizeof(VolumeParams),
                    SectorSize = 4096,
                    SectorsPerAllocationUnit = 1,
                    MaxComponentLength = 255,
                    VolumeCreationTime = (ulong)DateTime.UtcNow.ToFileTimeUtc(),
                    VolumeSerialNumber = (uint)Environment.TickCount,
                    FileInfoTimeout = 1000,
                    Flags = CasePreservedNames | UnicodeOnDisk | PersistentAcls | PostCleanupWhenModifiedOnly
                        | FlushAndPurgeOnCleanup | UmFileContextIsUserContext2,
                };
                Copy(name.Replace(" ", ""), parameters.FileSystemName, 15);

                _interface = Marshal.AllocHGlobal(InterfaceSlots * IntPtr.Size);
                new Span<byte>((void*)_interface, InterfaceSlots * IntPtr.Size).Clear();
                var slots = (IntPtr*)_interface;
                slots[0] = (IntPtr)(delegate* unmanaged<IntPtr, VolumeInfo*, int>)&OnGetVolumeInfo;
                slots[2] = (IntPtr)(delegate* unmanaged<IntPtr, char*, uint*, IntPtr, nuint*, int>)&OnGetSecurityByName;
                slots[3] = (IntPtr)(delegate* unmanaged<IntPtr, char*, uint, uint, uint, IntPtr, ulong, IntPtr*, FileInfo*, int>)&OnCreate;
                slots[4] = (IntPtr)(delegate* unmanaged<IntPtr, char*, uint, uint, IntPtr*, FileInfo*, int>)&OnOpen;
                slots[5] = (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, uint, byte, ulong, FileInfo*, int>)&OnOverwrite;
                slots[6] = (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, char*, uint, void>)&OnCleanup;
                slots[7] = (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, void>)&OnClose;
                slots[8] = (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, IntPtr, ulong, uint, uint*, int>)&OnRead;
                slots[9] = (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, IntPtr, ulong, uint, byte, byte, uint*, FileInfo*, int>)&OnWrite;
                slots[10] = (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, FileInfo*, int>)&OnFlush;
                slots[11] = (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, FileInfo*, int>)&OnGetFileInfo;
                slots[12] = (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, uint, ulong, ulong, ulong, ulong, FileInfo*, int>)&OnSetBasicInfo;
                slots[13] = (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, ulong, byte, FileInfo*, int>)&OnSetFileSize;
                slots[14] = (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, char*, int>)&OnCanDelete;
                slots[15] = (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, char*, char*, byte, int>)&OnRename;
                slots[16] = (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, IntPtr, nuint*, int>)&OnGetSecurity;
                slots[17] = (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, uint, IntPtr, int>)&OnSetSecurity;
                slots[18] = (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, char*, char*, IntPtr, uint, uint*, int>)&OnReadDirectory;
                slots[32] = (IntPtr)(delegate* unmanaged<IntPtr, byte, void>)&OnDispatcherStopped;

                var create = (delegate* unmanaged<char*, VolumeParams*, IntPtr, IntPtr*, int>)Export("FspFileSystemCreate");
                IntPtr fs;
                int status;
                fixed (char* device = "WinFsp.Disk")
                    status = create(device, &parameters, _interface, &fs);
                if (status != Success) return $"WinFsp would not make the drive (0x{status:X8})";
                _fileSystem = fs;
                // Every callback finds this object's file system through the handle in UserContext.
                _self = GCHandle.Alloc(_owner);
                *(IntPtr*)((byte*)fs + UserContextOffset) = GCHandle.ToIntPtr(_self);

                status = SetMountPoint(mountPoint, guarded: true);
                if (status != Success)
                {
                    status = SetMountPoint(mountPoint, guarded: false);
                    Unguarded = status == Success;
                }
                if (status != Success) return $"the letter could not be taken (0x{status:X8})";
                MountPoint = mountPoint;

                var start = (delegate* unmanaged<IntPtr, uint, int>)Export("FspFileSystemStartDispatcher");
                status = start(fs, 0);
                if (status != Success) return $"WinFsp would not start answering for it (0x{status:X8})";
                _dispatching = true;
                return null;
            }
        }

        private unsafe int SetMountPoint(string mountPoint, bool guarded)
        {
            fixed (char* point = mountPoint)
            {
                if (!guarded)
                    return ((delegate* unmanaged<IntPtr, char*, int>)Export("FspFileSystemSetMountPoint"))(_fileSystem, point);
                byte[] security;
                try { security = _owner.Security; }
                catch { return Unsuccessful; }
                fixed (byte* descriptor = security)
                    return ((delegate* unmanaged<IntPtr, char*, byte*, int>)Export("FspFileSystemSetMountPointEx"))(_fileSystem, point, descriptor);
            }
        }

        /// <summary>
        /// Tells Windows that something under the file system changed, so windows showing it
        /// look again. path is inside the volume, such as "\Folder".
        /// </summary>
        public unsafe void Notify(uint filter, uint action, string path)
        {
            lock (_gate)
            {
                if (_fileSystem == IntPtr.Zero || !_dispatching) return;
                int size = NotifyInfoHeader + path.Length * 2;
                byte* info = stackalloc byte[Align8(size)];
                *(ushort*)info = (ushort)size;
                *(uint*)(info + 4) = filter;
                *(uint*)(info + 8) = action;
                char* name = (char*)(info + NotifyInfoHeader);
                for (int i = 0; i < path.Length; i++) name[i] = path[i];
                var begin = (delegate* unmanaged<IntPtr, uint, int>)Export("FspFileSystemNotifyBegin");
                var notify = (delegate* unmanaged<IntPtr, byte*, nuint, int>)Export("FspFileSystemNotify");
                var end = (delegate* unmanaged<IntPtr, int>)Export("FspFileSystemNotifyEnd");
                // A rename or a delete in progress makes Windows say "not now": the notice is dropped.
                if (begin(_fileSystem, 1000) != Success) return;
                try { notify(_fileSystem, info, (nuint)size); }
                finally { end(_fileSystem); }
            }
        }

        /// <summary>
        /// Adds one directory entry to a ReadDirectory buffer; false when it does not fit, and the
        /// driver then asks again from the last name that did.
        /// </summary>
        public static unsafe bool AddDirInfo(string name, in FileInfo info, IntPtr buffer, uint length, ref uint used)
        {
            int size = DirInfoHeader + name.Length * 2;
            if (used + (uint)Align8(size) > length) return false;
            byte* entry = (byte*)buffer + used;
            new Span<byte>(entry, DirInfoHeader).Clear();
            *(ushort*)entry = (ushort)size;
            *(FileInfo*)(entry + 8) = info;
            char* text = (char*)(entry + DirInfoHeader);
            for (int i = 0; i < name.Length; i++) text[i] = name[i];
            used += (uint)Align8(size);
            return true;
        }

        /// <summary>Marks the end of the entries, when there is room for the mark.</summary>
        public static unsafe void EndDirInfo(IntPtr buffer, uint length, uint used)
        {
            if (used + sizeof(ushort) <= length) *(ushort*)((byte*)buffer + used) = 0;
        }

        /// <summary>Stops the dispatcher, takes the letter away and lets the file system go.</summary>
        public unsafe void Dispose()
        {
            lock (_gate)
            {
                if (_fileSystem != IntPtr.Zero)
                {
                    if (_dispatching)
                        ((delegate* unmanaged<IntPtr, void>)Export("FspFileSystemStopDispatcher"))(_fileSystem);
                    _dispatching = false;
                    // Deleting the file system also takes its mount point away.
                    ((delegate* unmanaged<IntPtr, void>)Export("FspFileSystemDelete"))(_fileSystem);
                    _fileSystem = IntPtr.Zero;
                }
                if (_self.IsAllocated) _self.Free();
                if (_interface != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(_interface);
                    _interface = IntPtr.Zero;
                }
                MountPoint = "";
            }
        }
    }
}
