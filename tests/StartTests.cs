using System.Diagnostics;

namespace ExplorerNative.Tests;

[TestClass]
public sealed class StartTests
{
    internal static ListView ShownList(Control root)
    {
        Assert.IsTrue(WaitFor(() => Controls(root).OfType<ListView>().Any(l => l.Visible)), "no list is shown");
        return Controls(root).OfType<ListView>().First(l => l.Visible);
    }

    internal static IEnumerable<Control> Controls(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => Controls(c).Prepend(c));

    /// <summary>
    /// Pumps the window's messages until the condition holds or the time is up. A condition that
    /// throws (a list caught mid-change) counts as not yet.
    /// </summary>
    internal static bool WaitFor(Func<bool> condition, int seconds = 30)
    {
        var clock = Stopwatch.StartNew();
        while (!Holds(condition))
        {
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    private static bool Holds(Func<bool> condition)
    {
        try { return condition(); }
        catch (ArgumentOutOfRangeException) { return false; }
    }

    /// <summary>
    /// Gives the test's thread the Windows Forms context for good, so the window's awaits come
    /// back to it as they do in the program: without it, every message loop (a dialog, DoEvents)
    /// puts the test runner's context back, and the window's work carries on on pool threads.
    /// </summary>
    internal static void UseFormsContext()
    {
        WindowsFormsSynchronizationContext.AutoInstall = false;
        if (SynchronizationContext.Current is not WindowsFormsSynchronizationContext)
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    }

    internal static MainForm Open(string folder, Action<Settings>? change = null)
    {
        UseFormsContext();
        var settings = new Settings().Validated();
        settings.InitialFolderOverride = folder;
        settings.ShowExtensions = true;
        settings.RememberLastFolder = false;
        change?.Invoke(settings);
        var form = new MainForm(settings);
        form.Show();
        return form;
    }

    internal static List<string> Rows(ListView list) =>
        Enumerable.Range(0, list.VirtualListSize).Select(i => list.Items[i].Text).ToList();

    [STATestMethod]
    public void TheWindowListsTheFolderItIsStartedWith()
    {
        var folder = Directory.CreateTempSubdirectory("start").FullName;
        File.WriteAllText(Path.Combine(folder, "one.txt"), "1");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        using var form = Open(folder);
        var list = ShownList(form);
        Assert.IsTrue(WaitFor(() => list.VirtualListSize == 2), "the rows never arrived");
        CollectionAssert.AreEqual(new[] { "sub", "one.txt" }, Rows(list));
    }
}
