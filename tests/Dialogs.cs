using System.Runtime.InteropServices;
using System.Text;

namespace ExplorerNative.Tests;

/// <summary>
/// Answers the windows a job opens while the test thread waits inside them: a timer on the test's
/// own thread keeps ticking in every modal loop, finds the window and acts on it.
/// </summary>
internal static class Dialogs
{
    internal const int IdOk = 1, IdYes = 6;

    /// <summary>
    /// What Application.Run sets up, for a job that waits: it carries on on this thread afterwards.
    /// The test runner puts its own in place, and the message loops put that one back, so this
    /// goes right before the job starts.
    /// </summary>
    internal static void CarryOnHere() => SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

    /// <summary>Acts on the first shown form of the type, once.</summary>
    internal static void When<T>(Action<T> act) where T : Form => Poll(() =>
    {
        if (Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible) is not { } form) return false;
        act(form);
        return true;
    });

    /// <summary>Acts on a Windows dialog (a message box, a file dialog) by its title, once.</summary>
    internal static void WhenWindow(string title, Action<nint> act) => Poll(() =>
    {
        nint dialog = FindWindowW("#32770", title);
        if (dialog == 0 || !IsWindowVisible(dialog)) return false;
        act(dialog);
        return true;
    });

    private static void Poll(Func<bool> done)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 150 };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (done()) timer.Dispose();
            else timer.Start();
        };
        timer.Start();
    }

    /// <summary>Presses a dialog's button by its id, as a click would.</summary>
    internal static void Press(nint dialog, int id) => PostMessageW(dialog, 0x0111 /* WM_COMMAND */, id, 0);

    /// <summary>Every text the dialog shows, its buttons' included.</summary>
    internal static string Text(nint dialog) => string.Join("\n", Children(dialog).Select(WindowText));

    /// <summary>Types a path into a file dialog's name box and opens it.</summary>
    internal static void OpenFile(nint dialog, string path)
    {
        nint box = Children(dialog).First(c => ClassOf(c) == "Edit" && IsWindowVisible(c));
        SendMessageW(box, 0x000C /* WM_SETTEXT */, 0, path);
        Press(dialog, IdOk);
    }

    private static List<nint> Children(nint parent)
    {
        var found = new List<nint>();
        EnumChildWindows(parent, (child, _) => { found.Add(child); return true; }, 0);
        return found;
    }

    private static string ClassOf(nint window)
    {
        var name = new StringBuilder(64);
        GetClassNameW(window, name, name.Capacity);
        return name.ToString();
    }

    private static string WindowText(nint window)
    {
        var text = new StringBuilder(1024);
        GetWindowTextW(window, text, text.Capacity);
        return text.ToString();
    }

    private delegate bool EnumProc(nint window, nint data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindowW(string? className, string? title);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    private static extern bool PostMessageW(nint window, int message, nint wParam, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessageW(nint window, int message, nint wParam, string lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(nint parent, EnumProc proc, nint data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassNameW(nint window, StringBuilder name, int most);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(nint window, StringBuilder text, int most);
}
