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

    /// <summary>Pumps the window's messages until the condition holds or the time is up.</summary>
    internal static bool WaitFor(Func<bool> condition, int seconds = 30)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    internal static MainForm Open(string folder, Action<Settings>? change = null)
    {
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
