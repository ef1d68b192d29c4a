using System.Runtime.InteropServices;
using System.Text;

namespace ExplorerNative;

/// <summary>Text and files on the Windows clipboard, as other programs put and take them.</summary>
/// <remarks>Raw user32 calls rather than Windows Forms' clipboard, which is built on OLE and can
/// fail where these do not.</remarks>
internal static class ClipboardInterop
{
    private const uint CF_UNICODETEXT = 13;
    private const uint CF_HDROP = 15;
    private const uint GMEM_MOVEABLE = 0x0002;
    private const uint GMEM_ZEROINIT = 0x0040;
    private const int DROPEFFECT_COPY = 1;
    private const int DROPEFFECT_MOVE = 2;

    // Another program may hold the clipboard for a moment; it is asked again this many times.
    private const int Attempts = 10;
    private const int AttemptPauseMs = 30;

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenClipboard(nint owner);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetClipboardData(uint format, nint memory);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint GetClipboardData(uint format);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsClipboardFormatAvailable(uint format);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint RegisterClipboardFormatW(string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalLock(nint memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalUnlock(nint memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalFree(nint memory);

    [DllImport("kernel32.dll")]
    private static extern nuint GlobalSize(nint memory);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint DragQueryFileW(nint drop, uint index, StringBuilder? file, uint size);

    private static readonly uint PreferredDropEffect = RegisterClipboardFormatW("Preferred DropEffect");

    /// <summary>Puts text on the clipboard; false when another program holds it.</summary>
    public static bool SetText(string text)
    {
        var bytes = Encoding.Unicode.GetBytes(text + "\0");
        return Put([(CF_UNICODETEXT, bytes)]);
    }

    /// <summary>Puts files on the clipboard, marked as cut when <paramref name="move"/>; false
    /// when another program holds it.</summary>
    public static bool SetFiles(string[] paths, bool move)
    {
        // DROPFILES: where the names start, a point, whether it is in the non-client area, and
        // whether the names are wide; then each name ending in a nul, and one more nul at the end.
        const int header = 20;
        var names = Encoding.Unicode.GetBytes(string.Concat(paths.Select(p => p + "\0")) + "\0");
        var drop = new byte[header + names.Length];
        BitConverter.GetBytes(header).CopyTo(drop, 0);
        BitConverter.GetBytes(1).CopyTo(drop, 16);
        names.CopyTo(drop, header);
        var effect = BitConverter.GetBytes(move ? DROPEFFECT_MOVE : DROPEFFECT_COPY);
        return Put([(CF_HDROP, drop), (PreferredDropEffect, effect)]);
    }

    /// <summary>The files on the clipboard and whether they were cut; false when there are none.</summary>
    public static bool TryGetFiles(out string[] paths, out bool isCut)
    {
        paths = [];
        isCut = false;
        if (!IsClipboardFormatAvailable(CF_HDROP)) return false;
        if (!Open()) return false;
        try
        {
            var drop = GetClipboardData(CF_HDROP);
            if (drop == 0) return false;
            var count = DragQueryFileW(drop, 0xFFFFFFFF, null, 0);
            var found = new List<string>((int)count);
            for (uint i = 0; i < count; i++)
            {
                var length = DragQueryFileW(drop, i, null, 0);
                var name = new StringBuilder((int)length + 1);
                if (DragQueryFileW(drop, i, name, length + 1) > 0) found.Add(name.ToString());
            }
            paths = found.ToArray();
            isCut = (ReadEffect() & DROPEFFECT_MOVE) != 0;
            return paths.Length > 0;
        }
        finally
        {
            CloseClipboard();
        }
    }

    /// <summary>Empties the clipboard if it still holds these files, after a cut was pasted.</summary>
    public static void ClearIfStillOurs(string[] paths)
    {
        if (!TryGetFiles(out var held, out _)) return;
        if (!held.SequenceEqual(paths, StringComparer.OrdinalIgnoreCase)) return;
        if (!Open()) return;
        try { EmptyClipboard(); }
        finally { CloseClipboard(); }
    }

    // The drop effect another program set, or 0; read while the clipboard is open.
    private static int ReadEffect()
    {
        var memory = GetClipboardData(PreferredDropEffect);
        if (memory == 0 || GlobalSize(memory) < 4) return 0;
        var locked = GlobalLock(memory);
        if (locked == 0) return 0;
        try { return Marshal.ReadInt32(locked); }
        finally { GlobalUnlock(memory); }
    }

    // Replaces what the clipboard holds with these formats, all or none.
    private static bool Put(IReadOnlyList<(uint Format, byte[] Bytes)> formats)
    {
        if (!Open()) return false;
        try
        {
            if (!EmptyClipboard()) return false;
            foreach (var (format, bytes) in formats)
            {
                var memory = GlobalAlloc(GMEM_MOVEABLE | GMEM_ZEROINIT, (nuint)bytes.Length);
                if (memory == 0) return false;
                var locked = GlobalLock(memory);
                if (locked == 0) { GlobalFree(memory); return false; }
                Marshal.Copy(bytes, 0, locked, bytes.Length);
                GlobalUnlock(memory);
                // Once set, the memory belongs to the clipboard; only a refusal leaves it ours to free.
                if (SetClipboardData(format, memory) == 0) { GlobalFree(memory); return false; }
            }
            return true;
        }
        finally
        {
            CloseClipboard();
        }
    }

    // The clipboard is opened for a hidden window of this class's own: without an owner Windows
    // may refuse the data, and this way no caller has to hand in a form.
    private static bool Open()
    {
        _owner ??= new NativeWindow();
        if (_owner.Handle == 0) _owner.CreateHandle(new CreateParams { Parent = HWND_MESSAGE });
        for (var i = 0; i < Attempts; i++)
        {
            if (OpenClipboard(_owner.Handle)) return true;
            Thread.Sleep(AttemptPauseMs);
        }
        return false;
    }

    private static readonly nint HWND_MESSAGE = -3;

    // One owner window for each thread that uses the clipboard, since a window belongs to the
    // thread that made it.
    [ThreadStatic] private static NativeWindow? _owner;
}
