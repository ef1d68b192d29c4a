// Scratch placeholders for the build; each goes to its own file and this file is deleted.
namespace ExplorerNative {
public enum ListViewMode { Default }
}
