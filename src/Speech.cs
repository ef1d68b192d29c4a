namespace ExplorerNative;

/// <summary>
/// Says a sentence through the screen reader, as a UI Automation notification raised on the
/// window in front. Where EXPLORERNATIVE_SPEECHLOG names a file, each sentence is also appended to
/// it, one line each, for machines with no screen reader to hear it.
/// </summary>
internal static class Speech
{
    private static readonly string? Log = Environment.GetEnvironmentVariable("EXPLORERNATIVE_SPEECHLOG");
    private static readonly object LogGate = new();

    public static void Speak(string text, bool interrupt = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        text = text.Trim();
        if (Log is { Length: > 0 })
        {
            try { lock (LogGate) File.AppendAllText(Log, text.Replace('\n', ' ').Replace('\r', ' ') + Environment.NewLine); }
            catch (IOException) { }
        }
        // A sentence from a background thread is raised on the window's own thread.
        var form = Form.ActiveForm ?? (Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null);
        if (form is null || form.IsDisposed || !form.IsHandleCreated) return;
        void Raise() => form.AccessibilityObject.RaiseAutomationNotification(
            System.Windows.Forms.Automation.AutomationNotificationKind.Other,
            interrupt ? System.Windows.Forms.Automation.AutomationNotificationProcessing.ImportantMostRecent
                      : System.Windows.Forms.Automation.AutomationNotificationProcessing.All,
            text);
        try
        {
            if (form.InvokeRequired) form.BeginInvoke(Raise);
            else Raise();
        }
        catch (Exception e) when (e is InvalidOperationException or ObjectDisposedException) { }
    }
}
