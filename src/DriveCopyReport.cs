namespace ExplorerNative;

/// <summary>What a copy within Drive says as it goes, item by item.</summary>
internal sealed class DriveCopyReport
{
    /// <summary>An item is about to be copied; its name.</summary>
    public Action<string>? OnStarting { get; set; }

    /// <summary>An item was copied; its name and size in bytes.</summary>
    public Action<string, long>? OnCopied { get; set; }

    /// <summary>An item could not be copied; its name and why.</summary>
    public Action<string, string>? OnFailed { get; set; }
}
