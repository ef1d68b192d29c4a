/*
 * Writes Windows shortcut files. NameFor builds the default file name for a shortcut to a path.
 * CreateAsync runs Create on a dedicated single-threaded-apartment thread and returns a Task that
 * completes, or faults with the same exception, when Create ends. Create drives the shell's link
 * object through IShellLinkW: it sets the target and the target's containing folder as working
 * directory, then saves through IPersistFile.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ExplorerNative;

/// <summary>Windows shortcuts (.lnk files).</summary>
internal static class ShellLink
{
    /// <summary>
    /// The shell's link class; `new CShellLink()` creates the COM object, which is then used only
    /// through the interfaces it is cast to.
    /// </summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class CShellLink
    {
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        /// <summary>
        /// COM calls go by slot position in the vtable, so these members must stay in this exact
        /// order; reordering or dropping one would send every later call to the wrong method.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder file, int size, nint data, uint flags);
        void GetIDList(out nint list);
        void SetIDList(nint list);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder name, int size);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder dir, int size);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder args, int size);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int show);
        void SetShowCmd(int show);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder path, int size, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(nint hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    /// <summary>The name a new shortcut to the target gets, before any number is added.</summary>
    public static string NameFor(string target)
    {
        // Trailing separators are trimmed first, so a folder given as "C:\Docs\" names the
        // shortcut "Docs" rather than nothing.
        var name = Path.GetFileName(target.TrimEnd('\\', '/'));
        // A drive root has no name of its own, so its letter stands in.
        if (string.IsNullOrEmpty(name)) name = target.TrimEnd('\\', '/', ':');
        // For "C:\" the name is empty, and trimming '\', '/' and ':' leaves "C", giving "C -
        // Shortcut.lnk"; "C:\Docs" gives "Docs - Shortcut.lnk".
        return name + " - Shortcut.lnk";
    }

    /// <summary>Writes a shortcut to the target at linkPath.</summary>
    public static Task CreateAsync(string target, string linkPath)
    {
        // The shell's objects want a single-threaded apartment, which no pool thread is.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Every exception is caught into the task, so a failure reaches the awaiting caller
        // instead of ending this thread unhandled.
        var thread = new Thread(() =>
        {
            try
            {
                Create(target, linkPath);
                done.SetResult();
            }
            catch (Exception e)
            {
                done.SetException(e);
            }
        })
        { IsBackground = true, Name = "Shortcut" };
        // Must be set before Start; the apartment of a running thread cannot be changed.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    private static void Create(string target, string linkPath)
    {
        var link = (IShellLinkW)new CShellLink();
        try
        {
            link.SetPath(target);
            // For a folder target the trimmed path yields its parent; for a drive root this comes
            // back empty or null, and no working directory is set.
            var folder = Path.GetDirectoryName(target.TrimEnd('\\', '/'));
            if (!string.IsNullOrEmpty(folder)) link.SetWorkingDirectory(folder);
            ((IPersistFile)link).Save(linkPath, true);
        }
        finally
        {
            // Releases the runtime's reference now, while still on the STA thread, rather than
            // leaving it to finalization.
            Marshal.ReleaseComObject(link);
        }
    }
}
