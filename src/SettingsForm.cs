namespace ExplorerNative;

/// <summary>Preferences: a page for each group of settings. OK saves, Yes imports, Retry resets.</summary>
internal sealed partial class SettingsForm : Form
{
    public bool OpenShortcutsWhenShown { get; init; }
    public Action<IWin32Window>? ExportRequested { get; set; }
    public string? ImportPath { get; private set; }
    /// <summary>The working copy every page edits; what OK hands back.</summary>
    public Settings Result { get; private set; }

    public SettingsForm(Settings settings, string? startCategory)
    {
        Result = settings.Clone();
        throw new NotImplementedException("Preferences, settings export and import");
    }

    // Each area's own controls, added after the plain fields of its page. A page is a top-down
    // FlowLayoutPanel; the controls read and write Result.
    partial void AddGoogleDriveControls(FlowLayoutPanel page);
    partial void AddFileServerControls(FlowLayoutPanel page);
    partial void AddAiControls(FlowLayoutPanel page);
    partial void AddAppleMusicControls(FlowLayoutPanel page);
}
