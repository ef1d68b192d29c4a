using System.Runtime.InteropServices;

namespace ExplorerNative;

/// A low-level keyboard hook for shortcuts that include the Windows key.
///
/// `RegisterHotKey` refuses every Windows key combination, so they cannot be taken that way. A
/// low-level hook does not ask: it sees every key, and by swallowing the ones we answer, neither
/// Windows nor any other application ever receives them.
static class WinKeyHook
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
    private const int WM_HOTKEY = 0x0312, WM_QUIT = 0x0012;
    private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LWIN = 0x5B, VK_RWIN = 0x5C;
    private const uint MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_WIN = 8;

    /// Taken alongside the turned-off key, so Windows does not see a lone Windows key.
    ///
    /// `0xE8` is an unassigned key code, so nothing acts on it.
    internal const int MaskKeyCode = 0xE8;
    private const byte MaskKey = MaskKeyCode;
    private const uint KEYEVENTF_KEYUP = 0x0002;

    /// Windows may remove a low-level hook without telling anyone, so the hook thread
    /// reinstalls it on a timer and whenever it is asked to.
    private const int WM_TIMER = 0x0113, WM_REHOOK = 0x8001, WM_DROPHOOK = 0x8002;
    internal const uint RehookEveryMs = 30000;

    /// Counts the installs to refuse, so tests can ask for a hook that will not install. Zero
    /// and every production call is untouched.
    internal static int FailInstallsForTests;

    /// IDs for the focused-window table share a namespace conceptually but need their own slots
    /// in the front-ID map, and chords and command ids can coincide numerically.
    private const int FrontIdBit = 0x4000_0000;

    /// <summary>
    /// Any value above zero pauses front bindings, including those for chords without the Windows
    /// key.
    /// </summary>
    internal static volatile int FrontPaused;

    /// Cheap pre-filter read inside OnKey before any foreground window query. Volatile field;
    /// updated under Gate on Add/Remove. False means no front chords exist at all.
    private static volatile bool AnyFront;

    private static readonly nuint OwnInput = new(0x454E4B48); // "ENKH"
    private static readonly object Gate = new();

    /// Replaced wholesale rather than mutated, so the hook thread can read it without a lock
    /// while another thread changes it.
    private static volatile Dictionary<(nint Window, int Id), Entry> _entries = [];
    private static volatile Action<uint, uint>? _capture;
    private static Thread? _thread;
    private static uint _threadId;
    private static readonly bool[] _taken = new bool[256];

    /// When each taken key was last seen down. A held key repeats, so a key still down keeps
    /// this fresh. `Environment.TickCount64`, so it never wraps.
    private static readonly long[] _seenAt = new long[256];
    /// <summary>
    /// The process id is compared with the owner of the foreground window to decide whether one of
    /// our windows is in front.
    /// </summary>
    private static readonly uint _ownProcess = unchecked((uint)Environment.ProcessId);

    /// One binding from the window entry whose shortcut is to be taken.
    ///
    /// `OnlyWhenInFront` keeps scoping at the window the chord is for: without it a chord bound
    /// to Explorer would fire whenever a Windows key is held anywhere, and swallow the press.
    private sealed record Entry(nint Window, int Id, Shortcut Shortcut, bool OnlyWhenInFront, bool Front = false);

    /// `SetWindowsHookEx` wants the module the procedure lives in; for a low-level hook
    /// Windows only checks that there is one, it never calls into it there.
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, HookProc proc, IntPtr module, uint threadId);

    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint hwnd, int msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint thread, int msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern void keybd_event(byte vk, byte scan, uint flags, nuint extra);
    [DllImport("user32.dll")] private static extern int GetMessage(out MSG msg, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint process);
    [DllImport("kernel32.dll")] private static extern IntPtr GetModuleHandle(string? name);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern nuint SetTimer(nint hwnd, nuint id, uint ms, nint proc);

    private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    private struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public nuint dwExtraInfo;
    }

    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int x;
        public int y;
    }

    /// `Add`, for bindings that also hold without the Windows key, while one of our windows
    /// is in front.
    public static bool AddFront(IntPtr window, int id, Shortcut shortcut)
    {
        lock (Gate)
        {
            // Front-bit in the key so it never collides with a real chord or command id; the
            // front table indexes by id.
            var before = _entries;
            var next = new Dictionary<(nint, int), Entry>(_entries);
            // The key carries the bit, but the entry keeps the plain id, so WM_HOTKEY posts the
            // plain id. For example, id 5 is stored under 0x4000_0005 and posted as 5.
            next[(window, id | FrontIdBit)] = new Entry(window, id, shortcut, OnlyWhenInFront: true, Front: true);
            _entries = next;
            AnyFront = true;
            if (EnsureRunning()) return true;
            // EnsureRunning failed, so the old table is restored and AnyFront is recomputed from
            // it rather than simply cleared.
            _entries = before;
            AnyFront = before.Values.Any(e => e.Front);
            return false;
        }
    }

    public static void RemoveFront(IntPtr window, int id)
        => Remove(window, id | FrontIdBit);

    /// Registers a chord to be handled before Windows sees it. Every other chord still
    /// goes to its own window, and a chord nobody claims behaves exactly as before.
    ///
    /// False when the hook could not be installed.
    public static bool Add(IntPtr window, int id, Shortcut shortcut, bool onlyWhenInFront)
    {
        lock (Gate)
        {
            // Swapped wholesale, never mutated, and restored when the hook fails, so a failed
            // arm leaves no entry behind that could later swallow a foreign key.
            var before = _entries;
            var next = new Dictionary<(nint, int), Entry>(_entries);
            next[(window, id)] = new Entry(window, id, shortcut, onlyWhenInFront);
            _entries = next;
            if (EnsureRunning()) return true;
            _entries = before;
            return false;
        }
    }

    /// Asks the hook thread to reinstall the hook now, without waiting for the timer.
    internal static void Refresh()
    {
        lock (Gate) if (_thread != null) PostThreadMessage(_threadId, WM_REHOOK, 0, 0);
    }

    internal static void DropForTests()
    {
        lock (Gate) if (_thread != null) PostThreadMessage(_threadId, WM_DROPHOOK, 0, 0);
    }

    public static void Remove(IntPtr window, int id)
    {
        lock (Gate)
        {
            // An unknown key returns early without calling StopIfIdle, so it never stops the
            // thread on its own.
            if (!_entries.ContainsKey((window, id))) return;
            var next = new Dictionary<(nint, int), Entry>(_entries);
            next.Remove((window, id));
            _entries = next;
            AnyFront = next.Values.Any(e => e.Front);
            StopIfIdle();
        }
    }

    /// Gives every Windows-key chord pressed while one of our windows is in front to `capture`
    /// instead of the bound windows. Null stops capturing.
    public static void SetCapture(Action<uint, uint>? capture)
    {
        lock (Gate)
        {
            _capture = capture;
            if (capture != null) EnsureRunning();
            else StopIfIdle();
        }
    }

    /// Stops capture only while `capture` is still the one in force.
    ///
    /// A window's teardown must not stop a different window's capture.
    public static void ClearCapture(Action<uint, uint> capture)
    {
        lock (Gate)
        {
            if (_capture != capture) return;
            _capture = null;
            StopIfIdle();
        }
    }

    /// Whether the hook took the press of `vk` and has seen it within the last moment: a held
    /// key repeats, so a key still down is never out of date.
    public static bool IsHeld(int vk)
        => vk >= 0 && vk < 256 && Volatile.Read(in _taken[vk])
           && Environment.TickCount64 - Volatile.Read(in _seenAt[vk]) < 1200;

    /// Whether the hook thread is running.
    internal static bool Running { get { lock (Gate) return _thread != null; } }

    private static IntPtr Install(HookProc proc)
    {
        // Each call uses up one refusal, whether it is the first install or a rehook.
        if (FailInstallsForTests > 0) { FailInstallsForTests--; return IntPtr.Zero; }
        return SetWindowsHookEx(WH_KEYBOARD_LL, proc, GetModuleHandle(null), 0);
    }

    private static bool EnsureRunning()
    {
        // Callers hold Gate, so at most one hook thread is started at a time.
        if (_thread != null) return true;
        var ready = new ManualResetEventSlim();
        bool ok = false;
        uint id = 0;
        var thread = new Thread(() =>
        {
            // id is written before ready.Set. On a timeout it can still be zero, and then no
            // WM_QUIT can be posted.
            id = GetCurrentThreadId();
            HookProc proc = OnKey;
            var hook = Install(proc);
            ok = hook != IntPtr.Zero;
            // A thread timer posts to the queue of the thread that sets it, so it is set here.
            if (ok) SetTimer(0, 0, RehookEveryMs, 0);
            ready.Set();
            if (!ok) return;
            // GetMessage returns 0 for WM_QUIT and -1 on error, and either one ends the loop.
            while (GetMessage(out var msg, 0, 0, 0) > 0)
            {
                // A fresh hook replaces the old one only once it is installed.
                if (msg.message is WM_TIMER or WM_REHOOK)
                {
                    var fresh = Install(proc);
                    // When the reinstall fails, the old hook is kept rather than leaving none.
                    if (fresh != IntPtr.Zero) { if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook); hook = fresh; }
                    continue;
                }
                if (msg.message == WM_DROPHOOK)
                {
                    if (hook != IntPtr.Zero) { UnhookWindowsHookEx(hook); hook = IntPtr.Zero; }
                    continue;
                }
            }
            if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook);
            // The delegate object is what keeps the native callback alive.
            GC.KeepAlive(proc);
            // Taken marks are cleared so a later hook thread does not swallow releases of presses
            // it never took.
            Array.Clear(_taken);
        })
        { IsBackground = true, Name = "Windows key shortcuts" };
        thread.Start();
        if (!ready.Wait(2000))
        {
            // The thread is past the timeout but may still finish installing afterwards, and
            // `_thread` is only ever set on success, so nothing else could stop that hook.
            if (id != 0) PostThreadMessage(id, WM_QUIT, 0, 0);
            return false;
        }
        // On a timeout the event is not disposed, because the thread may still call Set on it.
        ready.Dispose();
        if (!ok) return false;
        _threadId = id;
        _thread = thread;
        return true;
    }

    private static void StopIfIdle()
    {
        if (_thread == null || _entries.Count > 0 || _capture != null) return;
        // The hook thread unhooks itself on WM_QUIT. _thread is cleared at once, so a later Add
        // starts a new thread while this one winds down.
        PostThreadMessage(_threadId, WM_QUIT, 0, 0);
        _thread = null;
    }

    /// <summary>
    /// The high bit of GetAsyncKeyState means the key is down right now.
    /// </summary>
    private static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    private static bool OurWindowInFront()
    {
        var top = GetForegroundWindow();
        if (top == IntPtr.Zero) return false;
        GetWindowThreadProcessId(top, out var owner);
        return owner == _ownProcess;
    }

    /// Runs inside the system's `LowLevelHooksTimeout` window and must answer immediately.
    private static IntPtr OnKey(int code, IntPtr wParam, IntPtr lParam)
    {
        // A negative code must be passed on without being processed.
        if (code < 0) return CallNextHookEx(0, code, wParam, lParam);
        try
        {
            var key = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            // Events carrying OwnInput are the mask keys that Take injects, so they pass straight
            // through and are never matched or taken. The vkCode bound keeps every later index
            // into the 256-slot arrays in range.
            if (key.dwExtraInfo == OwnInput || key.vkCode > 255) return CallNextHookEx(0, code, wParam, lParam);
            var vk = (int)key.vkCode;
            var message = (int)wParam;
            void Seen() => Volatile.Write(ref _seenAt[vk], Environment.TickCount64);

            // The release is answered for a key this thread took the press of, whatever is
            // down now. Otherwise stopping the down while Windows still holds it would leave
            // Windows with a key nobody has released.
            if (message is WM_KEYUP or WM_SYSKEYUP)
            {
                // A release is swallowed only when this hook took the matching press. A release
                // whose press went through, even one inside a chord, reaches Windows as usual.
                if (!_taken[vk]) return CallNextHookEx(0, code, wParam, lParam);
                Volatile.Write(ref _taken[vk], false);
                // A nonzero return stops the event from reaching Windows or any later hook.
                return (IntPtr)1;
            }
            if (message is not (WM_KEYDOWN or WM_SYSKEYDOWN))
                return CallNextHookEx(0, code, wParam, lParam);
            // A repeat of a key whose press was taken: keep swallowing it.
            if (_taken[vk]) { Seen(); return (IntPtr)1; }

            // Modifiers always pass through, so the system and GetAsyncKeyState keep seeing them.
            // A modifier on its own is never a chord.
            if (IsModifierKey(vk)) return CallNextHookEx(0, code, wParam, lParam);

            var windows = Down(VK_LWIN) || Down(VK_RWIN);
            // Without the Windows key, only front bindings can match. The cheap flag checks come
            // first so that most typing never queries the foreground window.
            if (!windows && (FrontPaused > 0 || !AnyFront || !OurWindowInFront()))
                return CallNextHookEx(0, code, wParam, lParam);

            var mods = windows ? MOD_WIN : 0u;
            if (Down(VK_CONTROL)) mods |= MOD_CONTROL;
            if (Down(VK_MENU)) mods |= MOD_ALT;
            if (Down(VK_SHIFT)) mods |= MOD_SHIFT;

            // While a window has asked to be told of the chord instead, hand it over and
            // say nothing to the window that would otherwise act on it.
            var capture = _capture;
            // Capture only receives Windows-key chords. A front-only chord still goes through the
            // entries below.
            if (windows && capture != null && OurWindowInFront())
            {
                Take(vk);
                capture(mods, key.vkCode);
                return (IntPtr)1;
            }

            // Walked without a lock: the dictionary is replaced wholesale, so an older one
            // is still complete while this runs.
            foreach (var entry in _entries.Values)
            {
                if (!Matches(entry.Shortcut, mods, key.vkCode)) continue;
                // The foreground check is repeated for each entry, so non-front bindings with
                // OnlyWhenInFront false still fire from any window.
                if (entry.OnlyWhenInFront && !OurWindowInFront()) continue;
                // FrontPaused above zero only silences front entries. Windows-key entries keep
                // firing.
                if (entry.Front && FrontPaused > 0) continue;

                Take(vk);
                // No return value to wait for, so `SendMessage` would only hold up typing.
                PostMessage(entry.Window, WM_HOTKEY, entry.Id, 0);
                return (IntPtr)1;
            }
        }
        catch
        {
            // A hook procedure must never throw; the key then goes through untouched.
        }
        return CallNextHookEx(0, code, wParam, lParam);
    }

    /// Whether a pressed key is exactly a shortcut's own key and modifiers.
    internal static bool Matches(Shortcut shortcut, uint mods, uint vk)
        => shortcut.IsAssigned && shortcut.Key == vk && (shortcut.Modifiers & 0xF) == (mods & 0xF);

    /// Any of Left/Right Shift/Control/Alt/Windows.
    private static bool IsModifierKey(int vk)
        => vk is >= VK_SHIFT and <= VK_MENU or VK_LWIN or VK_RWIN or >= 0xA0 and <= 0xA5;

    private static void Take(int vk)
    {
        // The time is written before the flag, so a reader that sees the key as taken also sees a
        // current time.
        Volatile.Write(ref _seenAt[vk], Environment.TickCount64);
        Volatile.Write(ref _taken[vk], true);
        // Down then up, nothing between: the system acts on a window key as the chord is
        // assembled, so any gap lets Start open during it.
        keybd_event(MaskKeyCode, 0, 0, OwnInput);
        keybd_event(MaskKeyCode, 0, KEYEVENTF_KEYUP, OwnInput);
    }
}
