namespace ExplorerNative;

/// <summary>
/// The words for each audio action in the Audio menu, and the key it is bound to.
/// </summary>
internal static class AudioActions
{
    /// <summary>
    /// One action's menu words. AlternateMenuText is the other state's: Play for Play/Pause,
    /// Unmute for Mute; for the rest it is the same as MenuText.
    /// </summary>
    public sealed record Info(AudioAction Action, string MenuText, string AlternateMenuText)
    {
        /// <summary>The key bound to the action in these settings, or null when none is.</summary>
        public string? Get(Settings settings) => Action switch
        {
            AudioAction.PlayPause => settings.AudioPlayPauseShortcut,
            AudioAction.Stop => settings.AudioStopShortcut,
            AudioAction.VolumeUp => settings.AudioVolumeUpShortcut,
            AudioAction.VolumeDown => settings.AudioVolumeDownShortcut,
            AudioAction.Mute => settings.AudioMuteShortcut,
            AudioAction.SeekBackward => settings.AudioSeekBackwardShortcut,
            AudioAction.SeekForward => settings.AudioSeekForwardShortcut,
            AudioAction.SeekBackwardLong => settings.AudioSeekBackwardLongShortcut,
            AudioAction.SeekForwardLong => settings.AudioSeekForwardLongShortcut,
            AudioAction.RestartTrack => settings.AudioRestartTrackShortcut,
            AudioAction.SpeedUp => settings.AudioSpeedUpShortcut,
            AudioAction.SpeedDown => settings.AudioSpeedDownShortcut,
            AudioAction.ToggleRepeat => settings.AudioToggleRepeatShortcut,
            AudioAction.WhatIsPlaying => settings.AudioWhatIsPlayingShortcut,
            AudioAction.SayElapsed => settings.AudioSayElapsedShortcut,
            AudioAction.SayRemaining => settings.AudioSayRemainingShortcut,
            AudioAction.SayTotal => settings.AudioSayTotalShortcut,
            AudioAction.SpeedDialog => settings.AudioSpeedDialogShortcut,
            AudioAction.DeviceDialog => settings.AudioDeviceDialogShortcut,
            // These two were saved before the others had keys: never set means the default.
            AudioAction.LimiterDialog => settings.AudioLimiterDialogShortcut ?? "Ctrl+Alt+Shift+K",
            AudioAction.EqualiserDialog => settings.AudioEqualiserDialogShortcut ?? "Ctrl+Alt+Shift+Q",
            AudioAction.PitchDialog => settings.AudioPitchDialogShortcut,
            AudioAction.SilenceDialog => settings.AudioSilenceDialogShortcut,
            AudioAction.NextTrack => settings.AudioNextTrackShortcut,
            AudioAction.PreviousTrack => settings.AudioPreviousTrackShortcut,
            AudioAction.ToggleShuffle => settings.AudioToggleShuffleShortcut,
            AudioAction.UpNext => settings.AudioUpNextShortcut,
            AudioAction.Lyrics => settings.AudioLyricsShortcut,
            _ => null,
        };
    }

    // The mnemonics differ from each other and from the menu's fixed items (Shuffle, Up next,
    // Lyrics, Song properties, Audio preferences). Every letter of "Time left" and "Track length"
    // is taken by another item, so those two have none, and are reached by their keys.
    private static readonly Dictionary<AudioAction, Info> s_all = new Info[]
    {
        new(AudioAction.PlayPause, "&Pause", "&Play"),
        Same(AudioAction.Stop, "&Stop"),
        Same(AudioAction.VolumeUp, "Volume &up"),
        Same(AudioAction.VolumeDown, "Volume &down"),
        new(AudioAction.Mute, "&Mute", "Un&mute"),
        Same(AudioAction.SeekBackward, "&Back a little"),
        Same(AudioAction.SeekForward, "&Forward a little"),
        Same(AudioAction.SeekBackwardLong, "Ba&ck a lot"),
        Same(AudioAction.SeekForwardLong, "For&ward a lot"),
        Same(AudioAction.RestartTrack, "Back to the s&tart"),
        Same(AudioAction.SpeedUp, "Faster"),
        Same(AudioAction.SpeedDown, "Slower"),
        Same(AudioAction.ToggleRepeat, "&Repeat"),
        Same(AudioAction.WhatIsPlaying, "Wh&at is playing"),
        Same(AudioAction.SayElapsed, "Time pla&yed"),
        Same(AudioAction.SayRemaining, "Time left"),
        Same(AudioAction.SayTotal, "Track length"),
        Same(AudioAction.SpeedDialog, "Sp&eed…"),
        Same(AudioAction.DeviceDialog, "Output de&vice…"),
        Same(AudioAction.LimiterDialog, "Pea&k limiter…"),
        Same(AudioAction.EqualiserDialog, "E&qualiser…"),
        Same(AudioAction.PitchDialog, "P&itch…"),
        Same(AudioAction.SilenceDialog, "Sh&orten silences…"),
        Same(AudioAction.NextTrack, "Next track"),
        Same(AudioAction.PreviousTrack, "Previous track"),
        Same(AudioAction.ToggleShuffle, "S&huffle"),
        Same(AudioAction.UpNext, "Up ne&xt…"),
        Same(AudioAction.Lyrics, "&Lyrics…"),
    }.ToDictionary(i => i.Action);

    private static Info Same(AudioAction action, string text) => new(action, text, text);

    public static Info For(AudioAction action) =>
        s_all.TryGetValue(action, out var info) ? info : Same(action, action.ToString());
}
