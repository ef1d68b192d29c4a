namespace ExplorerNative;

/// <summary>
/// The in-app player: its arithmetic for volume, and how a time is said. One track plays at a
/// time, from a queue that is the audio files its folder shows (or the stations beside a station
/// playlist), with repeat, fades, and the effects the settings name.
/// </summary>
internal sealed class AudioPlayer
{
    /// <summary>
    /// A time in whole seconds, as words: "0 seconds", "1 minute 5 seconds", "2 hours 3 minutes".
    /// Parts that are zero are left out, except a lone "0 seconds".
    /// </summary>
    public static string SpokenTime(double seconds)
    {
        static string Plural(long n, string word) => n == 1 ? $"{n} {word}" : $"{n} {word}s";
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
            seconds = 0;
        // Rounded once before splitting, so 59.6 s is "1 minute", never "60 seconds".
        long whole = (long)Math.Round(seconds);
        long hours = whole / 3600, minutes = whole / 60 % 60, secs = whole % 60;
        var parts = new List<string>(3);
        if (hours > 0) parts.Add(Plural(hours, "hour"));
        if (minutes > 0) parts.Add(Plural(minutes, "minute"));
        if (secs > 0 || parts.Count == 0) parts.Add(Plural(secs, "second"));
        return string.Join(" ", parts);
    }

    /// <summary>How many times louder than the file the volume percentage plays it.</summary>
    public static double GainFor(int percent) => DirectGain(percent, VolumeCurve.Perceptual);

    /// <summary>The multiplier for a volume percentage on the given curve.</summary>
    /// <remarks>
    /// Linear is the percentage itself. Perceptual squares it, which is close to how loudness
    /// grows with the signal: half the volume is a quarter of the signal (12 decibels down), twice
    /// the volume four times it.
    /// </remarks>
    public static double DirectGain(int percent, VolumeCurve curve)
    {
        double share = Math.Clamp(percent, 0, 1000) / 100.0;
        return curve == VolumeCurve.Linear ? share : share * share;
    }

    /// <summary>The settings' effects, in the numbers the player and Apple Music's page both take.</summary>
    public static AppleMusicPlayer.Effects EffectsFrom(Settings s) => new(
        s.AudioPlaybackRatePercent / 100.0,
        Math.Pow(2, s.AudioPitchSemitones / 12.0),
        s.AudioPitchMovesTempo,
        s.AudioEqualiser,
        s.AudioEqualiserBands ?? new int[Equaliser.Bands],
        s.AudioLimiter,
        s.AudioLimiterWholeRange,
        s.AudioLimiterCeilingPercent / 100.0,
        s.AudioLimiterAttackMicroseconds / 1_000_000.0,
        s.AudioLimiterReleaseMilliseconds / 1000.0,
        s.AudioSilenceReduction,
        s.AudioSilenceThresholdDecibels,
        s.AudioSilenceMinimumMilliseconds,
        s.AudioSilenceLeaveMilliseconds,
        s.AudioSilenceFadeOutMilliseconds,
        s.AudioSilenceFadeInMilliseconds,
        s.AudioFadeInMilliseconds,
        s.AudioFadeOutMilliseconds);

    private readonly object _gate = new();
    private readonly Func<Settings> _settings;
    private readonly Action<Settings> _save;
    private readonly Action<string> _say;
    private readonly Func<string, bool, List<string>?> _shown;
    private SynchronizationContext? _ui;

    private WasapiPlayback? _playback;
    private RadioStream? _radio;
    private string _path = "", _name = "", _last = "";
    private bool _playing, _muted, _repeat, _stations;
    private List<string> _queue = [];
    private int _generation;
    private CancellationTokenSource? _prefetch;

    /// <param name="settings">The settings now in force.</param>
    /// <param name="save">Keeps a change the player made to them (the volume, the speed).</param>
    /// <param name="say">Says a sentence.</param>
    /// <param name="shown">The audio files (or, with true, the station playlists) a folder shows, in order.</param>
    public AudioPlayer(Func<Settings> settings, Action<Settings> save, Action<string> say, Func<string, bool, List<string>?> shown)
    {
        _settings = settings;
        _save = save;
        _say = say;
        _shown = shown;
        _ui = SynchronizationContext.Current;
    }

