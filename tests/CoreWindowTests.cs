/*
 * The tests open a MainForm on a fresh temporary tree and drive it through the same commands a
 * later start hands over, reading the visible list through the StartTests helpers brought in here.
 * WaitFor pumps the window's messages while it polls, so loads, watchers and awaits that return to
 * the test thread can finish between checks. A command that opens a dialog needs Answer armed
 * before it runs, because the dialog's modal loop then holds the thread and only a timer already
 * started can reach it. Spoken lines are checked through TestSetup, counting only from a mark
 * taken just before the action.
 */
using static ExplorerNative.Tests.StartTests;

namespace ExplorerNative.Tests;

/// <summary>The core window's jobs, run through its own commands as a second start would run them.</summary>
[TestClass]
public sealed class CoreWindowTests
{
    /// <summary>
    /// The null-forgiving operator means an unknown id fails with a NullReferenceException rather
    /// than an assertion.
    /// </summary>
    private static void Run(string id, params string[] args) => Commands.Find(id)!.Run(args);

    /// <summary>Answers the next dialog of type T once it shows, from inside its modal loop.</summary>
    internal static void Answer<T>(Action<T> act) where T : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // Only a visible form counts, so a dialog still being built is left for a later tick.
            if (Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible) is not { } form) return;
            // The timer is stopped and disposed before act runs, so a second dialog, or one that
            // act opens, is never answered by this timer.
            timer.Stop();
            timer.Dispose();
            act(form);
        };
        timer.Start();
    }

    internal static void Type(Form dialog, string text)
    {
        // Controls lists each parent before its children, depth first, so this is the first text
        // box in that order; a dialog without an AcceptButton throws on the next line.
        Controls(dialog).OfType<TextBox>().First().Text = text;
        ((Button)dialog.AcceptButton!).PerformClick();
    }

    /// <summary>
    /// The first selected row stands for the caret; an empty string when nothing is selected makes
    /// a name comparison fail, so WaitFor keeps waiting.
    /// </summary>
    private static string Focused(ListView list) =>
        list.SelectedIndices.Count > 0 ? list.Items[list.SelectedIndices[0]].Text : "";

    /// <summary>
    /// At the top, two folders and three files whose sizes are 1, 200 and 3 bytes for file1, file2
    /// and file10, so a size sort and a name sort put the files in different orders. The 3000-byte
    /// report is the only file under Docs.
    /// </summary>
    private static string MakeTree()
    {
        var root = Directory.CreateTempSubdirectory("core").FullName;
        Directory.CreateDirectory(Path.Combine(root, "Docs", "old"));
        Directory.CreateDirectory(Path.Combine(root, "Music"));
        File.WriteAllText(Path.Combine(root, "Docs", "old", "report2024.txt"), new string('r', 3000));
        File.WriteAllText(Path.Combine(root, "file10.txt"), "ten");
        File.WriteAllText(Path.Combine(root, "file2.txt"), new string('2', 200));
        File.WriteAllText(Path.Combine(root, "file1.txt"), "1");
        return root;
    }

    [STATestMethod]
    public void BrowsingGoesInUpAndRemembersWhereItWas()
    {
        var root = MakeTree();
        // The first row is asked for: without it, the caret lands there only when the list takes focus after the rows came.
        using var form = Open(root, s => s.SelectFirstItemOnNavigate = true);
        var list = ShownList(form);
        Assert.IsTrue(WaitFor(() => list.VirtualListSize == 5));
        // Folders come first, and file10 sorts after file2 because digits are compared as numbers.
        CollectionAssert.AreEqual(new[] { "Docs", "Music", "file1.txt", "file2.txt", "file10.txt" }, Rows(list));
        Run("activate");
        Assert.IsTrue(WaitFor(() => Rows(list).SequenceEqual(["old"])), "Enter did not open Docs");
        Run("up-one-level");
        Assert.IsTrue(WaitFor(() => list.VirtualListSize == 5 && Focused(list) == "Docs"), "going up lost the row it came from");
        Run("drives");
        // A drive row begins with its letter and a comma, so C is looked for that way.
        Assert.IsTrue(WaitFor(() => Rows(list).Any(r => r.StartsWith("C,"))), "no drives");
        Run("go", Path.Combine(root, "Docs", "old"));
        Assert.IsTrue(WaitFor(() => Rows(list).SequenceEqual(["report2024.txt"])));
        // A folder that goes away under the window falls back to the nearest one still there.
        Directory.Move(Path.Combine(root, "Docs"), Path.Combine(root, "Moved"));
        Run("refresh");
        // The fallback is the root, where the moved folder now sorts first as Moved.
        Assert.IsTrue(WaitFor(() => Rows(list).Take(2).SequenceEqual(["Moved", "Music"])), "no fall back");
    }

    [STATestMethod]
    public void GoToPathTakesATypedFolder()
    {
        var root = MakeTree();
        using var form = Open(root);
        var list = ShownList(form);
        Assert.IsTrue(WaitFor(() => list.VirtualListSize == 5));
        Answer<PromptForm>(p => Type(p, Path.Combine(root, "Docs")));
        Run("go-to-path");
        Assert.IsTrue(WaitFor(() => Rows(list).SequenceEqual(["old"])));
    }

    [STATestMethod]
    public void EachTabKeepsItsOwnFolderAndTheNextStartGetsThemBack()
    {
        var root = MakeTree();
        var settings = new Settings().Validated();
        settings.TwoTabs = true;
        settings.ShowExtensions = true;
        settings.LastFolder = root;
        settings.LastFolderTab2 = Path.Combine(root, "Docs");
        UseFormsContext();
        using (var form = new MainForm(settings))
        {
            form.Show();
            var first = ShownList(form);
            Assert.IsTrue(WaitFor(() => first.VirtualListSize == 5));
            Run("switch-tab");
            Assert.IsTrue(WaitFor(() => ShownList(form) != first && Rows(ShownList(form)).SequenceEqual(["old"])), "the second tab is not its own folder");
            form.ForceClose();
        }
        // The settings object outlives the first window, and closing it left the second tab, the
        // one switched to, as active.
        Assert.AreEqual(1, settings.ActiveTab);
        using var again = new MainForm(settings);
        again.Show();
        Assert.IsTrue(WaitFor(() => Rows(ShownList(again)).SequenceEqual(["old"])), "the active tab was not restored");
    }

    [STATestMethod]
    public void SortingBySizeIsKeptForTheFolder()
    {
        var root = MakeTree();
        using var form = Open(root);
        var list = ShownList(form);
        Assert.IsTrue(WaitFor(() => list.VirtualListSize == 5));
        Run("sort-this-folder-by-size");
        // Row 2 is the first file after the two folders; 200 bytes beats 3 and 1, so file2.txt
        // leads when the biggest comes first.
        Assert.IsTrue(WaitFor(() => Rows(list)[2] == "file2.txt"), "biggest first was expected: " + string.Join(",", Rows(list)));
        Run("go", Path.Combine(root, "Docs"));
        Run("go", root);
        // Leaving the folder and coming back must bring its size sort back with it.
        Assert.IsTrue(WaitFor(() => list.VirtualListSize == 5 && Rows(list)[2] == "file2.txt"), "the folder's sort was forgotten");
    }

    [STATestMethod]
    public void FilterAndSearchFindWhatTheyAreAskedFor()
    {
        var root = MakeTree();
        using var form = Open(root);
        var list = ShownList(form);
        Assert.IsTrue(WaitFor(() => list.VirtualListSize == 5));
        Answer<FilterForm>(f => Type(f, "file"));
        Run("filter-this-folder");
        // The filter text matches the three files and neither folder.
        Assert.IsTrue(WaitFor(() => Rows(list).SequenceEqual(["file1.txt", "file2.txt", "file10.txt"])), "filter");
        Run("escape");
        Assert.IsTrue(WaitFor(() => list.VirtualListSize == 5), "Escape did not show everything again");
        Answer<PromptForm>(p => Type(p, "report size>1kb"));
        Run("search-here");
        // The search reaches into subfolders: only report2024.txt has "report" in its name and is
        // over 1 KB (3000 bytes), and it is listed by its path relative to the root.
        Assert.IsTrue(WaitFor(() => Rows(list).SequenceEqual([Path.Combine("Docs", "old", "report2024.txt")])), "search");
    }

    [STATestMethod]
    public void FolderSizeIsShownInTheSizeColumn()
    {
        var root = MakeTree();
        using var form = Open(root, s => s.SelectFirstItemOnNavigate = true);
        var list = ShownList(form);
        Assert.IsTrue(WaitFor(() => list.VirtualListSize == 5));
        Assert.IsTrue(WaitFor(() => list.SelectedIndices.Count > 0 && Focused(list) == "Docs"));
        Run("calculate-folder-size");
        // Docs holds just the one 3000-byte report, so its total is formatted the same way the
        // column formats a file size.
        var expected = SizeFormatter.Format(3000, SizeUnitStyle.FullWords);
        Assert.IsTrue(WaitFor(() => list.Items[0].SubItems[1].Text == expected), $"{list.Items[0].SubItems[1].Text} is not {expected}");
    }

    [STATestMethod]
    public void AFileBeingWrittenIsUpdatedInPlaceAndANewFileReloadsTheFolder()
    {
        var root = MakeTree();
        using var form = Open(root);
        var list = ShownList(form);
        Assert.IsTrue(WaitFor(() => list.VirtualListSize == 5));
        int said = TestSetup.SaidSoFar();
        File.AppendAllText(Path.Combine(root, "file1.txt"), new string('1', 9000));
        // file1.txt held 1 byte, so after appending 9000 it holds 9001; it is row 2, after the two
        // folders.
        var expected = SizeFormatter.Format(9001, SizeUnitStyle.FullWords);
        Assert.IsTrue(WaitFor(() => list.Items[2].SubItems[1].Text == expected), $"{list.Items[2].SubItems[1].Text} is not {expected}");
        File.WriteAllText(Path.Combine(root, "file3.txt"), "3");
        Assert.IsTrue(WaitFor(() => list.VirtualListSize == 6), "the new file was not listed");
        // Only the new file said that the folder changed.
        WaitFor(() => false, 1);
        Assert.AreEqual(1, TestSetup.SaidSince(said).Count(s => s.EndsWith(" changed")), string.Join(" | ", TestSetup.SaidSince(said)));
    }

    [STATestMethod]
    public void FavouritesAreAddedGoneToAndRemoved()
    {
        var root = MakeTree();
        // Starting with no favourites makes the root, added next, favourite 1.
        using var form = Open(root, s => s.FavouriteFolders = []);
        var list = ShownList(form);
        Assert.IsTrue(WaitFor(() => list.VirtualListSize == 5));
        Run("add-favourite");
        Run("go", Path.Combine(root, "Docs"));
        Assert.IsTrue(WaitFor(() => list.VirtualListSize == 1));
        Run("favourite-1");
        Assert.IsTrue(WaitFor(() => list.VirtualListSize == 5), "favourite 1 did not go back");
        int said = TestSetup.SaidSoFar();
        Run("remove-favourite");
        CollectionAssert.Contains(TestSetup.SaidSince(said), $"Removed {Path.GetFileName(root)} from favourites.");
    }

    [STATestMethod]
    public void SelectionAndTheFolderAreSaid()
    {
        var root = MakeTree();
        using var form = Open(root);
        var list = ShownList(form);
        Assert.IsTrue(WaitFor(() => list.VirtualListSize == 5));
        int said = TestSetup.SaidSoFar();
        Run("select-all");
        Run("announce-current-folder");
        var lines = TestSetup.SaidSince(said);
        // All five rows of the root are selected.
        CollectionAssert.Contains(lines, "Selected 5 items");
        CollectionAssert.Contains(lines, $"{root}, 5 items");
    }
}
