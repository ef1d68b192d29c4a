namespace ExplorerNative;

/// <summary>Preferences' reset to defaults: what may stop it, and what stays through it.</summary>
internal static class SettingsReset
{
    /// <summary>
    /// Why the preferences can't be reset now, or null when they can. A reset switches Google Drive
    /// off, so it waits while a synced folder is still syncing.
    /// </summary>
    public static string? Refusal(Settings settings)
    {
        int syncing = settings.GoogleDriveEnabled ? settings.DriveSyncPairs.Count(p => !p.Paused) : 0;
        if (syncing == 0) return null;
        return (syncing == 1 ? "A folder is" : $"{syncing} folders are")
            + " syncing with Google Drive, and resetting the preferences would switch Google Drive off. Pause syncing first, then reset.";
    }

    /// <summary>
    /// The defaults, keeping what is this PC's and this window's rather than a preference: the
    /// folders the tabs show, the window's place and size, the favourites, the synced folders, the
    /// Drive letter, the file servers' own keys, and where the program lives.
    /// </summary>
    public static Settings Defaults(Settings settings, string tab1, string tab2)
    {
        var fresh = new Settings
        {
            LastFolder = tab1 ?? "",
            LastFolderTab2 = tab2 ?? "",
            FocusedPathTab1 = settings.FocusedPathTab1,
            FocusedPathTab2 = settings.FocusedPathTab2,
            FoldersTakenAt = settings.FoldersTakenAt,
            ActiveTab = settings.ActiveTab,
            WindowX = settings.WindowX,
            WindowY = settings.WindowY,
            WindowWidth = settings.WindowWidth,
            WindowHeight = settings.WindowHeight,
            FavouriteFolders = settings.FavouriteFolders is null ? null : [.. settings.FavouriteFolders],
            DriveSyncPairs = settings.Clone().DriveSyncPairs,
            GoogleDriveLetter = settings.GoogleDriveLetter,
            SftpServerHostKey = settings.SftpServerHostKey,
            FtpServerCertificate = settings.FtpServerCertificate,
            RegisteredExePath = settings.RegisteredExePath,
            DisplayTitle = settings.DisplayTitle,
            InitialFolderOverride = settings.InitialFolderOverride,
        };
        return fresh.Validated();
    }
}
