namespace ExplorerNative;

/// <summary>Preferences: a page for each group of settings. OK saves, Yes imports, Retry resets.</summary>
internal sealed class SettingsForm : Form
{
    public bool OpenShortcutsWhenShown { get; init; }
    public Action<IWin32Window>? ExportRequested { get; set; }
    public string? ImportPath { get; private set; }
    public Settings Result { get; private set; }

    public SettingsForm(Settings settings, string? startCategory)
    {
        Result = settings.Clone();
        throw new NotImplementedException("Preferences, settings export and import");
    }
}
