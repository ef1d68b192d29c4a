/*
 * Holds the application's preferences as one mutable object whose property initializers supply the
 * values used until something overwrites them. Most properties map one to one onto a JSON key.
 * Width and Height are marked JsonIgnore and are serialized only through the Dimensions string,
 * which both reads and writes them. Lists, arrays and strings without an initializer stay null
 * when nothing is stored, so code reading them has to cope with null. CompressionMode supplies the
 * choices for the four compression properties at the end of the class.
 */
using System.Drawing;
using System.Text.Json.Serialization;

namespace ExplorerNative;

/// <summary>
/// These enums are also saved as numbers, so keep the existing member order when adding values.
/// </summary>
/// <summary>
/// Preferences read and written through SettingsJson. Property initializers are the defaults for
/// any key absent from the file. Renaming a property changes its JSON key, and the old saved value
/// is then lost.
/// </summary>
public partial class Settings
{
    public int Theme { get; set; } = 0;
    public string? CustomTheme { get; set; }
    /// <summary>
    /// Because IconSize is nullable, it keeps 28 when its key is absent but becomes null if the
    /// stored value is an explicit JSON null. Margin, Width, Height and PrimaryDevice behave the
    /// same way.
    /// </summary>
    public int? IconSize { get; set; } = 28;
    public int? Margin { get; set; } = 4;
    /// <summary>
    /// Width and Height are excluded from JSON so that the pair is saved once, as the Dimensions
    /// text.
    /// </summary>
    [JsonIgnore]
    public int? Width { get; set; } = 1150;
    [JsonIgnore]
    public int? Height { get; set; } = 850;
    public string? Dimensions
    {
        // This yields text only when both sides are set. With the defaults it gives "1150x850"; if
        // either side is null, Dimensions is null.
        get => Width is { } w && Height is { } h ? $"{w}x{h}" : null;
        set
        {
            // A null value clears both sides, so a later read of Dimensions also returns null.
            if (value is null) { Width = Height = null; return; }
            // The letter x, a comma and a space all act as separators, and empty pieces are
            // dropped. So "1280, 720" splits into "1280" and "720", which sets Width to 1280 and
            // Height to 720.
            var parts = value.Split(['x', ',', ' '], StringSplitOptions.RemoveEmptyEntries);
            // Anything beyond the first two pieces is ignored, so "800x600x32" gives 800 by 600.
            // With fewer than two pieces, or a piece that is not an integer, neither side changes,
            // and the initializer values or the earlier ones survive.
            if (parts.Length >= 2 && int.TryParse(parts[0], out var w) && int.TryParse(parts[1], out var h)) { Width = w; Height = h; }
        }
    }
    public bool InterruptSpeech { get; set; }
    public bool ShowHiddenFiles { get; set; } = false;
    public bool ShowSystemFiles { get; set; } = false;
    public bool ShowExtensions { get; set; } = false;
    public bool FoldersFirst { get; set; } = true;
    public bool TwoTabs { get; set; } = false;
    public SortColumn SortBy { get; set; } = SortColumn.Name;
    public bool SortAscending { get; set; } = true;
    public Dictionary<string, string>? FolderSorts { get; set; }
    public List<string>? FavouriteFolders { get; set; }
    public SizeUnitStyle SizeUnits { get; set; } = SizeUnitStyle.FullWords;
    public bool VerboseModifiedInfo { get; set; } = false;
    public int FontSize { get; set; } = 10;
    public string? WindowTitle { get; set; }
    /// <summary>
    /// DisplayTitle exists only in memory; unlike WindowTitle, it is never read from or written to
    /// JSON.
    /// </summary>
    [JsonIgnore]
    public string? DisplayTitle { get; set; }
    public bool WrapArrowNavigation { get; set; } = false;
    public int TypeAheadMilliseconds { get; set; } = 1000;
    public bool ConfirmDelete { get; set; } = true;
    public DeleteMode Delete { get; set; } = DeleteMode.RecycleBin;
    public PasteConflictPolicy PasteConflict { get; set; } = PasteConflictPolicy.Ask;
    public bool RememberLastFolder { get; set; } = true;
    public bool CloseToTray { get; set; } = true;
    public bool SelectFirstItemOnNavigate { get; set; } = false;
    public FolderSizeMode FolderSizes { get; set; } = FolderSizeMode.OnDemand;
    public int FolderSizeTimeoutSeconds { get; set; } = 10;
    public int CopyBufferKilobytes { get; set; } = 1024;
    public string? ArchiveFormatId { get; set; }
    /// <summary>
    /// Properties without an initializer, such as this one, take their type's default when their
    /// key is absent: 0 for numbers and enums, false for bools and null for references. So an
    /// absent AudioVolumePercent reads as 0, and ArchiveCompression gets the ArchiveLevel value 0.
    /// </summary>
    public ArchiveLevel ArchiveCompression { get; set; }
    public string? AudioConvertFormat { get; set; }
    public bool AudioConvertSubfolders { get; set; }
    public bool GlobalHotkeyEnabled { get; set; }
    public uint HotkeyModifiers { get; set; }
    public uint HotkeyKey { get; set; }
    public bool AudioPlayerEnabled { get; set; }
    public bool PlayAudioInApp { get; set; }
    public string? AudioExtensions { get; set; }
    public int AudioVolumePercent { get; set; }
    public int AudioFadeInMilliseconds { get; set; }
    public int AudioFadeOutMilliseconds { get; set; }
    public int AudioSeekSeconds { get; set; }
    public int AudioLongSeekSeconds { get; set; }
    public int AudioPlaybackRatePercent { get; set; }
    public bool AudioLimiter { get; set; }
    public int AudioLimiterCeilingPercent { get; set; }
    public int AudioLimiterAttackMicroseconds { get; set; }
    public int AudioLimiterReleaseMilliseconds { get; set; }
    public bool AudioLimiterWholeRange { get; set; }
    public string? AudioLimiterDialogShortcut { get; set; }
    public bool AudioEqualiser { get; set; }
    public int[]? AudioEqualiserBands { get; set; }
    public string? AudioEqualiserDialogShortcut { get; set; }
    public int AudioPitchSemitones { get; set; }
    public string LastPath { get; set; } = "";
    public List<string>? RecentPaths { get; set; }
    public string LastPathRight { get; set; } = "";
    public string[]? TabRoots { get; set; }
    public List<string>? RecentRoots { get; set; }
    public string? CustomPath { get; set; }
    public bool ArrowScaling { get; set; } = true;
    public bool RememberSteps { get; set; } = true;
    public bool HighlightRows { get; set; } = true;
    public bool SortEveryFolderOnOpen { get; set; } = false;
    public bool ShowViewToolbar { get; set; } = true;
    public int WindowX { get; set; } = -1;
    public int WindowY { get; set; } = -1;
    public bool ShortcutNewTab { get; set; } = true;
    public bool ShortcutNewWindow { get; set; } = true;
    public bool ShortcutClose { get; set; } = true;
    public bool ShortcutRuler { get; set; } = true;
    public bool ShortcutTabEdit { get; set; } = true;
    public bool ShortcutSelectAll { get; set; } = true;
    public bool ShortcutResort { get; set; } = true;
    public bool ShortcutAltDSeparator { get; set; } = true;
    public bool ShortcutAltTDuplicate { get; set; } = true;
    public bool ShortcutCtrlUpDuplicate { get; set; } = true;
    public ListViewMode SaveViewMode { get; set; } = ListViewMode.Default;

