using System.Diagnostics;
using System.Reflection;

namespace ExplorerNative;

/// <summary>Checks the release feed for a newer version, downloads it and starts its installer.</summary>
internal static class Updater
{
    public sealed record Release(string Version, string Notes, string DownloadUrl);

    /// <summary>This build's version, as people read it.</summary>
    public static string CurrentText { get; } =
        (Assembly.GetEntryAssembly() ?? typeof(Updater).Assembly).GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";

    /// <summary>The installer's log, locked to this account; `--read-log` prints it.</summary>
    public static string LogPath => Path.Combine(Settings.AppDataDir, "install.log");

    public static Task<Release?> CheckAsync() => throw new NotImplementedException("Preferences, settings export and import");

    public static Task<string> DownloadAsync(Release release) => throw new NotImplementedException("Preferences, settings export and import");

    public static Process StartInstall(string installer, Release release) => throw new NotImplementedException("Preferences, settings export and import");
}
