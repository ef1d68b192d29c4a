using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ExplorerNative;

/// <summary>
/// The rest of the preferences, and how they are read, checked, saved, exported and imported. The
/// file lives in <see cref="AppDataDir"/> and is locked to this account through DPAPI.
/// </summary>
public partial class Settings
{
    public bool SpeakEnabled { get; set; } = true;
    /// <summary>Ids of the sentences that also go to the notification centre, ';'-separated.</summary>
    public string WindowsNotifications { get; set; } = "";
    public string StartPath { get; set; } = "";
    public string LastFolder { get; set; } = "";
    public string LastFolderTab2 { get; set; } = "";
    public string FocusedPathTab1 { get; set; } = "";
    public string FocusedPathTab2 { get; set; } = "";
    public int ActiveTab { get; set; }
    public int WindowWidth { get; set; } = 1150;
    public int WindowHeight { get; set; } = 850;
    /// <summary>When the remembered folders were taken, in UTC ticks.</summary>
    public long FoldersTakenAt { get; set; }
    /// <summary>The program the settings were last saved by.</summary>
    public string RegisteredExePath { get; set; } = "";
    /// <summary>A folder handed in on the command line; it wins over the remembered one, once.</summary>
    [JsonIgnore]
    public string? InitialFolderOverride { get; set; }
    /// <summary>Where a newer version is looked for: the project's latest release on GitHub.</summary>
    public string UpdateFeed { get; set; } = "https://api.github.com/repos/example-user/explorer-native/releases/latest";

    public bool GoogleDriveEnabled { get; set; }
    public string GoogleDriveLetter { get; set; } = "";
    public List<DriveSyncPair> DriveSyncPairs { get; set; } = [];
    /// <summary>
    /// Where Google Drive is asked: Google's own API host, whose sign-in goes to Google's sign-in
    /// hosts. Any other address (such as a stand-in at http://127.0.0.1:PORT) serves the API, the
    /// uploads and the sign-in all from itself.
    /// </summary>
    public string GoogleDriveServer { get; set; } = GoogleAuth.GoogleApiHost;

    public string AudioOutputDeviceId { get; set; } = "";
    public int AudioPrefetchKilobytes { get; set; } = 512;
    public bool AudioSilenceReduction { get; set; }
    /// <summary>How far below full scale counts as silence, in decibels (a negative number).</summary>
    public int AudioSilenceThresholdDecibels { get; set; } = -48;
    /// <summary>How long a silence lasts before it is shortened.</summary>
    public int AudioSilenceMinimumMilliseconds { get; set; } = 400;
    /// <summary>How much of each shortened silence is still played.</summary>
    public int AudioSilenceLeaveMilliseconds { get; set; } = 150;
    public int AudioSilenceFadeOutMilliseconds { get; set; } = 20;
    public int AudioSilenceFadeInMilliseconds { get; set; } = 20;
    /// <summary>Whether a pitch change also changes the speed, as a record played faster does.</summary>
    public bool AudioPitchMovesTempo { get; set; }
    /// <summary>How many percent one press of volume up or down moves.</summary>
    public int AudioVolumeStepPercent { get; set; } = 10;
    /// <summary>How many percent one press of faster or slower moves.</summary>
    public int AudioSpeedStepPercent { get; set; } = 10;
    // The player's keys, taken anywhere in Windows; empty means none.
    public string AudioPlayPauseShortcut { get; set; } = "MediaPlayPause";
    public string AudioStopShortcut { get; set; } = "MediaStop";
    public string AudioVolumeUpShortcut { get; set; } = "Ctrl+Alt+PageUp";
    public string AudioVolumeDownShortcut { get; set; } = "Ctrl+Alt+PageDown";
    public string AudioMuteShortcut { get; set; } = "Ctrl+Alt+End";
    public string AudioSeekBackwardShortcut { get; set; } = "Ctrl+Alt+Left";
    public string AudioSeekForwardShortcut { get; set; } = "Ctrl+Alt+Right";
    public string AudioSeekBackwardLongShortcut { get; set; } = "Ctrl+Alt+Shift+Left";
    public string AudioSeekForwardLongShortcut { get; set; } = "Ctrl+Alt+Shift+Right";
    public string AudioRestartTrackShortcut { get; set; } = "Ctrl+Alt+Home";
    public string AudioSpeedUpShortcut { get; set; } = "Ctrl+Alt+Shift+Up";
    public string AudioSpeedDownShortcut { get; set; } = "Ctrl+Alt+Shift+Down";
    public string AudioToggleRepeatShortcut { get; set; } = "Ctrl+Alt+Shift+R";
    public string AudioWhatIsPlayingShortcut { get; set; } = "Ctrl+Alt+Shift+W";
    public string AudioSayElapsedShortcut { get; set; } = "Ctrl+Alt+Shift+E";
    public string AudioSayRemainingShortcut { get; set; } = "Ctrl+Alt+Shift+M";
    public string AudioSayTotalShortcut { get; set; } = "Ctrl+Alt+Shift+G";
    public string AudioSpeedDialogShortcut { get; set; } = "Ctrl+Alt+Shift+S";
    public string AudioDeviceDialogShortcut { get; set; } = "Ctrl+Alt+Shift+D";
    public string AudioPitchDialogShortcut { get; set; } = "Ctrl+Alt+Shift+P";
    public string AudioSilenceDialogShortcut { get; set; } = "Ctrl+Alt+Shift+O";
    public string AudioNextTrackShortcut { get; set; } = "MediaNextTrack";
    public string AudioPreviousTrackShortcut { get; set; } = "MediaPreviousTrack";
    public string AudioToggleShuffleShortcut { get; set; } = "Ctrl+Alt+Shift+H";
    public string AudioUpNextShortcut { get; set; } = "Ctrl+Alt+Shift+N";
    public string AudioLyricsShortcut { get; set; } = "Ctrl+Alt+Shift+Y";