    /// <summary>What the player is doing.</summary>
    public AudioSnapshot Snapshot
    {
        get
        {
            lock (_gate)
                return new AudioSnapshot
                {
                    Playing = _playing,
                    Muted = _muted,
                    Repeating = _repeat,
                    HasTrack = _path.Length > 0,
                    Name = _path.Length > 0 ? NameNow() : "",
                    Path = _path,
                };
        }
    }

    /// <summary>The gain applied now: the volume on its curve, or 0 while muted.</summary>
    public float Gain
    {
        get
        {
            lock (_gate) return _muted ? 0 : (float)GainFor(_settings().AudioVolumePercent);
        }
    }

    private string NameNow() => _radio is { } radio ? radio.Name + (radio.Song is { } song ? ", " + song : "") : _name;

    /// <summary>
    /// Plays a file, a playlist of files, or the station a playlist names. The file already loaded
    /// pauses or goes on instead. False when it is not something the player takes.
    /// </summary>
    public bool Play(string path)
    {
        if (!File.Exists(NameRules.ExactPath(path))) return false;
        // The end of a track is dealt with on the thread that asked for it.
        _ui = SynchronizationContext.Current ?? _ui;
        lock (_gate)
        {
            if (_path.Length > 0 && string.Equals(path, _path, StringComparison.OrdinalIgnoreCase))
            {
                _say(TogglePause());
                return true;
            }
        }
        if (StreamPlaylists.IsPlaylistName(path)) return PlayPlaylist(path);
        var folder = Path.GetDirectoryName(path) ?? "";
        var queue = _shown(folder, false) ?? [path];
        if (!queue.Contains(path, StringComparer.OrdinalIgnoreCase)) queue = [path];
        lock (_gate)
        {
            _queue = queue;
            _stations = false;
            StartTrack(path, null);
        }
        return true;
    }