    public List<string>? Drives { get; set; }
    public List<string>? RecentDrives { get; set; }

    public string[]? TabHistories { get; set; }
    public string[]? TabHistorySels { get; set; }
    public string[]? TabFilters { get; set; }
    /// <summary>
    /// Each slot in TabOffsets and TabModes is itself nullable, so one entry can be null while the
    /// others hold numbers.
    /// </summary>
    public int?[]? TabOffsets { get; set; }
    /// <summary>
    /// Rectangle is the System.Drawing struct, which is the reason for that namespace import.
    /// </summary>
    public List<Rectangle>? WindowBounds { get; set; }
    public int?[]? TabModes { get; set; }
    public List<string>? TestFolderRoots { get; set; }
    public string? PrimarySettingsPath { get; set; }
    public string? SessionName { get; set; }
    /// <summary>
    /// ArrowSortBy is nullable and has no initializer, so it stays null unless a value is stored.
    /// It is kept apart from SortBy, whose default is Name.
    /// </summary>
    public SortColumn? ArrowSortBy { get; set; }
    public bool ArrowSortAscending { get; set; } = true;
    public List<string>? RecentSearches { get; set; }
    public List<string>? RecentSearchesRight { get; set; }
    public string? SearchFolder { get; set; }
    public bool SearchLocation { get; set; }
    public bool SearchSubfolders { get; set; } = true;
    public bool SearchSubfoldersCheckbox { get; set; } = false;
    public string? SearchFolderRight { get; set; }
    public bool SearchRecurse { get; set; } = false;

