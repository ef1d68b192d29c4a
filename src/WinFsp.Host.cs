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

    internal sealed partial class Host
    {
        /// <summary>Stops the dispatcher, takes the letter away and lets the file system go.</summary>
        public void Dispose() => throw new NotImplementedException("Google Drive");
    }
}
