// Scratch placeholders for the build; each goes to its own file and this file is deleted.
namespace ExplorerNative {
public class GoogleDrive {}
public class DrivePlaced {}
public class DriveCopyReport {}
public class DriveClient {}
public class PcMarks {}
public class DriveSizeItem {}
internal static partial class WinFsp { internal sealed partial class Host { public void Dispose() {} } }
}
