namespace ExplorerNative;

/// <summary>How a list is shown when saved; only the default view exists.</summary>
public enum ListViewMode { Default }
