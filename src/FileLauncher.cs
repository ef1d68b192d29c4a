using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ExplorerNative;

/// <summary>Opens files in the program Windows has for them.</summary>
internal static class FileLauncher
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHELLEXECUTEINFOW
    {
        public int cbSize;
        public uint fMask;
        public nint hwnd;
        public string? lpVerb;
        public string lpFile;
        public string? lpParameters;
        public string? lpDirectory;
        public int nShow;
        public nint hInstApp;
        public nint lpIDList;
        public string? lpClass;
        public nint hkeyClass;
        public uint dwHotKey;
        public nint hIconOrMonitor;
        public nint hProcess;
    }

    private const uint SEE_MASK_FLAG_NO_UI = 0x400;
    private const int SW_SHOWNORMAL = 1;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ShellExecuteExW(ref SHELLEXECUTEINFOW info);

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int AssocQueryStringW(int flags, int str, string assoc, string? extra, char[]? output, ref uint size);

    private const int ASSOCSTR_EXECUTABLE = 2;

    /// <summary>Opens the file; throws when Windows cannot.</summary>
    public static void Open(string path)
    {
        var info = new SHELLEXECUTEINFOW
        {
            cbSize = Marshal.SizeOf<SHELLEXECUTEINFOW>(),
            fMask = SEE_MASK_FLAG_NO_UI,
            lpVerb = "open",
            lpFile = path,
            lpDirectory = Path.GetDirectoryName(path),
            nShow = SW_SHOWNORMAL,
        };
        if (!ShellExecuteExW(ref info)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>Looks up the program for an extension ahead of time, so the first open of such a
    /// file is not slowed by the lookup.</summary>
    public static void Prewarm(string extension)
    {
        uint size = 0;
        try { AssocQueryStringW(0, ASSOCSTR_EXECUTABLE, extension, null, null, ref size); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
    }
}
