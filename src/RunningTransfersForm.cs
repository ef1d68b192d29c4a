namespace ExplorerNative;

/// <summary>The list of transfers running now, each with where it has got to.</summary>
internal sealed class RunningTransfersForm : Form
{
    /// <summary>Shows the list; false, and nothing shown, when nothing is running.</summary>
    public static bool ShowFor(IWin32Window owner) =>
        throw new NotImplementedException("File operations and transfers");

    /// <summary>One sentence for everything running.</summary>
    public static string Overall() =>
        TransferText.Overall(ProgressForm.Running
            .Select(f => (f.Title, f.Last, f.Pause?.IsPaused ?? false))
            .ToList());
}
