using System.Runtime.InteropServices;

namespace ExplorerNative;

/// <summary>Sends items to the Recycle Bin through the shell, or deletes them for good.</summary>
internal static class ShellDelete
{
    /// <summary>How a batch went as a whole.</summary>
    /// <param name="Declined">The shell would only delete the batch permanently, and that was refused.</param>
    public readonly record struct BatchOutcome(bool Declined);

    private const uint FO_DELETE = 3;
    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOERRORUI = 0x0400;
    private const ushort FOF_WANTNUKEWARNING = 0x4000;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCTW
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref SHFILEOPSTRUCTW operation);

    /// <summary>Recycles one item; false when it could only have been deleted permanently,
    /// which is then not done.</summary>
    public static bool Recycle(string path, nint owner)
    {
        var (result, aborted) = Run([path], owner,
            FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_WANTNUKEWARNING);
        if (aborted) return false;
        if (result != 0) throw new IOException(Describe(result));
        return !File.Exists(path) && !Directory.Exists(path);
    }

    /// <summary>Recycles the paths in one shell call; the caller checks what is gone.</summary>
    public static BatchOutcome RecycleMany(IReadOnlyList<string> paths, nint owner)
    {
        if (paths.Count == 0) return new BatchOutcome(false);
        // With the warning asked for, the shell says when something is too big for the Recycle
        // Bin and offers to delete it for good; a No aborts the batch.
        var (_, aborted) = Run(paths, owner,
            FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_WANTNUKEWARNING);
        return new BatchOutcome(aborted);
    }

    /// <summary>Deletes a file or a folder with everything in it, not to the Recycle Bin. A name
    /// ending in a dot or a space is deleted as written. Throws on failure.</summary>
    public static void DeletePermanently(string path)
    {
        var exact = NameRules.ExactPath(path);
        if (Directory.Exists(exact))
        {
            // Read-only files inside would stop the delete, so they are made writable first.
            foreach (var file in Directory.EnumerateFiles(exact, "*", new EnumerationOptions
                         { RecurseSubdirectories = true, AttributesToSkip = 0, IgnoreInaccessible = true }))
            {
                var attributes = File.GetAttributes(file);
                if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
            }
            Directory.Delete(exact, recursive: true);
            return;
        }
        if (!File.Exists(exact)) throw new FileNotFoundException("It is no longer there", path);
        var own = File.GetAttributes(exact);
        if ((own & FileAttributes.ReadOnly) != 0) File.SetAttributes(exact, own & ~FileAttributes.ReadOnly);
        File.Delete(exact);
    }

    /// <summary>Recycles without any window; null when recycled, otherwise why not.</summary>
    public static string? RecycleWithoutUi(string path)
    {
        try
        {
            var (result, aborted) = Run([path], 0,
                FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI);
            if (aborted) return "the Recycle Bin would not take it";
            if (result != 0) return Describe(result);
            return File.Exists(path) || Directory.Exists(path) ? "it is still there" : null;
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    private static (int Result, bool Aborted) Run(IReadOnlyList<string> paths, nint owner, ushort flags)
    {
        var operation = new SHFILEOPSTRUCTW
        {
            hwnd = owner,
            wFunc = FO_DELETE,
            // Each path ends in a nul and the list in one more; the marshaller adds the last.
            pFrom = string.Concat(paths.Select(p => p + "\0")),
            fFlags = flags,
        };
        var result = SHFileOperationW(ref operation);
        return (result, operation.fAnyOperationsAborted);
    }

    private static string Describe(int result) => result switch
    {
        0x02 or 0x7C => "it is no longer there",
        0x05 => "access was denied",
        0x20 => "another program is using it",
        0x78 => "access was denied",
        0x4C7 => "the delete was cancelled",
        _ => $"Windows could not delete it (error {result})",
    };
}