    public bool SmbServerEnabled { get; set; }
    public string SmbServerFolder { get; set; } = "";
    public int SmbServerPort { get; set; } = 4450;
    public string SmbServerShare { get; set; } = "Shared";
    public string SmbServerUser { get; set; } = "";
    public string SmbServerPassword { get; set; } = "";
    public bool SmbServerReadOnly { get; set; }
    public bool FtpServerEnabled { get; set; }
    public string FtpServerFolder { get; set; } = "";
    public int FtpServerPort { get; set; } = 2121;
    public string FtpServerUser { get; set; } = "";
    public string FtpServerPassword { get; set; } = "";
    public bool FtpServerReadOnly { get; set; }
    public bool FtpServerEncryptedOnly { get; set; }
    public string FtpServerCertificate { get; set; } = "";
    public bool SftpServerEnabled { get; set; }
    public string SftpServerFolder { get; set; } = "";
    public int SftpServerPort { get; set; } = 2222;
    public string SftpServerUser { get; set; } = "";
    public string SftpServerPassword { get; set; } = "";
    public bool SftpServerReadOnly { get; set; }
    public string SftpServerHostKey { get; set; } = "";
    /// <summary>Whether the file servers' ports are also forwarded through Tailscale.</summary>
    public bool FileServersUseTailscale { get; set; }
    /// <summary>Where tailscale.exe is; empty for where Tailscale installs itself, or the PATH.</summary>
    public string TailscaleExePath { get; set; } = "";

    /// <summary>The provider that describes pictures, by name; empty when none is set up.</summary>
    public string AiActiveProvider { get; set; } = "";
    public string AiClaudeKey { get; set; } = "";
    public string AiGeminiKey { get; set; } = "";
    public string AiOpenAIKey { get; set; } = "";
    public string AiOpenRouterKey { get; set; } = "";
    public string AiClaudeModel { get; set; } = "";
    public string AiGeminiModel { get; set; } = "";
    public string AiOpenAIModel { get; set; } = "";
    public string AiOpenRouterModel { get; set; } = "";
    public bool AiDescribeOnEnter { get; set; }
    public bool AiBriefFirst { get; set; } = true;
    /// <summary>Where the AI providers are asked: empty for each provider's own address, or one
    /// address that serves them all, each under its own prefix (/claude, /gemini, /openai,
    /// /openrouter), as the stand-in in stubs/ai does.</summary>
    public string AiServer { get; set; } = "";

    public AiProvider? AiActive() =>
        Enum.TryParse(AiActiveProvider, true, out AiProvider p) && AiKeyFor(p).Trim().Length > 0 ? p : null;

    public string AiKeyFor(AiProvider provider) => provider switch
    {
        AiProvider.Claude => AiClaudeKey,
        AiProvider.Gemini => AiGeminiKey,
        AiProvider.OpenAI => AiOpenAIKey,
        _ => AiOpenRouterKey,
    } ?? "";

    public string AiModelFor(AiProvider provider) => provider switch
    {
        AiProvider.Claude => AiClaudeModel,
        AiProvider.Gemini => AiGeminiModel,
        AiProvider.OpenAI => AiOpenAIModel,
        _ => AiOpenRouterModel,
    } ?? "";

    /// <summary>The Apple Music sign-in: the media-user-token of music.apple.com's cookies; empty when
    /// not signed in.</summary>
    public string AppleMusicToken { get; set; } = "";
    /// <summary>Where Apple Music's web service is asked: Apple's own, or the stand-in in stubs/applemusic.</summary>
    public string AppleMusicWebService { get; set; } = "https://amp-api.music.apple.com";
    /// <summary>Apple Music's web player, whose script gives the developer token.</summary>
    public string AppleMusicWebPlayer { get; set; } = "https://music.apple.com";
    /// <summary>Whether Apple Music plays the rest of a list shuffled.</summary>
    public bool AppleMusicShuffle { get; set; }
    /// <summary>Apple Music's repeat: Off, All or One.</summary>
    public string AppleMusicRepeat { get; set; } = "Off";

