/*
 * Runs the built program as a separate process, the way a person starts it, and checks what it
 * does from outside. Each test saves the settings it needs, starts a window with StartWindow, and
 * then acts on it by posting a window message, pressing simulated keys, or sending a `--do`
 * request through CommandLineTests.Start. It then checks window visibility, whether the process
 * has exited, files on disk, or the printed output. The tests share the saved settings and the set
 * of running "Program" processes, so EndAnyWindow runs first to make the next start a first start.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ExplorerNative.Tests;

/// <summary>
/// The program's own start, as people run it: the close box and the tray, File, Exit, restart with
/// carried-on transfers, the global hotkey, and the settings from a command prompt.
/// </summary>
[TestClass]
public sealed class QuitAndRestartTests
{
    private static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "Program.exe");

    /// <summary>
    /// Checks the condition every 100 ms until it holds or the time runs out, then checks once
    /// more. A condition that becomes true during the last sleep still counts; with 20 seconds that
    /// is about 200 checks.
    /// </summary>
    private static bool Wait(Func<bool> condition, int seconds)
    {
        for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(100))
            if (condition()) return true;
        return condition();
    }

    /// <summary>
    /// Matches processes by name only, so an instance left running by another test counts too.
    /// </summary>
    private static List<Process> Windows() => [.. Process.GetProcessesByName("Program")];

    /// <summary>Ends a window another test left running, so the next start is a first start.</summary>
    private static void EndAnyWindow()
    {
        var running = Windows();
        if (running.Count == 0) return;
        // Asks the running instance to exit through the command line instead of killing it, then
        // waits up to 30 seconds for each process that was running.
        CommandLineTests.Start("--do", "exit");
        foreach (var p in running) p.WaitForExit(30_000);
    }

    private static Process StartWindow()
    {
        EndAnyWindow();
        // Each start gets a new temporary folder, passed in quotes as the only argument so a path
        // with spaces stays one argument.
        var folder = Directory.CreateTempSubdirectory("window").FullName;
        var p = Process.Start(new ProcessStartInfo(Exe, '"' + folder + '"') { UseShellExecute = false })!;
        // Refresh is called because a Process caches its main window handle. An early exit ends
        // the wait, and the trailing `!p.HasExited` then turns that exit into a failure.
        Assert.IsTrue(Wait(() => { p.Refresh(); return p.HasExited || p.MainWindowHandle != 0; }, 60) && !p.HasExited, "the window never came up");
        // The window takes requests once it has finished starting.
        Thread.Sleep(2000);
        return p;
    }

    /// <summary>
    /// Posts the system close command, as a click on the close box does, and returns without
    /// waiting for the window to handle it.
    /// </summary>
    private static void Close(nint window) => PostMessageW(window, 0x0112 /* WM_SYSCOMMAND */, 0xF060 /* SC_CLOSE */, 0);

    [TestMethod]
    public void TheCloseBoxKeepsItInTheTrayAndExitEndsIt()
    {
        using var kept = new KeptSettings();
        var settings = new Settings().Validated();
        settings.CloseToTray = true;
        settings.Save();
        var p = StartWindow();
        // The handle is taken while the window is shown, so the same window can still be checked
        // after it is hidden.
        nint window = p.MainWindowHandle;

        Close(window);
        Assert.IsTrue(Wait(() => !IsWindowVisible(window), 20), "the close box left the window up");
        // Waits a moment after the window hides, so a late exit is caught before HasExited is
        // read.
        Thread.Sleep(1000);
        Assert.IsFalse(p.HasExited, "the close box ended the program");

        var (code, output) = CommandLineTests.Start("--do", "exit");
        Assert.AreEqual(0, code, output);
        Assert.IsTrue(p.WaitForExit(30_000), "File, Exit left the program running");
    }

    [TestMethod]
    public void RestartStartsAWindowThatTakesUpCarriedOnTransfers()
    {
        using var kept = new KeptSettings();
        var p = StartWindow();
        var source = Directory.CreateTempSubdirectory("carried").FullName;
        File.WriteAllText(Path.Combine(source, "a.txt"), "a");
        // A copy the last window left, into a folder that is not there yet: it is waited for.
        CarryOnTransfers.Save([new CarryOnTransfers.Job(CarryOnTransfers.Kind.Copy, [Path.Combine(source, "a.txt")], Path.Combine(source, "later"))]);
        // The IDs from before the restart are kept, so the new window is recognised by an ID that
        // is not among them.
        var before = Windows().Select(w => w.Id).ToHashSet();

        var (code, output) = CommandLineTests.Start("--do", "restart-application");
        Assert.AreEqual(0, code, output);
        Assert.IsTrue(p.WaitForExit(30_000), "the old window stayed");
        Assert.IsTrue(Wait(() => Windows().Any(w => !before.Contains(w.Id)), 30), "no new window started");
        // The note file disappearing is taken as the sign that the new window picked up the saved
        // copy job.
        Assert.IsTrue(Wait(() => !File.Exists(CarryOnTransfers.NotePath), 60), "the new window did not take up the carried-on copy");
        EndAnyWindow();
    }

    [TestMethod]
    public void TheGlobalHotkeyBringsTheWindowBack()
    {
        using var kept = new KeptSettings();
        var settings = new Settings().Validated();
        settings.CloseToTray = true;
        settings.GlobalHotkeyEnabled = true;
        settings.HotkeyModifiers = Shortcut.Control | Shortcut.Alt;
        settings.HotkeyKey = (uint)Keys.F12;
        settings.Save();
        var p = StartWindow();
        nint window = p.MainWindowHandle;
        Close(window);
        Assert.IsTrue(Wait(() => !IsWindowVisible(window), 20));

        // Presses Ctrl, Alt and F12 in that order, then releases them in reverse; flag 2 marks
        // each release.
        foreach (var key in new[] { Keys.ControlKey, Keys.Menu, Keys.F12 }) keybd_event((byte)key, 0, 0, 0);
        foreach (var key in new[] { Keys.F12, Keys.Menu, Keys.ControlKey }) keybd_event((byte)key, 0, 2 /* KEYEVENTF_KEYUP */, 0);
        Assert.IsTrue(Wait(() => IsWindowVisible(window), 20), "Ctrl+Alt+F12 did not bring the window back");
        EndAnyWindow();
    }

    [TestMethod]
    public void SettingsAreListedAndChangedWithoutAWindowAndKeysStayHidden()
    {
        using var kept = new KeptSettings();
        EndAnyWindow();
        var settings = new Settings().Validated();
        // Stores a key value, so the listing can be checked to report only that a key is set.
        settings.AiClaudeKey = "sk-secret";
        settings.Save();

        var (code, output) = CommandLineTests.Start("--do", "settings");
        Assert.AreEqual(0, code, output);
        StringAssert.Contains(output, "ai-claude-key = set");
        Assert.IsFalse(output.Contains("sk-secret"), "a key was printed");
        StringAssert.Contains(output, "update-feed = https://api.github.com/repos/example-user/explorer-native/releases/latest");

        (code, output) = CommandLineTests.Start("--do", "setting", "font-size", "99");
        Assert.AreEqual(0, code, output);
        StringAssert.Contains(output, "font-size is now 24, the nearest value allowed");
        Assert.AreEqual(24, Settings.Load().FontSize);
        (code, output) = CommandLineTests.Start("--do", "setting", "font-sise");
        Assert.AreEqual(1, code, output);
        StringAssert.Contains(output, "Close to it: font-size");
    }

    [DllImport("user32.dll")]
    private static extern bool PostMessageW(nint window, int message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte key, byte scan, int flags, nint extra);
}
