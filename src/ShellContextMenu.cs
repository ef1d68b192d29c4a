/*
 * Shows the Windows menu for items of one folder and runs the chosen command, and opens an item's
 * Windows properties sheet. Show checks names and folders, turns the paths into shell item lists
 * on a worker within a time limit, and binds to the first item's parent folder. It then gets an
 * IContextMenu for the items' last IDs, fills a popup menu with it and tracks it while a MenuRelay
 * passes the owner's menu messages to the shell. ShowPropertiesAsync does the same binding on its
 * own STA thread, invokes the properties verb and pumps messages until that thread has no visible
 * window. Menus, COM objects and item lists are released in finally blocks.
 */
using System.Runtime.InteropServices;

namespace ExplorerNative;

/// <summary>The Windows menu for items, and their Windows properties sheet.</summary>
internal static class ShellContextMenu
{
    /// <summary>How showing the Windows menu went.</summary>
    public enum MenuOutcome
    {
        /// <summary>A command was chosen and run.</summary>
        Shown,
        /// <summary>The menu was closed without a choice.</summary>
        Dismissed,
        /// <summary>Windows took longer than allowed to build the menu.</summary>
        TooSlow,
        /// <summary>The items are in more than one folder.</summary>
        MixedFolders,
        /// <summary>A name ends in a dot or a space, which Windows would read as another name.</summary>
        AwkwardName,
        /// <summary>Windows gave no menu.</summary>
        Failed
    }

    private const uint CMF_NORMAL = 0x0;
    private const uint CMF_EXPLORE = 0x4;
    private const uint CMIC_MASK_UNICODE = 0x4000;
    private const uint CMIC_MASK_PTINVOKE = 0x20000000;
    private const uint TPM_RETURNCMD = 0x0100;
    private const uint TPM_RIGHTBUTTON = 0x0002;
    private const int SW_SHOWNORMAL = 1;
    /// <summary>
    /// Command IDs start at 1 so that the 0 TrackPopupMenuEx returns on dismissal cannot be a real
    /// command. The shell numbers its commands from this value, so a chosen ID of 5 is invoked as
    /// offset 4.
    /// </summary>
    private const uint FirstCommand = 1;
    private const uint LastCommand = 0x7FFF;

    private const int WM_DRAWITEM = 0x002B;
    private const int WM_MEASUREITEM = 0x002C;
    private const int WM_INITMENUPOPUP = 0x0117;
    private const int WM_MENUCHAR = 0x0120;

    /// <summary>
    /// A ComImport interface's slots come only from its own declarations, in order, so each of
    /// these interfaces repeats the earlier methods rather than inheriting them.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214E6-0000-0000-C000-000000000046")]
    private interface IShellFolder
    {
        [PreserveSig] int ParseDisplayName(nint hwnd, nint bindContext, [MarshalAs(UnmanagedType.LPWStr)] string name, out uint eaten, out nint pidl, ref uint attributes);
        [PreserveSig] int EnumObjects(nint hwnd, int flags, out nint enumerator);
        [PreserveSig] int BindToObject(nint pidl, nint bindContext, ref Guid riid, out nint result);
        [PreserveSig] int BindToStorage(nint pidl, nint bindContext, ref Guid riid, out nint result);
        [PreserveSig] int CompareIDs(nint lParam, nint pidl1, nint pidl2);
        [PreserveSig] int CreateViewObject(nint hwnd, ref Guid riid, out nint result);
        [PreserveSig] int GetAttributesOf(uint count, [MarshalAs(UnmanagedType.LPArray)] nint[] pidls, ref uint attributes);
        [PreserveSig] int GetUIObjectOf(nint hwnd, uint count, [MarshalAs(UnmanagedType.LPArray)] nint[] pidls, ref Guid riid, nint reserved, [MarshalAs(UnmanagedType.Interface)] out object? result);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214E4-0000-0000-C000-000000000046")]
    private interface IContextMenu
    {
        [PreserveSig] int QueryContextMenu(nint menu, uint index, uint firstCommand, uint lastCommand, uint flags);
        [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFOEX info);
        [PreserveSig] int GetCommandString(nuint command, uint type, nint reserved, nint name, uint size);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F4-0000-0000-C000-000000000046")]
    private interface IContextMenu2
    {
        [PreserveSig] int QueryContextMenu(nint menu, uint index, uint firstCommand, uint lastCommand, uint flags);
        [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFOEX info);
        [PreserveSig] int GetCommandString(nuint command, uint type, nint reserved, nint name, uint size);
        [PreserveSig] int HandleMenuMsg(uint message, nint wParam, nint lParam);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("BCFCE0A0-EC17-11D0-8D10-00A0C90F2719")]
    private interface IContextMenu3
    {
        [PreserveSig] int QueryContextMenu(nint menu, uint index, uint firstCommand, uint lastCommand, uint flags);
        [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFOEX info);
        [PreserveSig] int GetCommandString(nuint command, uint type, nint reserved, nint name, uint size);
        [PreserveSig] int HandleMenuMsg(uint message, nint wParam, nint lParam);
        [PreserveSig] int HandleMenuMsg2(uint message, nint wParam, nint lParam, out nint result);
    }

