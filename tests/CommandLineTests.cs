using System.Diagnostics;

namespace ExplorerNative.Tests;

/// <summary>The program as people start it: a first start with a folder, then later starts that
/// hand it their requests.</summary>
[TestClass]
public sealed class CommandLineTests
{
    private static Process? _first;
    private static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "Program.exe");

    internal static (int code, string output) Start(params string[] arguments)
    {
        var start = new ProcessStartInfo(Exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in arguments) start.ArgumentList.Add(a);
        using var p = Process.Start(start)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var errors = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(60_000)) { p.Kill(); Assert.Fail("a second start never ended"); }
        return (p.ExitCode, output.Result + errors.Result);
    }

    [ClassInitialize]
    public static void StartTheWindow(TestContext _)
    {
        var folder = Directory.CreateTempSubdirectory("commands").FullName;
        _first = Process.Start(new ProcessStartInfo(Exe, '"' + folder + '"') { UseShellExecute = false });
        // The window answers once it is up; until then a later start waits for its pipe.
        Thread.Sleep(3000);
    }

    [ClassCleanup]
    public static void EndTheWindow()
    {
        try { _first?.Kill(); } catch (InvalidOperationException) { }
    }

    [TestMethod]
    public void ARequestIsCarriedToTheWindowAndAnswered()
    {
        var (code, output) = Start("--commands");
        Assert.AreEqual(0, code, output);
        // Only the window registers its commands, so seeing one proves the window answered.
        StringAssert.Contains(output, "switch-tab");
        (code, output) = Start("--do", "setting", "type-ahead-milliseconds", "99999");
        Assert.AreEqual(0, code, output);
        StringAssert.Contains(output, "type-ahead-milliseconds is now 5000, the nearest value allowed");
        Start("--do", "setting", "type-ahead-milliseconds", "reset");
    }

    [TestMethod]
    public void AnUnknownNameIsRefusedWithWhatIsCloseToIt()
    {
        var (code, output) = Start("--do", "switch");
        Assert.AreEqual(1, code, output);
        StringAssert.Contains(output, "There is no command called switch. Close to it: switch-tab");
    }
}
