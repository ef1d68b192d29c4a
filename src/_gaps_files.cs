// Scratch placeholders for the build; each goes to its own file and this file is deleted.
namespace ExplorerNative {
public class ArchiveEntryInfo {}
public class ConflictLog {}
public class ConflictOutcomes {}
public class FolderSizeCalculator {}
public class ClipState {}
}
