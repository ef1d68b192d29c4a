using System.Runtime.InteropServices;

namespace ExplorerNative;

/// <summary>What is said about a file when it gets the focus.</summary>
internal static class FileDetails
{
    private const uint SHGFI_TYPENAME = 0x400;
    private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFOW
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfoW(string path, uint attributes, ref SHFILEINFOW info, uint size, uint flags);

    /// <summary>A line about the file, such as its kind; null when there is nothing to say.</summary>
    public static string? Describe(string path, string? audioExtensions)
    {
        var extension = Path.GetExtension(path);
        // The kind is asked by name alone, so a file on a slow disk is not opened for it.
        var info = new SHFILEINFOW();
        var kind = SHGetFileInfoW(extension.Length > 0 ? extension : path, FILE_ATTRIBUTE_NORMAL, ref info,
            (uint)Marshal.SizeOf<SHFILEINFOW>(), SHGFI_TYPENAME | SHGFI_USEFILEATTRIBUTES) != 0
            ? info.szTypeName?.Trim()
            : null;
        // Audio this program may not be able to play says so, since Enter would otherwise fail
        // without a reason.
        var advice = AudioFiles.IsAudio(path, audioExtensions ?? "") ? AudioFiles.AdviceFor(extension).Trim() : "";
        if (string.IsNullOrEmpty(kind)) return advice.Length > 0 ? advice : null;
        return advice.Length > 0 ? kind + ". " + advice : kind;
    }
}
