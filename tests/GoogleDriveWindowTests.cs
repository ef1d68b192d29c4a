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
        // The window settles (its selection and speech) before it is closed.
        StartTests.WaitFor(() => false, 1);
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
    }

    [STATestMethod]
    public void AFolderOnDriveIsSizedFromDrive()
    {
        var (form, drive) = Open();
        using var _ = form;
        using var __ = drive;
        string folder = DriveStandIn.Shared.NewFolder(drive, "window-size");
        Directory.CreateDirectory(Path.Combine(DriveStandIn.Shared.OnDisk(drive, folder), "box"));
        File.WriteAllBytes(Path.Combine(DriveStandIn.Shared.OnDisk(drive, folder), "box", "k.bin"), new byte[2048]);
        var list = StartTests.ShownList(form);
        Run(form, "go", folder);
        Assert.IsTrue(StartTests.WaitFor(() => StartTests.Rows(list).Contains("box")));
        Run(form, "calculate-folder-size", folder + "\\box");
        Assert.IsTrue(StartTests.WaitFor(() => list.Items[0].SubItems[1].Text.StartsWith("2 ")),
            "the size shown is " + list.Items[0].SubItems[1].Text);
    }
}