    /// <summary>The folder this account's settings and caches live in.</summary>
    public static string AppDataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ExplorerNative");

    private static string FilePath => Path.Combine(AppDataDir, "settings.json");

    private static readonly SettingsJson Json = new(new JsonSerializerOptions { WriteIndented = true });

    // The export carries the Google client under these keys, beside the settings themselves.
    private const string ClientIdKey = "GoogleClientId";
    private const string ClientSecretKey = "GoogleClientSecret";

    /// <summary>The saved settings, or the defaults when there are none or they can't be read.</summary>
    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var text = Encoding.UTF8.GetString(ProtectedFile.ReadAllBytes(FilePath));
                if (JsonSerializer.Deserialize(text, Json.Settings) is { } loaded) return loaded.Validated();
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException or JsonException) { }
        return new Settings().Validated();
    }

    /// <summary>Writes the settings to disk; throws when they could not be written.</summary>
    public void Save()
    {
        lock (SaveGate)
        {
            Directory.CreateDirectory(AppDataDir);
            ProtectedFile.WriteAllBytes(FilePath, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this, Json.Settings)));
        }
    }
    private static readonly object SaveGate = new();

    /// <summary>An independent copy, runtime-only values included.</summary>
    public Settings Clone()
    {
        var copy = JsonSerializer.Deserialize(JsonSerializer.Serialize(this, Json.Settings), Json.Settings)!;
        copy.DisplayTitle = DisplayTitle;
        copy.InitialFolderOverride = InitialFolderOverride;
        return copy;
    }

    /// <summary>Puts every number back into the range the app works with, and returns these settings.</summary>
    public Settings Validated()
    {
        FontSize = FontSize <= 0 ? 10 : Math.Clamp(FontSize, 7, 24);
        TypeAheadMilliseconds = TypeAheadMilliseconds <= 0 ? 1000 : Math.Clamp(TypeAheadMilliseconds, 250, 5000);
        if (!Enum.IsDefined(FolderSizes)) FolderSizes = FolderSizeMode.OnDemand;
        FolderSizeTimeoutSeconds = Math.Clamp(FolderSizeTimeoutSeconds, 1, 600);
        CopyBufferKilobytes = Math.Clamp(CopyBufferKilobytes, 64, 65536);
        ActiveTab = Math.Clamp(ActiveTab, 0, 1);
        WindowWidth = Math.Max(WindowWidth, 520);
        WindowHeight = Math.Max(WindowHeight, 380);
        AudioPrefetchKilobytes = Math.Clamp(AudioPrefetchKilobytes, 0, 65536);
        AudioSilenceThresholdDecibels = Math.Clamp(AudioSilenceThresholdDecibels, -90, -6);
        AudioSilenceMinimumMilliseconds = Math.Clamp(AudioSilenceMinimumMilliseconds, 50, 10000);
        AudioSilenceLeaveMilliseconds = Math.Clamp(AudioSilenceLeaveMilliseconds, 0, 5000);
        AudioSilenceFadeOutMilliseconds = Math.Clamp(AudioSilenceFadeOutMilliseconds, 0, 1000);
        AudioSilenceFadeInMilliseconds = Math.Clamp(AudioSilenceFadeInMilliseconds, 0, 1000);
        // The player's numbers in SettingsData load as 0 from a file that lacks them: 0 is then the default.
        AudioVolumePercent = AudioVolumePercent <= 0 ? 100 : Math.Min(AudioVolumePercent, 1000);
        AudioSeekSeconds = AudioSeekSeconds <= 0 ? 5 : Math.Min(AudioSeekSeconds, 600);
        AudioLongSeekSeconds = AudioLongSeekSeconds <= 0 ? 30 : Math.Min(AudioLongSeekSeconds, 3600);
        AudioPlaybackRatePercent = AudioPlaybackRatePercent <= 0 ? 100 : Math.Clamp(AudioPlaybackRatePercent, 25, 400);
        AudioPitchSemitones = Math.Clamp(AudioPitchSemitones, -12, 12);
        AudioFadeInMilliseconds = Math.Clamp(AudioFadeInMilliseconds, 0, 10000);
        AudioFadeOutMilliseconds = Math.Clamp(AudioFadeOutMilliseconds, 0, 10000);
        AudioLimiterCeilingPercent = AudioLimiterCeilingPercent <= 0 ? 90 : Math.Clamp(AudioLimiterCeilingPercent, 10, 100);
        AudioLimiterAttackMicroseconds = AudioLimiterAttackMicroseconds <= 0 ? 500 : Math.Min(AudioLimiterAttackMicroseconds, 100000);
        AudioLimiterReleaseMilliseconds = AudioLimiterReleaseMilliseconds <= 0 ? 250 : Math.Min(AudioLimiterReleaseMilliseconds, 5000);
        if (AudioEqualiserBands is { } bands)
            AudioEqualiserBands = Enumerable.Range(0, Equaliser.Bands).Select(b => b < bands.Length ? Math.Clamp(bands[b], -24, 24) : 0).ToArray();
        AudioVolumeStepPercent = AudioVolumeStepPercent <= 0 ? 10 : Math.Clamp(AudioVolumeStepPercent, 1, 100);
        AudioSpeedStepPercent = AudioSpeedStepPercent <= 0 ? 10 : Math.Clamp(AudioSpeedStepPercent, 1, 100);
        SmbServerPort = Math.Clamp(SmbServerPort, 1, 65535);
        FtpServerPort = Math.Clamp(FtpServerPort, 1, 65535);
        SftpServerPort = Math.Clamp(SftpServerPort, 1, 65535);
        DriveSyncPairs ??= [];
        return this;
    }

    /// <summary>The settings as an export file's text, with the Google client when there is one.</summary>
    public string ToExportJson((string Id, string Secret)? client)
    {
        var node = JsonNode.Parse(JsonSerializer.Serialize(this, Json.Settings))!.AsObject();
        if (client is var (id, secret))
        {
            node[ClientIdKey] = id;
            node[ClientSecretKey] = secret;
        }
        return node.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// The text of a chosen settings file: an export as it is, or this account's own locked file
    /// opened. A file locked to another account throws <see cref="CryptographicException"/>.
    /// </summary>
    public static string ExportFileText(byte[] bytes)
    {
        var text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        if (text.TrimStart().StartsWith('{')) return text;
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser));
    }

    /// <summary>The settings an export holds, or null with the problem (null for "not settings").</summary>
    public static Settings? FromExportJson(string text, out string? problem)
    {
        problem = null;
        try
        {
            // A file that names none of the settings is some other JSON, not an export.
            if (JsonNode.Parse(text) is not JsonObject node
                || !node.Any(p => SettingCommands.Find(p.Key) is not null)) return null;
            return JsonSerializer.Deserialize(text, Json.Settings)?.Validated();
        }
        catch (JsonException e)
        {
            problem = "That settings file could not be read, so nothing was changed: " + e.Message;
            return null;
        }
    }

    /// <summary>The Google client an export carries, if any.</summary>
    public static (string Id, string Secret)? GoogleClientInExport(string text)
    {
        try
        {
            if (JsonNode.Parse(text) is JsonObject node
                && node[ClientIdKey]?.GetValue<string>() is { Length: > 0 } id
                && node[ClientSecretKey]?.GetValue<string>() is { Length: > 0 } secret)
                return (id, secret);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { }
        return null;
    }

    /// <summary>
    /// Gets imported settings ready to replace the live ones: what belongs to this PC stays, and a
    /// synced folder that is not on this PC is paused. Returns how many were paused.
    /// </summary>
    public static int PrepareImport(Settings live, Settings imported, Func<string, bool> folderExists)
    {
        imported.RegisteredExePath = live.RegisteredExePath;
        imported.DisplayTitle = live.DisplayTitle;
        imported.AudioOutputDeviceId = live.AudioOutputDeviceId;
        imported.GoogleDriveLetter = live.GoogleDriveLetter;
        int paused = 0;
        foreach (var pair in imported.DriveSyncPairs)
        {
            if (pair.Paused || folderExists(pair.LocalFolder)) continue;
            pair.Paused = true;
            paused++;
        }
        return paused;
    }

    /// <summary>
    /// The live settings with only what changed between before and after put on top, so a change
    /// made elsewhere while a dialog was open is not undone by it.
    /// </summary>
    public static Settings WithChanges(Settings live, Settings before, Settings after)
    {
        var was = JsonNode.Parse(JsonSerializer.Serialize(before, Json.Settings))!.AsObject();
        var now = JsonNode.Parse(JsonSerializer.Serialize(after, Json.Settings))!.AsObject();
        var result = JsonNode.Parse(JsonSerializer.Serialize(live, Json.Settings))!.AsObject();
        foreach (var (key, value) in now)
            if (!JsonNode.DeepEquals(was[key], value)) result[key] = value?.DeepClone();
        var merged = result.Deserialize(Json.Settings)!;
        merged.DisplayTitle = live.DisplayTitle;
        merged.InitialFolderOverride = live.InitialFolderOverride;
        return merged;
    }
}
