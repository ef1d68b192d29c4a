/*
 * Declares the enumerations used across the namespace for settings and choices, such as AI
 * providers, archive engines, player actions, sync modes, conflict choices and tag fields. Every
 * enum except FolderSizeMode numbers its members from 0 in declaration order, so its default value
 * is its first member.
 */
namespace ExplorerNative;

public enum AiProvider
{
    Claude,
    Gemini,
    OpenAI,
    OpenRouter
}

public enum ArchiveEngineKind
{
    Zip,
    Tar,
    BsdTar
}

public enum ArchiveLevel
{
    Fastest,
    Balanced,
    Smallest
}

public enum AudioAction
{
    PlayPause,
    Stop,
    VolumeUp,
    VolumeDown,
    Mute,
    SeekBackward,
    SeekForward,
    SeekBackwardLong,
    SeekForwardLong,
    RestartTrack,
    SpeedUp,
    SpeedDown,
    ToggleRepeat,
    WhatIsPlaying,
    SayElapsed,
    SayRemaining,
    SayTotal,
    SpeedDialog,
    DeviceDialog,
    LimiterDialog,
    EqualiserDialog,
    PitchDialog,
    SilenceDialog,
    NextTrack,
    PreviousTrack,
    ToggleShuffle,
    UpNext,
    Lyrics
}

public enum ConflictChoice
{
    KeepBoth,
    PcWins,
    DriveWins
}

public enum DeleteMode
{
    RecycleBin,
    Permanent
}

public enum DriveAccountState
{
    NotConnected,
    Connected,
    NeedsSignIn,
    NotConnectedYet
}

public enum DriveState
{
    Unknown,
    Online,
    Offline
}

/// <summary>
/// Members start at 1, so default(FolderSizeMode), the value of any unset field or new array
/// element, is 0 and matches neither named member.
/// </summary>
public enum FolderSizeMode
{
    OnDemand = 1,
    Automatic = 2
}

public enum NotificationChannel
{
    None,
    Speech
}

public enum PasteConflictPolicy
{
    AutoRename,
    Overwrite,
    Skip,
    Ask,
    FillGaps
}

/// <summary>
/// Having no access modifier, this top-level enum is internal and cannot appear in signatures
/// visible outside the assembly; ServedProblem and SyncDeleteChoice are internal the same way.
/// </summary>
enum SearchKind
{
    Folder,
    File,
    Audio,
    Video,
    Image,
    Document,
    Archive
}

enum ServedProblem
{
    NotFound,
    Denied,
    InUse,
    DiskFull,
    Other
}

public enum SizeUnitStyle
{
    FullWords,
    Abbreviated
}

public enum SortColumn
{
    Name,
    Size,
    Type,
    Modified
}

public enum SyncActionKind
{
    Upload,
    Download,
    DeleteRemote,
    DeleteLocal,
    KeepBothLocalWins,
    KeepBothRemoteWins,
    Record,
    Forget
}

enum SyncDeleteChoice
{
    Cancel,
    RemoveSyncThenDelete,
    DeleteAnyway
}

public enum SyncMode
{
    UploadOnly,
    DownloadOnly,
    TwoWay
}

public enum TagField
{
    Title,
    Artist,
    AlbumArtist,
    Album,
    Composer,
    Genre,
    Year,
    Track
}

public enum VolumeCurve
{
    Linear,
    Perceptual
}