    private bool PlayPlaylist(string path)
    {
        string text;
        try { text = StreamPlaylists.ReadFile(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _say($"Could not read {Path.GetFileName(path)}: {e.Message}");
            return true;
        }
        var entries = StreamPlaylists.IsHls(text) ? [] : StreamPlaylists.Parse(text, null);
        if (StreamPlaylists.IsHls(text) || StreamPlaylists.WebEntries(entries).Count > 0)
        {
            var radio = RadioStream.FromPlaylistFile(path, out var problem);
            if (radio is null)
            {
                _say($"Could not play {Path.GetFileNameWithoutExtension(path)}: {problem}");
                return true;
            }
            var stations = _shown(Path.GetDirectoryName(path) ?? "", true) ?? [path];
            lock (_gate)
            {
                _queue = stations.Contains(path, StringComparer.OrdinalIgnoreCase) ? stations : [path];
                _stations = true;
                StartTrack(path, radio);
            }
            return true;
        }
        // A list of files on this computer: they are the queue, in the list's order.
        var folder = Path.GetDirectoryName(path) ?? "";
        var files = entries.Select(e => LocalPath(e.Url, folder)).Where(f => f is not null && File.Exists(f)).Select(f => f!).ToList();
        if (files.Count == 0)
        {
            _say(Path.GetFileNameWithoutExtension(path) + " has nothing in it that can be played");
            return true;
        }
        lock (_gate)
        {
            _queue = files;
            _stations = false;
            StartTrack(files[0], null);
        }
        return true;
    }

    private static string? LocalPath(string entry, string folder)
    {
        try
        {
            if (Uri.TryCreate(entry, UriKind.Absolute, out var uri))
                return uri.IsFile ? uri.LocalPath : null;
            return Path.GetFullPath(entry.Replace('/', '\\'), folder);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    // Replaces whatever plays with the track (or the station), started off this thread. Called
    // with the gate held.
    private void StartTrack(string path, RadioStream? radio, double from = 0)
    {
        StopPlayback(0);
        int generation = ++_generation;
        _path = _last = path;
        _name = radio is null ? DisplayName(path) : Path.GetFileNameWithoutExtension(path);
        _radio = radio;
        _playing = true;
        var settings = _settings();
        var playback = new WasapiPlayback
        {
            Gain = _muted ? 0 : (float)GainFor(settings.AudioVolumePercent),
            Effects = () => EffectsFrom(_settings()),
        };
        playback.Finished += () => Post(() => Ended(generation));
        _playback = playback;
        string device = settings.AudioOutputDeviceId;
        int fadeIn = settings.AudioFadeInMilliseconds;
        Task.Run(() =>
        {
            bool ok;
            string why;
            if (radio is not null)
            {
                // A station is played once it is known what kind of sound it sends.
                ok = radio.WaitForKind(TimeSpan.FromSeconds(30))
                    && playback.Start(path + StreamExtension(radio.Kind), false, 0, radio, device.Length > 0 ? device : null);
                why = ok ? "" : radio.Problem.Length > 0 ? radio.Problem : playback.Diagnostic;
            }
            else
            {
                if (fadeIn > 0) playback.FadeTo(0, 0);
                ok = playback.Start(path, false, from, null, device.Length > 0 ? device : null);
                why = playback.Diagnostic;
            }
            lock (_gate)
            {
                if (generation != _generation) return;
                if (!ok)
                {
                    _playing = false;
                    _path = "";
                    StopPlayback(0);
                    _say($"Could not play {_name}: {why}." + (radio is null ? AudioFiles.AdviceFor(Path.GetExtension(path)) : ""));
                    return;
                }
                playback.FadeTo(1, fadeIn);
                if (!_playing) playback.Pause();
            }
        });
    }

    private static string StreamExtension(RadioStream.SoundKind kind) => kind switch
    {
        RadioStream.SoundKind.Aac => ".aac",
        RadioStream.SoundKind.Ogg => ".ogg",
        RadioStream.SoundKind.Flac => ".flac",
        RadioStream.SoundKind.Mp4 => ".m4a",
        _ => ".mp3",
    };

    // The title in the file's tags, else its name.
    private static string DisplayName(string path)
    {
        try
        {
            if (AudioTags.ReadFields(path) is { } fields && fields.TryGetValue(TagField.Title, out var title) && !string.IsNullOrWhiteSpace(title))
                return title.Trim();
        }
        catch (Exception) { }
        return Path.GetFileNameWithoutExtension(path);
    }

    private void Post(Action action)
    {
        if (_ui is null) action();
        else _ui.Post(_ => action(), null);
    }

    // The sound ran out: the same track again with repeat, else the next in the queue.
    private void Ended(int generation)
    {
        lock (_gate)
        {
            if (generation != _generation) return;
            if (_radio is { } radio)
            {
                var why = radio.Problem;
                _playing = false;
                _path = "";
                StopPlayback(0);
                _say($"{radio.Name} stopped" + (why.Length > 0 ? ": " + why : ""));
                return;
            }
            var next = _repeat ? _path : Neighbour(+1);
            if (next is null)
            {
                _playing = false;
                _path = "";
                StopPlayback(0);
                return;
            }
            StartTrack(next, null);
        }
    }

    // The track after (or before) the one playing, in the folder as it is shown now if it still
    // shows it, else in the queue it was started from. Called with the gate held.
    private string? Neighbour(int step)
    {
        var queue = _queue;
        int at = queue.FindIndex(p => string.Equals(p, _path, StringComparison.OrdinalIgnoreCase));
        if (at < 0) return null;
        int to = at + step;
        return to >= 0 && to < queue.Count ? queue[to] : null;
    }

    // Called with the gate held.
    private void StopPlayback(int fadeOut)
    {
        var playback = _playback;
        var radio = _radio;
        _playback = null;
        if (playback is null && radio is null) return;
        Task.Run(async () =>
        {
            if (fadeOut > 0 && playback is not null)
            {
                playback.FadeTo(0, fadeOut);
                await Task.Delay(fadeOut);
            }
            playback?.Dispose();
            if (radio is not null && !ReferenceEquals(radio, _radio)) radio.Dispose();
        });
    }

    // Called with the gate held.
    private string TogglePause()
    {
        if (_path.Length == 0) return "Nothing is playing";
        var playback = _playback;
        int fadeOut = _settings().AudioFadeOutMilliseconds, fadeIn = _settings().AudioFadeInMilliseconds;
        if (_playing)
        {
            _playing = false;
            if (playback is not null)
            {
                int generation = _generation;
                if (fadeOut <= 0) playback.Pause();
                else
                {
                    playback.FadeTo(0, fadeOut);
                    Task.Delay(fadeOut).ContinueWith(_ =>
                    {
                        lock (_gate) if (generation == _generation && !_playing) playback.Pause();
                    }, TaskScheduler.Default);
                }
            }
            return "Paused";
        }
        _playing = true;
        if (playback is not null)
        {
            playback.Resume();
            playback.FadeTo(1, fadeIn);
        }
        return "Playing " + NameNow();
    }

    /// <summary>Does what an action asks and returns what to say about it.</summary>
    public string Run(AudioAction action)
    {
        var settings = _settings();
        if (action is AudioAction.NextTrack or AudioAction.PreviousTrack) return Skip(action == AudioAction.NextTrack ? 1 : -1);
        if (action == AudioAction.PlayPause)
        {
            // With nothing loaded, the last track played is played again.
            string last;
            lock (_gate) last = _path.Length > 0 ? "" : _last;
            if (last.Length > 0 && Play(last)) return "Playing " + Snapshot.Name;
        }
        lock (_gate)
        {
            switch (action)
            {
                case AudioAction.PlayPause:
                    return TogglePause();
                case AudioAction.Stop:
                    if (_path.Length == 0) return "Nothing is playing";
                    _generation++;
                    _playing = false;
                    _path = "";
                    StopPlayback(settings.AudioFadeOutMilliseconds);
                    _radio = null;
                    return "Stopped";
                case AudioAction.VolumeUp:
                case AudioAction.VolumeDown:
                {
                    int was = settings.AudioVolumePercent;
                    int step = settings.AudioVolumeStepPercent * (action == AudioAction.VolumeUp ? 1 : -1);
                    int now = Math.Clamp(was + step, 0, 1000);
                    settings.AudioVolumePercent = now;
                    _muted = false;
                    if (_playback is { } p) p.Gain = (float)GainFor(now);
                    _save(settings);
                    if (was <= 100 && now > 100) return $"Volume {now} percent, boosted {GainFor(now):0.0} times";
                    string kind = now == 1000 && now > was ? ", maximum" : now == 0 && now < was ? ", minimum" : "";
                    return $"Volume {now} percent{kind}";
                }
                case AudioAction.Mute:
                    _muted = !_muted;
                    if (_playback is { } muting) muting.Gain = _muted ? 0 : (float)GainFor(settings.AudioVolumePercent);
                    return _muted ? "Muted" : $"Unmuted, volume {settings.AudioVolumePercent} percent";
                case AudioAction.SeekBackward: return Seek(-settings.AudioSeekSeconds);
                case AudioAction.SeekForward: return Seek(settings.AudioSeekSeconds);
                case AudioAction.SeekBackwardLong: return Seek(-settings.AudioLongSeekSeconds);
                case AudioAction.SeekForwardLong: return Seek(settings.AudioLongSeekSeconds);
                case AudioAction.RestartTrack: return Seek(double.NegativeInfinity);
                case AudioAction.SpeedUp:
                case AudioAction.SpeedDown:
                {
                    int step = settings.AudioSpeedStepPercent * (action == AudioAction.SpeedUp ? 1 : -1);
                    int now = Math.Clamp(settings.AudioPlaybackRatePercent + step, 25, 400);
                    settings.AudioPlaybackRatePercent = now;
                    _save(settings);
                    return $"Speed {now} percent";
                }
                case AudioAction.ToggleRepeat:
                    _repeat = !_repeat;
                    return _repeat ? "Repeat on" : "Repeat off";
                case AudioAction.WhatIsPlaying:
                    if (_path.Length == 0) return "Nothing is playing";
                    if (_radio is not null) return (_playing ? "" : "Paused, ") + NameNow();
                    return AppleMusicPlayState.DescribeNow(_path, NameNow(), PositionNow(), LengthNow(), _playing);
                case AudioAction.SayElapsed:
                    return _path.Length == 0 ? "Nothing is playing" : SpokenTime(PositionNow()) + " played";
                case AudioAction.SayRemaining:
                    return _path.Length == 0 || LengthNow() <= 0 ? "Nothing is playing" : SpokenTime(Math.Max(0, LengthNow() - PositionNow())) + " left";
                case AudioAction.SayTotal:
                    return _path.Length == 0 || LengthNow() <= 0 ? "Nothing is playing" : SpokenTime(LengthNow()) + " in all";
                default:
                    return "That is for Apple Music, which is not playing";
            }
        }
    }

    private double PositionNow() => _playback?.Position ?? 0;

    private double LengthNow() => _radio is not null ? 0 : _playback?.Decoder?.Duration ?? 0;

    // Called with the gate held.
    private string Seek(double delta)
    {
        if (_path.Length == 0 || _playback is not { } playback) return "Nothing is playing";
        if (_radio is not null) return "A station can't be moved through";
        double length = LengthNow();
        double target = double.IsNegativeInfinity(delta) ? 0 : Math.Max(0, PositionNow() + delta);
        // A jump stops a second short of the end, so it does not end the track.
        if (length > 0) target = Math.Min(target, Math.Max(0, length - 1));
        playback.SeekTo(target);
        return SpokenTime(target);
    }

    private string Skip(int step)
    {
        string path, folder;
        bool stations;
        lock (_gate)
        {
            if (_path.Length == 0) return "Nothing is playing";
            path = _path;
            stations = _stations;
            folder = Path.GetDirectoryName(path) ?? "";
        }
        // The folder as it is shown now, when it still shows the track.
        var fresh = _shown(folder, stations);
        lock (_gate)
        {
            if (!string.Equals(path, _path, StringComparison.OrdinalIgnoreCase)) return "";
            if (fresh is not null && fresh.Contains(path, StringComparer.OrdinalIgnoreCase)) _queue = fresh;
            var next = Neighbour(step);
            if (next is null) return step > 0 ? "This is the last one" : "This is the first one";
            RadioStream? radio = null;
            if (stations)
            {
                radio = RadioStream.FromPlaylistFile(next, out var problem);
                if (radio is null) return $"Could not play {Path.GetFileNameWithoutExtension(next)}: {problem}";
            }
            StartTrack(next, radio);
            return _name;
        }
    }

    /// <summary>Plays on again from where it is, on the device the settings now name.</summary>
    public void DeviceChanged()
    {
        lock (_gate)
        {
            if (_path.Length == 0 || _radio is not null || _playback is null) return;
            var at = PositionNow();
            var path = _path;
            bool playing = _playing;
            StartTrack(path, null, at);
            _playing = playing;
        }
    }

    /// <summary>Reads the start of an audio file the focus rests on, so playing it starts at once.</summary>
    public void Prefetch(string path)
    {
        var settings = _settings();
        int kilobytes = settings.AudioPrefetchKilobytes;
        if (kilobytes <= 0 || !AudioFiles.IsAudio(path, settings.AudioExtensions ?? "")) return;
        lock (_gate) if (string.Equals(path, _path, StringComparison.OrdinalIgnoreCase)) return;
        CancelPrepare();
        var cancel = _prefetch = new CancellationTokenSource();
        Task.Run(() =>
        {
            try
            {
                using var file = new FileStream(NameRules.ExactPath(path), FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, 64 << 10);
                var buffer = new byte[64 << 10];
                long left = kilobytes * 1024L;
                while (left > 0 && !cancel.IsCancellationRequested)
                {
                    int n = file.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    if (n <= 0) break;
                    left -= n;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }, cancel.Token);
    }

    /// <summary>Stops a prefetch on its way.</summary>
    public void CancelPrepare()
    {
        var cancel = Interlocked.Exchange(ref _prefetch, null);
        cancel?.Cancel();
    }
}