    /// <summary>
    /// lpVerb and lpVerbW are nint so each can hold either a command offset or a pointer to a verb
    /// string; cbSize is taken from Marshal.SizeOf so it matches this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CMINVOKECOMMANDINFOEX
    {
        public int cbSize;
        public uint fMask;
        public nint hwnd;
        public nint lpVerb;
        [MarshalAs(UnmanagedType.LPStr)] public string? lpParameters;
        [MarshalAs(UnmanagedType.LPStr)] public string? lpDirectory;
        public int nShow;
        public uint dwHotKey;
        public nint hIcon;
        [MarshalAs(UnmanagedType.LPStr)] public string? lpTitle;
        public nint lpVerbW;
        public string? lpParametersW;
        public string? lpDirectoryW;
        public string? lpTitleW;
        public Point ptInvoke;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHParseDisplayName(string name, nint bindContext, out nint pidl, uint attributesIn, out uint attributesOut);

    [DllImport("shell32.dll")]
    private static extern int SHBindToParent(nint pidl, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object? folder, out nint last);

    [DllImport("shell32.dll")]
    private static extern nint ILFindLastID(nint pidl);

    [DllImport("user32.dll")]
    private static extern nint CreatePopupMenu();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyMenu(nint menu);

    [DllImport("user32.dll")]
    private static extern uint TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, nint parameters);

