namespace ExplorerNative;

/// <summary>
/// The window a transfer shows while it runs: a bar, or a moving bar while the total is not
/// known, the line that says where it has got to, pause (P) and cancel. It does not block the
/// main window, and every one that is open is listed in <see cref="Running"/>.
/// </summary>
internal sealed class ProgressForm : Form
{
    private static readonly List<ProgressForm> _running = [];

    /// <param name="showReplace">Whether the window offers to change the conflict choice while
    /// the transfer runs.</param>
    public ProgressForm(string title, Settings settings, CancellationTokenSource cts, bool showReplace)
    {
        throw new NotImplementedException("File operations and transfers");
    }

    /// <summary>The transfer windows open now, oldest first.</summary>
    public static IReadOnlyList<ProgressForm> Running
    {
        get { lock (_running) return _running.ToArray(); }
    }

    /// <summary>What the transfer is, as its window is titled.</summary>
    public string Title { get; private set; } = "";

    /// <summary>The last report, or null before the first.</summary>
    public TransferProgress? Last { get; private set; }

    /// <summary>The transfer's pause switch; null for a transfer that cannot pause.</summary>
    public TransferPause? Pause { get; set; }

    /// <summary>Shows a report; called on the window's thread.</summary>
    public void Update(TransferProgress progress) =>
        throw new NotImplementedException("File operations and transfers");

    /// <summary>The transfer is over, however it ended: the window closes and leaves the list.</summary>
    public void Finish() =>
        throw new NotImplementedException("File operations and transfers");

    /// <summary>Cancels the transfer as the Cancel button does, without asking.</summary>
    public void CancelTransfer() =>
        throw new NotImplementedException("File operations and transfers");
}
