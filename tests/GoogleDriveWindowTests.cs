namespace ExplorerNative.Tests;

/// <summary>Google Drive in the window: its commands on the letter, against the stand-in.</summary>
[TestClass]
public sealed class GoogleDriveWindowTests
{
    private const string Letter = "Q:";

    /// <summary>A window with Drive on the letter, which shows the stand-in's folder, opened on a local folder.</summary>
    private static (MainForm Form, GoogleDrive Drive) Open()
    {
        var standIn = DriveStandIn.Shared;
        standIn.ShowOnLetter(Letter);
        var drive = standIn.Drive(Letter);
        var form = StartTests.Open(Directory.CreateTempSubdirectory("drive-window").FullName, s =>
        {
            s.ConfirmDelete = false;
            s.GoogleDriveEnabled = true;
            s.GoogleDriveLetter = Letter;
        });
        form.Drive = drive;
        Assert.IsTrue(StartTests.WaitFor(() => drive.LetterShown), "the letter never showed");
        return (form, drive);
    }

    /// <summary>Lets the window finish what the last command started (a refresh, its speech) before it is closed.</summary>
    private static void Settle() => StartTests.WaitFor(() => false, 2);

    /// <summary>Runs a command as a later start hands it over: the items given are selected first.</summary>
    private static void Run(MainForm form, string command, params string[] items) =>
        form.RunCommandFromOutside(Commands.Find(command)!, items);

    [STATestMethod]
    public void DriveIsBrowsedOnItsLetter()
    {
        var (form, drive) = Open();
        using var _ = form;
        using var __ = drive;
        string folder = DriveStandIn.Shared.NewFolder(drive, "window-browse");
        File.WriteAllText(Path.Combine(DriveStandIn.Shared.OnDisk(drive, folder), "seen.txt"), "seen");
        var list = StartTests.ShownList(form);
        Run(form, "go", folder);
        Assert.IsTrue(StartTests.WaitFor(() => StartTests.Rows(list).SequenceEqual(["seen.txt"])), string.Join(",", StartTests.Rows(list)));
        Assert.IsNotNull(drive.KnownIdOf(folder + "\\seen.txt"), "Drive listed the folder as the window read it");
        Settle();
    }

    [STATestMethod]
    public void DeletingOnDriveTrashesItAndRestoreBringsItBack()
    {
        var (form, drive) = Open();
        using var _ = form;
        using var __ = drive;
        string folder = DriveStandIn.Shared.NewFolder(drive, "window-delete");
        string disk = DriveStandIn.Shared.OnDisk(drive, folder);
        File.WriteAllText(Path.Combine(disk, "bin-me.txt"), "x");
        var list = StartTests.ShownList(form);
        Run(form, "go", folder);
        Assert.IsTrue(StartTests.WaitFor(() => StartTests.Rows(list).Contains("bin-me.txt")));
        Run(form, "delete", folder + "\\bin-me.txt");
        Assert.IsTrue(StartTests.WaitFor(() => File.Exists(Path.Combine(DriveStandIn.Shared.Folder, "Trash", "bin-me.txt"))));
        Assert.IsFalse(File.Exists(Path.Combine(disk, "bin-me.txt")));
        Run(form, "restore", Letter + "\\Trash\\bin-me.txt");
        Assert.IsTrue(StartTests.WaitFor(() => File.Exists(Path.Combine(disk, "bin-me.txt"))));
        Settle();
    }

    [STATestMethod]
    public void AnEmptyingOfTheTrashLeftByAQuitIsCarriedOn()
    {
        var (form, drive) = Open();
        using var _ = form;
        using var __ = drive;
        string folder = DriveStandIn.Shared.NewFolder(drive, "window-carry");
        File.WriteAllText(Path.Combine(DriveStandIn.Shared.OnDisk(drive, folder), "old.txt"), "o");
        Assert.IsTrue(drive.TrashPath(folder + "\\old.txt").GetAwaiter().GetResult());
        // As a quit in the middle of emptying the trash leaves it for the next start.
        CarryOnTransfers.Save([new CarryOnTransfers.Job(CarryOnTransfers.Kind.EmptyTrash, [], Letter, "")]);
        form.CarryOnAfterRestart();
        Assert.IsTrue(StartTests.WaitFor(() => Directory.GetFileSystemEntries(Path.Combine(DriveStandIn.Shared.Folder, "Trash")).Length == 0));
        Settle();
    }
}