    [DllImport("user32.dll")]
    private static extern bool EnumThreadWindows(uint threadId, EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    /// <summary>
    /// These are static fields rather than readonly, so they can be passed by ref to the calls
    /// below.
    /// </summary>
    private static Guid IID_IShellFolder = new("000214E6-0000-0000-C000-000000000046");
    private static Guid IID_IContextMenu = new("000214E4-0000-0000-C000-000000000046");

    /// <summary>Shows the menu for items of one folder at x, y on the screen, giving Windows
    /// <paramref name="timeoutMs"/> to build it.</summary>
    public static MenuOutcome Show(IWin32Window owner, string[] paths, int x, int y, int timeoutMs)
    {
        // An empty selection has no folder to bind to.
        if (paths.Length == 0) return MenuOutcome.Failed;
        foreach (var path in paths)
        {
            // Trimming the trailing backslash makes a folder path give its own name, so "C:\A\B\"
            // is checked as "B".
            var name = Path.GetFileName(path.TrimEnd('\\'));
            if (name.EndsWith('.') || name.EndsWith(' ')) return MenuOutcome.AwkwardName;
        }
        // Folders are compared ignoring case, so "C:\A\x" and "c:\a\y" count as one folder.
        var folders = paths.Select(p => Path.GetDirectoryName(p.TrimEnd('\\')) ?? "").Distinct(StringComparer.OrdinalIgnoreCase).Count();
        if (folders > 1) return MenuOutcome.MixedFolders;

        // Reading the names can wait on a slow disk or server, so it is done on a worker and given
        // only the time allowed; the names it gives are plain memory any thread can use.
        var parsing = Task.Run(() => paths.Select(Parse).ToArray());
        // The worker keeps running after a timeout, so this continuation frees whatever item lists
        // it produces.
        if (!parsing.Wait(timeoutMs))
        {
            parsing.ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion) Free(t.Result); });
            return MenuOutcome.TooSlow;
        }
        var pidls = parsing.Result;
        nint menu = 0;
        object? found = null;
        object? folder = null;
        try
        {
            // A failed parse is 0; the finally block still frees the lists that did parse.
            if (pidls.Any(p => p == 0)) return MenuOutcome.Failed;
            // Binding the first item's parent serves every item only because the check above
            // allowed a single folder.
            if (SHBindToParent(pidls[0], ref IID_IShellFolder, out folder, out _) != 0 || folder is not IShellFolder parent)
                return MenuOutcome.Failed;
            // ILFindLastID points into each full list rather than allocating, so these need no
            // freeing but are valid only until pidls is freed.
            var children = pidls.Select(ILFindLastID).ToArray();
            if (parent.GetUIObjectOf(owner.Handle, (uint)children.Length, children, ref IID_IContextMenu, 0, out found) != 0
                || found is not IContextMenu contextMenu)
                return MenuOutcome.Failed;
            menu = CreatePopupMenu();
            // A negative HRESULT from QueryContextMenu means the shell added nothing usable.
            if (menu == 0 || contextMenu.QueryContextMenu(menu, 0, FirstCommand, LastCommand, CMF_NORMAL | CMF_EXPLORE) < 0)
                return MenuOutcome.Failed;

            uint chosen;
            // Submenus such as Send to and Open with are drawn by the shell, which hears of them
            // through the owner's messages.
            using (var relay = new MenuRelay(found))
            {
                // The owner's window procedure is taken over only while the menu is tracked;
                // ReleaseHandle in finally restores it even if tracking throws.
                relay.AssignHandle(owner.Handle);
                // TPM_RETURNCMD makes the call return the chosen ID instead of posting it to the
                // owner.
                try { chosen = TrackPopupMenuEx(menu, TPM_RETURNCMD | TPM_RIGHTBUTTON, x, y, owner.Handle, 0); }
                finally { relay.ReleaseHandle(); }
            }
            if (chosen == 0) return MenuOutcome.Dismissed;

            var info = new CMINVOKECOMMANDINFOEX
            {
                cbSize = Marshal.SizeOf<CMINVOKECOMMANDINFOEX>(),
                fMask = CMIC_MASK_UNICODE | CMIC_MASK_PTINVOKE,
                hwnd = owner.Handle,
                lpVerb = (nint)(chosen - FirstCommand),
                lpVerbW = (nint)(chosen - FirstCommand),
                lpDirectoryW = Path.GetDirectoryName(paths[0].TrimEnd('\\')),
                nShow = SW_SHOWNORMAL,
                ptInvoke = new Point(x, y),
            };
            // Any non-negative HRESULT counts as success.
            return contextMenu.InvokeCommand(ref info) >= 0 ? MenuOutcome.Shown : MenuOutcome.Failed;
        }
        finally
        {
            // Cleanup runs on every return, including the early Failed ones, and releases only
            // what was created.
            if (menu != 0) DestroyMenu(menu);
            if (found is not null) Marshal.ReleaseComObject(found);
            if (folder is not null) Marshal.ReleaseComObject(folder);
            Free(pidls);
        }
    }

