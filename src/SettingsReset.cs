namespace ExplorerNative;

/// <summary>Preferences' reset to defaults: what may stop it, and what stays through it.</summary>
internal static class SettingsReset
{
    public static string? Refusal(Settings settings) => throw new NotImplementedException("Preferences, settings export and import");

    public static Settings Defaults(Settings settings, string tab1, string tab2) => throw new NotImplementedException("Preferences, settings export and import");
}