    /// <summary>
    /// Each size bound is kept as a separate flag, number, unit index and format index. The number
    /// and the indexes are stored as they are whether or not the flag is on.
    /// </summary>
    public bool SearchSizeMinimum { get; set; } = false;
    public double SearchSizeMinimumValue { get; set; } = 0;
    public int SearchSizeMinimumUnit { get; set; } = 0;
    public int SearchSizeMinimumFormatIndex { get; set; } = 0;
    public bool SearchSizeMaximum { get; set; } = false;
    public double SearchSizeMaximumValue { get; set; } = 0;
    public int SearchSizeMaximumUnit { get; set; } = 0;
    public int SearchSizeMaximumFormatIndex { get; set; } = 0;
    public List<string>? SearchSizeMinimumMemo { get; set; }
    public List<string>? SearchSizeMaximumMemo { get; set; }
    public double? SearchSizeMinimumFractionX { get; set; }
    public double? SearchSizeMinimumFractionY { get; set; }
    public double? SearchSizeMaximumFractionX { get; set; }
    public double? SearchSizeMaximumFractionY { get; set; }
    public List<string>? SearchMemo { get; set; }

    public List<string>? SearchMemoRight { get; set; }
    public bool AutoCloseSearch { get; set; } = false;
    public bool Offline { get; set; } = false;
    public bool? PrimaryDevice { get; set; } = true;
    public string? SourcesDir { get; set; }
    public string? DiffPath { get; set; }
    public bool IndexingEnabled { get; set; } = false;
    public int LiveFolderRefreshSeconds { get; set; } = 10;
    public int FolderSizeRefreshSeconds { get; set; } = 30;
    /// <summary>
    /// This setting is stored as free text rather than as an enum, so any string in the file is
    /// kept as it is. When the key is absent, the value is "Off".
    /// </summary>
    public string WindowsSyncStability { get; set; } = "Off";
    public int FolderSizeUpdateSeconds { get; set; } = 30;
    public bool DropboxSyncEnabled { get; set; } = false;
    public string? DropboxFolder { get; set; }
    public string? BackupSettingsDir { get; set; }
    public List<string>? BackupSettingsDirs { get; set; }
    public List<string>? BackupRootDirs { get; set; }
    public bool OfflineAutoDetect { get; set; } = true;
    public bool OpenWithOffdoc { get; set; } = false;
    public string? OpenWithPlayerPath { get; set; }
    public string? Language { get; set; }
    public bool EventLogging { get; set; } = false;
    public bool HealthMonitoring { get; set; } = false;
    public int HealthMonitoringSeconds { get; set; } = 30;
    public bool NotifyOnUpdate { get; set; } = true;
    public bool DateAwareIcons { get; set; } = true;
    public bool ArrowsWrapAroundList { get; set; } = false;

    public CompressionMode ZipCompression { get; set; } = CompressionMode.Off;
    public CompressionMode ZipCompressionTarget { get; set; } = CompressionMode.Replace;
    public CompressionMode ResourceCompression { get; set; } = CompressionMode.Off;
    public CompressionMode ResourceCompressionTarget { get; set; } = CompressionMode.Replace;
    public bool EnableHelpTips { get; set; } = true;
    public bool PrefsMigrationChecked { get; set; } = false;
}

/// <summary>
/// Members take implicit values from 0 for Off to 6 for Replace. Inserting a member in the middle
/// renumbers every member after it. The two Target properties default to Replace, whose value is 6.
/// </summary>
public enum CompressionMode { Off, Extract, CopyOnly, ExtractKeep, ExtractDelete, Never, Replace }