    /// <summary>Opens the item's properties sheet; false when Windows would not.</summary>
    public static Task<bool> ShowPropertiesAsync(nint owner, string path)
    {
        // The sheet may keep its thread until it closes, so it gets a single-threaded apartment
        // of its own rather than the window's.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // As a background thread it does not keep the program alive if a sheet is still open at
        // exit.
        var thread = new Thread(() =>
        {
            // An exception becomes the task's fault rather than ending the thread unobserved.
            try { done.SetResult(Properties(owner, path)); }
            catch (Exception e) { done.SetException(e); }
        })
        { IsBackground = true, Name = "Properties" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    private static bool Properties(nint owner, string path)
    {
        // This item list is owned here and freed in finally.
        var pidl = Parse(path);
        if (pidl == 0) return false;
        object? folder = null, found = null;
        nint menu = 0;
        // The verb is given by name in both ANSI and Unicode memory, because the struct carries
        // raw pointers for it; both are freed in finally.
        var verb = Marshal.StringToHGlobalAnsi("properties");
        var verbW = Marshal.StringToHGlobalUni("properties");
        try
        {
            // child points into pidl, so it lives only as long as pidl does.
            if (SHBindToParent(pidl, ref IID_IShellFolder, out folder, out var child) != 0 || folder is not IShellFolder parent)
                return false;
            if (parent.GetUIObjectOf(owner, 1, [child], ref IID_IContextMenu, 0, out found) != 0
                || found is not IContextMenu contextMenu)
                return false;
            menu = CreatePopupMenu();
            // The menu is filled before the verb is invoked; the result here is not checked, and
            // the menu is never shown.
            contextMenu.QueryContextMenu(menu, 0, FirstCommand, LastCommand, CMF_NORMAL);
            var info = new CMINVOKECOMMANDINFOEX
            {
                cbSize = Marshal.SizeOf<CMINVOKECOMMANDINFOEX>(),
                fMask = CMIC_MASK_UNICODE,
                hwnd = owner,
                lpVerb = verb,
                lpVerbW = verbW,
                nShow = SW_SHOWNORMAL,
            };
            if (contextMenu.InvokeCommand(ref info) < 0) return false;
            // A sheet that lives on this thread needs its messages pumped until it is closed.
            while (HasVisibleWindow())
            {
                // Pumping this thread every 50 ms keeps a sheet created on it responsive. If
                // nothing visible was created on this thread, the loop ends at once and true is
                // returned.
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return true;
        }
        finally
        {
            if (menu != 0) DestroyMenu(menu);
            if (found is not null) Marshal.ReleaseComObject(found);
            if (folder is not null) Marshal.ReleaseComObject(folder);
            Marshal.FreeHGlobal(verb);
            Marshal.FreeHGlobal(verbW);
            Marshal.FreeCoTaskMem(pidl);
        }
    }

    /// <summary>
    /// True when any top-level window of the calling thread is visible.
    /// </summary>
    private static bool HasVisibleWindow()
    {
        var any = false;
        EnumThreadWindows(GetCurrentThreadId(), (hwnd, _) =>
        {
            // Returning false stops the enumeration at the first visible window.
            if (IsWindowVisible(hwnd)) { any = true; return false; }
            return true;
        }, 0);
        return any;
    }

    /// <summary>
    /// Any non-zero HRESULT gives 0; a non-zero result must be freed with FreeCoTaskMem by the
    /// caller.
    /// </summary>
    private static nint Parse(string path) =>
        SHParseDisplayName(path, 0, out var pidl, 0, out _) == 0 ? pidl : 0;

    /// <summary>
    /// Zero entries, from failed parses, are skipped.
    /// </summary>
    private static void Free(nint[] pidls)
    {
        foreach (var pidl in pidls)
            if (pidl != 0) Marshal.FreeCoTaskMem(pidl);
    }

    // Hands the owner's menu messages to the shell's menu while it is open.
    private sealed class MenuRelay : NativeWindow, IDisposable
    {
        /// <summary>
        /// Either may be null, depending on which interfaces the shell's menu object supports; both
        /// may be set for the same object.
        /// </summary>
        private readonly IContextMenu2? _second;
        private readonly IContextMenu3? _third;

        public MenuRelay(object menu)
        {
            _second = menu as IContextMenu2;
            _third = menu as IContextMenu3;
        }

        protected override void WndProc(ref Message m)
        {
            // Only the messages the shell needs to build and draw its own submenu items are
            // offered; the rest go straight to the owner.
            if (m.Msg is WM_INITMENUPOPUP or WM_DRAWITEM or WM_MEASUREITEM or WM_MENUCHAR)
            {
                // HandleMenuMsg2 is tried first because it can return a result value, which
                // WM_MENUCHAR needs.
                if (_third is not null && _third.HandleMenuMsg2((uint)m.Msg, m.WParam, m.LParam, out var result) == 0)
                {
                    m.Result = result;
                    return;
                }
                // WM_MENUCHAR is left out here because HandleMenuMsg cannot hand back the result
                // that message requires.
                if (_second is not null && m.Msg != WM_MENUCHAR && _second.HandleMenuMsg((uint)m.Msg, m.WParam, m.LParam) == 0)
                {
                    m.Result = 0;
                    return;
                }
            }
            // Messages the shell did not handle, or that failed, reach the owner's own window
            // procedure.
            base.WndProc(ref m);
        }

        public void Dispose()
        {
            // Show already releases the handle after tracking, so this normally finds it released
            // and does nothing.
            if (Handle != 0) ReleaseHandle();
        }
    }
}
