using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace ExplorerNative;

/// <summary>
/// The start: one window per account. A second start hands its folder or its `--do` request to the
/// window already running, over a named pipe, prints the answer and ends.
/// </summary>
internal static class Program
{
    private static readonly string Account = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
    private static readonly string MutexName = @"Local\ExplorerNative-" + Account;
    private static readonly string PipeName = "ExplorerNative-" + Account;

    private static Settings _settings = new();
    private static MainForm? _form;
    private static Mutex? _mutex;
    private static NotifyIcon? _tray;
    private static FileServers? _servers;

    /// <summary>The file servers the start owns, for Preferences to show their state.</summary>
    internal static FileServers? Servers => _servers;

    /// <summary>Raised, on a background thread, when the file servers' state has changed.</summary>
    internal static event Action? ServersChanged;
    private static HotkeyWindow? _hotkeys;

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    [STAThread]
    private static int Main(string[] args)
    {
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => LogError(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => LogError(e.ExceptionObject as Exception);

        bool restart = args.Contains("--restart", StringComparer.OrdinalIgnoreCase);
        bool quiet = args.Contains("--quiet", StringComparer.OrdinalIgnoreCase);
        var request = Commands.FromArguments(args);
        if (request is not null || args.Contains("--read-log", StringComparer.OrdinalIgnoreCase))
            AttachConsole(-1);
        if (args.Contains("--read-log", StringComparer.OrdinalIgnoreCase))
            return ReadLog();
        string? path = request is null ? args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal)) : null;

        _mutex = new Mutex(true, MutexName, out bool first);
        if (!first)
        {
            if (!restart) return Forward(request, path, quiet);
            // A restart waits for the window it replaces to let go.
            try { first = _mutex.WaitOne(TimeSpan.FromSeconds(30)); }
            catch (AbandonedMutexException) { first = true; }
            if (!first) return 1;
        }

        _settings = Settings.Load();
        _settings.DisplayTitle = string.IsNullOrWhiteSpace(_settings.WindowTitle) ? "Explorer Native" : _settings.WindowTitle;
        _settings.RegisteredExePath = Application.ExecutablePath;
        if (path is not null) _settings.InitialFolderOverride = NameRules.NormaliseLaunchPath(path);
        RegisterOutsideCommands();

        // A request that needs no window is answered here, without one.
        if (request is var (name, given) && (name == Commands.ListName || Commands.Find(name) is { NeedsWindow: false }))
        {
            var (answer, refused) = Answer(name, given);
            if (!quiet && answer.Length > 0) Console.WriteLine(answer);
            _mutex.ReleaseMutex();
            return refused ? 1 : 0;
        }

        _ = Task.Run(() =>
        {
            bool swept = false;
            LegacyCloudFiles.Sweep(line => { swept = true; Trace.WriteLine(line); });
            // A letter the sweep took away leaves the drives list.
            if (swept && _form is { IsDisposed: false, IsHandleCreated: true } shown) shown.BeginInvoke(shown.RefreshDrivesList);
        });

        // Signed in before the window lists its first folders, so the drives list has Apple Music.
        StartAppleMusic();
        var form = _form = new MainForm(_settings);
        AppleMusicPlayer.BindUiThread();
        AppleMusicPlayer.Say = form.AnnounceOperation;
        _tray = NewTray(form);
        WindowsToasts.Show = (title, text) => _tray.ShowBalloonTip(5000, title.Length > 0 ? title : "Explorer Native", text, ToolTipIcon.None);
        _servers = new FileServers
        {
            Said = (id, sentence) => form.BeginInvoke(() => form.AnnounceOperation(id, sentence)),
            Changed = () => ServersChanged?.Invoke(),
            UseTailscale = _settings.FileServersUseTailscale,
        };
        TailscaleWeb.ExePath = _settings.TailscaleExePath;
        if (FileServers.EnsureKeys(_settings)) TrySave(_settings);
        _servers.Apply(_settings, false);
        AiHttp.Server = _settings.AiServer;
        StartDrive(form);
        form.Load += (_, _) =>
        {
            _drive?.Begin();
            _hotkeys = new HotkeyWindow();
            RegisterHotkeys();
            new Thread(Listen) { IsBackground = true, Name = "Requests from other starts" }.Start();
        };
        form.Shown += (_, _) =>
        {
            // Transfers a quit or a restart left to carry on are taken up, once.
            form.CarryOnAfterRestart();
            if (request is var (name, given)) RunInWindow(name, given, null);
        };

        Application.Run(form);

        TrySave(_settings);
        Shutdown();
        return 0;
    }

    /// <summary>Hands the request or folder to the running window and prints its answer.</summary>
    private static int Forward((string name, string[] arguments)? request, string? path, bool quiet)
    {
        string? reply = request is null || quiet ? null : Commands.NewReplyPath();
        string message = request is var (name, given) ? Commands.Encode(name, given, reply)
            : path is null ? "" : NameRules.NormaliseLaunchPath(path);
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            pipe.Connect(10_000);
            var bytes = Encoding.UTF8.GetBytes(message);
            pipe.Write(bytes);
        }
        catch (Exception e) when (e is IOException or TimeoutException)
        {
            Console.Error.WriteLine("Explorer Native is running but did not answer: " + e.Message);
            return 1;
        }
        if (reply is null) return 0;
        // Window commands wait up to thirty seconds for the window's answer, looking every 50 ms.
        for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(50))
        {
            if (!File.Exists(reply)) continue;
            string text;
            try { text = File.ReadAllText(reply); File.Delete(reply); }
            catch (IOException) { continue; }
            bool refused = text.StartsWith(Commands.SaidMark, StringComparison.Ordinal);
            if (refused) text = text[Commands.SaidMark.Length..];
            if (text.Length > 0) (refused ? Console.Error : Console.Out).WriteLine(text);
            return refused ? 1 : 0;
        }
        Console.Error.WriteLine("Explorer Native did not answer in time.");
        return 1;
    }

    /// <summary>Takes requests from later starts, one at a time, for as long as the window lives.</summary>
    private static void Listen()
    {
        while (_form is { IsDisposed: false } form)
        {
            string message;
            try
            {
                using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1);
                pipe.WaitForConnection();
                using var reader = new StreamReader(pipe, Encoding.UTF8);
                message = reader.ReadToEnd();
            }
            catch (IOException) { Thread.Sleep(200); continue; }
            try { form.BeginInvoke(() => Take(message)); }
            catch (InvalidOperationException) { return; }
        }
    }

    private static void Take(string message)
    {
        if (_form is not { IsDisposed: false } form) return;
        if (!Commands.TryDecode(message, out var name, out var given, out var reply))
        {
            BringForward();
            if (message.Length > 0) form.ShowFolderFromOutside(message);
            return;
        }
        RunInWindow(name, given, reply);
    }

    /// <summary>Runs a request in the running window and answers it at the reply path, if any.</summary>
    private static void RunInWindow(string name, string[] given, string? reply)
    {
        if (name != Commands.ListName && Commands.Find(name) is { NeedsWindow: true } command)
        {
            // Answered first: a command that opens a dialog returns only once the dialog is closed.
            if (reply is not null) Commands.WriteReply(reply, "");
            _form?.RunCommandFromOutside(command, given);
            return;
        }
        var (answer, refused) = Answer(name, given);
        if (reply is not null) Commands.WriteReply(reply, (refused ? Commands.SaidMark : "") + answer);
        else if (answer.Length > 0) Console.WriteLine(answer);
    }

    /// <summary>What a command that needs no window says, and whether it refused.</summary>
    private static (string answer, bool refused) Answer(string name, string[] given)
    {
        if (name == Commands.ListName) return (Commands.List(), false);
        if (Commands.Find(name) is not { } command)
        {
            var near = Commands.Near(name);
            return ($"There is no command called {name}." + (near.Count > 0 ? " Close to it: " + string.Join(", ", near) + "." : "")
                + " Run ExplorerNative --commands for the whole list.", true);
        }
        try
        {
            command.Run(given);
            return ("", false);
        }
        catch (Commands.Answer answer) { return (answer.Message, answer.Refused); }
        catch (Exception e) { return ("Could not run " + command.Id + ": " + e.Message, true); }
    }

    /// <summary>The commands that work without a window: the settings and the player's keys.</summary>
    private static void RegisterOutsideCommands()
    {
        Commands.Register("settings", "List every setting and its value", _ => throw new Commands.Answer(SettingCommands.List(_settings)), window: false);
        Commands.Register("setting", "Read one setting, change it, or put it back: setting <name> [<value> | reset]", given =>
        {
            if (given.Length == 0) throw new Commands.Answer("Say which setting: setting <name> [<value> | reset]", true);
            if (given.Length == 1)
                throw new Commands.Answer(SettingCommands.Read(_settings, given[0]), SettingCommands.Find(given[0]) is null);
            string value = string.Join(" ", given.Skip(1));
            var changed = value.Equals("reset", StringComparison.OrdinalIgnoreCase)
                ? SettingCommands.Reset(_settings, given[0], out var refusal, out var said)
                : SettingCommands.Change(_settings, given[0], value, out refusal, out said);
            if (changed is null) throw new Commands.Answer(refusal, true);
            bool saved = _form is null ? TrySave(changed) : ApplySettings(changed);
            throw new Commands.Answer(said + (saved ? "" : ". It could not be saved, so it holds for this session only"));
        }, window: false);
        foreach (var action in Enum.GetValues<AudioAction>())
            Commands.Register(Commands.IdFor(action), Commands.Plain(AudioActions.For(action).MenuText), _ => RunAudioAction(action), window: false);
    }

    // ---------------------------------------------------------------- settings

    /// <summary>The settings in force now.</summary>
    internal static Settings Current => _settings;

    /// <summary>
    /// Checks the settings, saves them and hands them to the window and everything that follows
    /// them. False when they could not be saved: they then hold for this session only.
    /// </summary>
    public static bool ApplySettings(Settings settings)
    {
        settings = settings.Validated();
        settings.DisplayTitle = string.IsNullOrWhiteSpace(settings.WindowTitle) ? "Explorer Native" : settings.WindowTitle;
        settings.RegisteredExePath = Application.ExecutablePath;
        FileServers.EnsureKeys(settings);
        bool saved = TrySave(settings);
        _settings = settings;
        _form?.ApplyNewSettings(settings);
        ApplyDrive(settings);
        if (_servers is not null)
        {
            _servers.UseTailscale = settings.FileServersUseTailscale;
            TailscaleWeb.ExePath = settings.TailscaleExePath;
            _servers.Apply(settings, true);
        }
        AiHttp.Server = settings.AiServer;
        ApplyAppleMusic(settings);
        RegisterHotkeys();
        return saved;
    }

    private static bool TrySave(Settings settings)
    {
        try { settings.Save(); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException) { return false; }
    }

    // ---------------------------------------------------------------- quitting

    /// <summary>
    /// File, Exit: asks about running transfers, open editors and Drive's unsent work, and closes
    /// for good when all agree. True when the quit was dealt with here.
    /// </summary>
    public static bool QuitAsked()
    {
        if (_form is not { IsDisposed: false } form) return false;
        if (!form.ConfirmCarryOn("Exit")) return true;
        if (!AudioEditorForm.ConfirmEndingEditors(form, "Exit")) return true;
        if (!ConfirmUnsavedDrive("closes", "Exit anyway?")) return true;
        ExitAfterCarryOn(form);
        return true;
    }

    private static async void ExitAfterCarryOn(MainForm form)
    {
        try { await form.CarryOnLaterAsync(); }
        catch (Exception e) { LogError(e); }
        if (!form.IsDisposed) form.ForceClose();
    }

    /// <summary>Ends the process at once, without asking: a restart has already started its successor.</summary>
    public static void QuitForRestart()
    {
        Shutdown();
        Environment.Exit(0);
    }

    private static void Shutdown()
    {
        StopDrive();
        try { AppleMusicPlayer.Shutdown(); } catch (Exception e) { LogError(e); }
        _servers?.Dispose();
        _hotkeys?.DestroyHandle();
        if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); }
        try { _mutex?.ReleaseMutex(); } catch (ApplicationException) { }
    }

    // ---------------------------------------------------------------- Google Drive

    private static GoogleDrive? _drive;

    /// <summary>
    /// Makes Google Drive when it is switched on and hands it to the window. Its letter is the
    /// one the settings name, or the first free one from G on, which is then kept.
    /// </summary>
    private static void StartDrive(MainForm form)
    {
        if (!_settings.GoogleDriveEnabled || _drive is not null) return;
        string letter = GoogleDrive.NormalLetter(_settings.GoogleDriveLetter) ?? GoogleDrive.FreeLetter();
        if (letter != _settings.GoogleDriveLetter)
        {
            _settings.GoogleDriveLetter = letter;
            TrySave(_settings);
        }
        var drive = _drive = new GoogleDrive(_settings.GoogleDriveServer, letter)
        {
            Said = (id, sentence) => OnWindow(form, () => form.AnnounceOperation(id, sentence)),
        };
        drive.LetterShownChanged += shown => OnWindow(form, () =>
        {
            if (shown) form.RefreshIfShowingDrive(drive.Letter!);
            else form.RefreshDrivesList();
        });
        form.Drive = drive;
        DriveMonitor.Current = new DriveMonitor(drive, _settings.DriveSyncPairs, pairs =>
        {
            _settings.DriveSyncPairs = pairs;
            TrySave(_settings);
        });
    }

    /// <summary>Runs on the window's thread once the window is there; before that, not at all.</summary>
    private static void OnWindow(MainForm form, Action action)
    {
        try { if (form.IsHandleCreated && !form.IsDisposed) form.BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    /// <summary>Follows changed settings: Drive starts, stops, moves letter or changes server.</summary>
    private static void ApplyDrive(Settings settings)
    {
        if (_form is not { IsDisposed: false } form) return;
        if (_drive is { } running)
        {
            bool serverChanged = !string.Equals(running.Server, settings.GoogleDriveServer, StringComparison.OrdinalIgnoreCase);
            // A sign-in belongs to the server it was made with; signing out stops Drive until the next sign-in.
            bool signedOut = running.SignedIn && !GoogleDrive.HasSavedSignIn;
            if (serverChanged) GoogleDrive.ForgetSignIn();
            if (!settings.GoogleDriveEnabled || serverChanged || signedOut)
            {
                StopDrive();
                form.Drive = null;
                form.RefreshDrivesList();
                if (!settings.GoogleDriveEnabled || signedOut) return;
            }
            else
            {
                // Pairs changed by an import are taken up by the running sync.
                if (DriveMonitor.Current is { } monitor && PairsText(monitor.Pairs) != PairsText(settings.DriveSyncPairs))
                    monitor.SetPairs(settings.DriveSyncPairs);
                if (GoogleDrive.NormalLetter(settings.GoogleDriveLetter) is { } to && to != running.Letter)
                {
                    string from = running.Letter!;
                    running.MoveLetter(to);
                    form.DriveLetterMoved(from, to);
                }
                return;
            }
        }
        StartDrive(form);
        _drive?.Begin();
    }

    private static string PairsText(IEnumerable<DriveSyncPair> pairs) => string.Join("\n", pairs.Select(p =>
        string.Join("|", p.Id, p.LocalFolder, p.DriveFolderPath, p.Mode, p.Paused, p.CopyDeletes, p.WhenBothChanged,
            p.IncludeSubfolders, p.SkipExtensions, p.DeleteAfterUpload, p.MaxFileMegabytes, string.Join(";", p.DriveOnlyFolders))));

    private static void StopDrive()
    {
        DriveMonitor.Current?.Dispose();
        DriveMonitor.Current = null;
        _drive?.Dispose();
        _drive = null;
    }

    /// <summary>Whether to go ahead while Google Drive still has work it has not sent.</summary>
    public static bool ConfirmUnsavedDrive(string happening, string question)
    {
        if (_form?.Drive is not { } drive) return true;
        int unsent = drive.Unsent;
        if (unsent <= 0) return true;
        string what = unsent == 1 ? "a file" : $"{unsent:N0} files";
        return MessageBox.Show(_form,
            $"Google Drive is still sending {what}. If Explorer Native {happening} now, what has not gone up is lost. {question}",
            "Google Drive", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    // ---------------------------------------------------------------- the tray and keys

    private static NotifyIcon NewTray(MainForm form)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("&Open Explorer Native", null, (_, _) => BringForward());
        menu.Items.Add("E&xit", null, (_, _) => { if (!QuitAsked()) form.Close(); });
        var tray = new NotifyIcon
        {
            Icon = form.Icon ?? SystemIcons.Application,
            Text = "Explorer Native",
            ContextMenuStrip = menu,
            Visible = true,
        };
        tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) BringForward(); };
        return tray;
    }

    private static void BringForward()
    {
        if (_form is not { IsDisposed: false } form) return;
        form.Show();
        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
        form.Activate();
    }

    private const int ShowWindowId = 1, AudioIdBase = 100;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint window, int id);

    /// <summary>
    /// Takes the keys the settings name anywhere in Windows: the one that brings the window
    /// forward, and the player's. Chords with the Windows key go through <see cref="WinKeyHook"/>.
    /// </summary>
    private static void RegisterHotkeys()
    {
        if (_hotkeys is null) return;
        var keys = new List<(int id, Shortcut shortcut)>();
        if (_settings.GlobalHotkeyEnabled) keys.Add((ShowWindowId, new Shortcut(_settings.HotkeyModifiers, _settings.HotkeyKey)));
        foreach (var action in Enum.GetValues<AudioAction>())
            keys.Add((AudioIdBase + (int)action, Shortcut.Parse(AudioActions.For(action).Get(_settings))));
        nint window = _hotkeys.Handle;
        foreach (var id in _hotkeys.Taken)
        {
            UnregisterHotKey(window, id);
            WinKeyHook.Remove(window, id);
        }
        _hotkeys.Taken.Clear();
        foreach (var (id, shortcut) in keys)
        {
            if (!shortcut.IsAssigned) continue;
            bool taken = (shortcut.Modifiers & Shortcut.Win) != 0
                ? WinKeyHook.Add(window, id, shortcut, onlyWhenInFront: false)
                : RegisterHotKey(window, id, shortcut.Modifiers, shortcut.Key);
            if (taken) _hotkeys.Taken.Add(id);
        }
    }

    /// <summary>The hidden window WM_HOTKEY arrives at, from RegisterHotKey and from WinKeyHook.</summary>
    private sealed class HotkeyWindow : NativeWindow
    {
        private const int WM_HOTKEY = 0x0312;
        public readonly List<int> Taken = [];

        public HotkeyWindow() => CreateHandle(new CreateParams());

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_HOTKEY)
            {
                int id = (int)m.WParam;
                if (id == ShowWindowId) BringForward();
                else if (id >= AudioIdBase) RunAudioAction((AudioAction)(id - AudioIdBase));
                return;
            }
            base.WndProc(ref m);
        }
    }

    // ---------------------------------------------------------------- audio

    private static AudioPlayer? _player;

    /// <summary>The in-app player, made on first use on the window's thread.</summary>
    private static AudioPlayer Player => _player ??= new AudioPlayer(() => _settings, settings => TrySave(settings), SayAudio, AudioFilesShown);

    /// <summary>What the player is doing, or null when nothing has been played.</summary>
    public static AudioSnapshot? AudioState => AppleMusicPlayer.IsActive
        ? new AudioSnapshot
        {
            Playing = AppleMusicPlayer.IsPlaying,
            Muted = AppleMusicPlayer.VolumePercent == 0,
            Repeating = AppleMusicPlayer.Repeat != AppleMusicPlayer.RepeatMode.Off,
            HasTrack = true,
            Name = AppleMusicPlayer.CurrentName,
            Path = AppleMusicPlayer.CurrentPath,
        }
        : _player?.Snapshot;

    /// <summary>The gain the player applies now, or null when nothing plays.</summary>
    public static float? AudioGain => _player is { Snapshot.HasTrack: true } player ? player.Gain : null;

    public static void RunAudioAction(AudioAction action)
    {
        if (action is AudioAction.SpeedDialog or AudioAction.PitchDialog or AudioAction.DeviceDialog
            or AudioAction.LimiterDialog or AudioAction.EqualiserDialog or AudioAction.SilenceDialog)
        {
            ShowAudioDialog(action);
            return;
        }
        string? said = AppleMusicPlayer.IsActive ? RunAppleAction(action) : Player.Run(action);
        if (!string.IsNullOrEmpty(said)) SayAudio(said);
    }

    /// <summary>The same actions, for the song Apple Music is playing.</summary>
    private static string? RunAppleAction(AudioAction action)
    {
        int step = _settings.AudioVolumeStepPercent;
        switch (action)
        {
            case AudioAction.PlayPause: return AppleMusicPlayer.TogglePlayPause();
            case AudioAction.Stop: return AppleMusicPlayer.Stop();
            case AudioAction.VolumeUp: return AppleMusicPlayer.SetVolumePercent(AppleMusicPlayer.VolumeToStepFrom + step);
            case AudioAction.VolumeDown: return AppleMusicPlayer.SetVolumePercent(AppleMusicPlayer.VolumeToStepFrom - step);
            case AudioAction.Mute: return AppleMusicPlayer.ToggleMute();
            case AudioAction.SeekBackward: return AppleMusicPlayer.Seek(-_settings.AudioSeekSeconds);
            case AudioAction.SeekForward: return AppleMusicPlayer.Seek(_settings.AudioSeekSeconds);
            case AudioAction.SeekBackwardLong: return AppleMusicPlayer.Seek(-_settings.AudioLongSeekSeconds);
            case AudioAction.SeekForwardLong: return AppleMusicPlayer.Seek(_settings.AudioLongSeekSeconds);
            case AudioAction.RestartTrack: return AppleMusicPlayer.SeekToStart();
            case AudioAction.NextTrack: return AppleMusicPlayer.SkipToNext();
            case AudioAction.PreviousTrack: return AppleMusicPlayer.SkipToPrevious();
            case AudioAction.ToggleShuffle: return KeepAppleModes(AppleMusicPlayer.ToggleShuffle());
            case AudioAction.ToggleRepeat: return KeepAppleModes(AppleMusicPlayer.CycleRepeat());
            case AudioAction.UpNext: ShowUpNext(); return null;
            case AudioAction.Lyrics: ShowLyrics(); return null;
            case AudioAction.WhatIsPlaying: return AppleMusicPlayer.Describe();
            case AudioAction.SayElapsed: return AppleMusicPlayer.DescribeElapsed();
            case AudioAction.SayRemaining: return AppleMusicPlayer.DescribeRemaining();
            case AudioAction.SayTotal: return AppleMusicPlayer.DescribeTotal();
            case AudioAction.SpeedUp or AudioAction.SpeedDown:
            {
                var said = Player.Run(action);
                AppleMusicPlayer.SetEffects(AudioPlayer.EffectsFrom(_settings));
                return said;
            }
            default: return null;
        }
    }

    /// <summary>Speed, pitch, device, limiter, equaliser or silences: the dialog, and its settings kept on OK.</summary>
    private static void ShowAudioDialog(AudioAction action)
    {
        if (_form is not { IsDisposed: false } form) return;
        if (MainForm.AudioDialogOpen) { SayAudio("Close the audio dialog that is open first"); return; }
        using AudioDialog dialog = action switch
        {
            AudioAction.SpeedDialog => new AudioSpeedForm(_settings),
            AudioAction.PitchDialog => new AudioPitchForm(_settings),
            AudioAction.DeviceDialog => new AudioDeviceForm(_settings),
            AudioAction.LimiterDialog => new AudioLimiterForm(_settings),
            AudioAction.EqualiserDialog => new AudioEqualiserForm(_settings),
            _ => new AudioSilenceForm(_settings),
        };
        BringForward();
        if (dialog.ShowDialog(form) != DialogResult.OK) return;
        bool device = dialog.Result.AudioOutputDeviceId != _settings.AudioOutputDeviceId;
        bool saved = ApplySettings(Settings.WithChanges(_settings, dialog.Before, dialog.Result));
        if (AppleMusicPlayer.IsActive) AppleMusicPlayer.SetEffects(AudioPlayer.EffectsFrom(_settings));
        if (device) _player?.DeviceChanged();
        SayAudio(dialog.Said + (saved ? "" : ". It could not be saved, so it holds for this session only"));
    }

    private static List<string>? AudioFilesShown(string folder, bool stations)
    {
        if (_form is not { IsDisposed: false } form) return null;
        try { return form.InvokeRequired ? form.Invoke(() => form.AudioFilesShown(folder, stations)) : form.AudioFilesShown(folder, stations); }
        catch (Exception e) when (e is ObjectDisposedException or InvalidOperationException) { return null; }
    }

    /// <summary>Says what the player did, through the window when there is one.</summary>
    private static void SayAudio(string sentence)
    {
        if (_form is { IsDisposed: false } form)
        {
            try { form.BeginInvoke(() => form.AnnounceOperation("audio.play", sentence)); return; }
            catch (Exception e) when (e is ObjectDisposedException or InvalidOperationException) { }
        }
        if (_settings.SpeakEnabled) Speech.Speak(sentence);
    }

    public static bool PlayAudioFile(string path)
    {
        bool taken = Player.Play(path);
        // The in-app player takes over from Apple Music, or the keys would go on to that.
        if (taken && AppleMusicPlayer.IsActive) AppleMusicPlayer.Stop();
        return taken;
    }

    public static void PrefetchAudioFile(string path) => Player.Prefetch(path);

    public static void CancelAudioPrepare() => _player?.CancelPrepare();

    // ---------------------------------------------------------------- Apple Music

    /// <summary>
    /// Joins Apple Music to the start: Home's now-playing row asks the player, a list whose rest
    /// arrives late grows the queue, the saved shuffle and repeat come back, and the saved
    /// sign-in is taken up.
    /// </summary>
    internal static void StartAppleMusic()
    {
        AppleMusic.NowPlaying = () => (AppleMusicPlayer.CurrentPath, AppleMusicPlayer.IsActive && !AppleMusicPlayer.IsPlaying);
        AppleMusic.WholeListArrived = AppleMusicPlayer.ListGrew;
        AppleMusicPlayer.SetModes(_settings.AppleMusicShuffle,
            Enum.TryParse(_settings.AppleMusicRepeat, true, out AppleMusicPlayer.RepeatMode repeat) ? repeat : AppleMusicPlayer.RepeatMode.Off);
        ApplyAppleMusic(_settings);
    }

    /// <summary>
    /// Points the client at the settings' addresses and signs in with their token. Another service
    /// or another token is another sign-in: what was playing ends, and the player signs in anew.
    /// </summary>
    private static void ApplyAppleMusic(Settings settings)
    {
        var defaults = new Settings();
        string api = Address(settings.AppleMusicWebService, defaults.AppleMusicWebService);
        string home = Address(settings.AppleMusicWebPlayer, defaults.AppleMusicWebPlayer);
        bool changed = false;
        if (api != AppleMusicClient.AmpApi || home != AppleMusicClient.Home)
        {
            AppleMusicClient.AmpApi = api;
            AppleMusicClient.Home = home;
            changed = AppleMusic.Configure("");
        }
        if (AppleMusic.Configure(settings.AppleMusicToken ?? "") | changed) AppleMusicPlayer.SignInChanged();

        static string Address(string? given, string real) => given?.Trim().TrimEnd('/') is { Length: > 0 } address ? address : real;
    }

    /// <summary>Whatever the in-app player has stops: Apple Music plays in its place.</summary>
    private static void StopPlayerForApple()
    {
        if (_player is { Snapshot.HasTrack: true } player) player.Run(AudioAction.Stop);
    }

    /// <summary>The volume a first Apple Music song starts at; one already playing keeps its own.</summary>
    private static int AppleVolume() => AppleMusicPlayer.IsActive ? -1 : _settings.AudioVolumePercent;

    /// <summary>Plays one Apple Music song from its row; the rest of its folder follows.</summary>
    public static void PlayAppleMusic(string path)
    {
        StopPlayerForApple();
        if (AppleMusicPlayer.PlayRow(path, AppleVolume()))
            SayAudio("Playing " + (AppleMusic.SpokenName(path) ?? Path.GetFileName(path)));
    }

    /// <summary>Puts a song right after the one playing, or plays it when nothing is.</summary>
    public static void PlayAppleMusicNext(string path)
    {
        if (AppleMusicPlayer.PlayAfterCurrent(path) is { } said) SayAudio(said);
        else PlayAppleMusic(path);
    }

    /// <summary>Plays an album's, a playlist's or an artist's songs as one list, in order or shuffled.</summary>
    public static void PlayAppleMusicList(List<string> songs, string? startingAt, bool shuffle, string announce)
    {
        StopPlayerForApple();
        if (AppleMusicPlayer.PlayList(songs, startingAt, shuffle, AppleVolume())) SayAudio(announce);
    }

    /// <summary>
    /// Puts a list's songs after the one playing; with nothing playing they play now, and the
    /// second sentence is said instead.
    /// </summary>
    public static void PlayAppleMusicListNext(List<string> songs, string? startingAt, string said, string saidIfIdle)
    {
        if (AppleMusicPlayer.IsActive && AppleMusicPlayer.PlayListAfterCurrent(songs)) SayAudio(said);
        else PlayAppleMusicList(songs, startingAt, false, saidIfIdle);
    }

    /// <summary>Repeat off, all, this song: said, and kept for the next start.</summary>
    public static void CycleAppleRepeat() => SayAudio(KeepAppleModes(AppleMusicPlayer.CycleRepeat()));

    /// <summary>Keeps the player's shuffle and repeat in the settings, and hands back what was said.</summary>
    private static string KeepAppleModes(string said)
    {
        string repeat = AppleMusicPlayer.Repeat.ToString();
        if (_settings.AppleMusicShuffle != AppleMusicPlayer.Shuffle || _settings.AppleMusicRepeat != repeat)
        {
            _settings.AppleMusicShuffle = AppleMusicPlayer.Shuffle;
            _settings.AppleMusicRepeat = repeat;
            TrySave(_settings);
        }
        return said;
    }

    /// <summary>Up next: the songs still to play after the one playing, to play, move or take out.</summary>
    private static void ShowUpNext()
    {
        if (_form is not { IsDisposed: false } form) return;
        if (Application.OpenForms.OfType<UpNextForm>().FirstOrDefault() is { } open) { open.Activate(); return; }
        using var dialog = new UpNextForm(SayApple);
        BringForward();
        dialog.ShowDialog(form);
    }

    /// <summary>The lyrics of the song playing, line by line, or why there are none.</summary>
    private static async void ShowLyrics()
    {
        if (_form is not { IsDisposed: false } form) return;
        if (Application.OpenForms.OfType<LyricsForm>().FirstOrDefault() is { } open) { open.Activate(); return; }
        string path = AppleMusicPlayer.CurrentPath, name = AppleMusicPlayer.CurrentName;
        if (path.Length == 0) { SayAudio("Nothing is playing"); return; }
        List<string>? lines;
        try
        {
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            lines = await AppleMusic.LyricsAsync(path, deadline.Token);
        }
        catch (AppleMusicException e) { SayApple("applemusic.failed", e.Message); return; }
        catch (OperationCanceledException) { SayApple("applemusic.failed", "Apple Music took too long to answer."); return; }
        if (lines is null) { SayApple("applemusic.lyrics", "Apple Music has no lyrics for " + name + "."); return; }
        if (form.IsDisposed) return;
        using var dialog = new LyricsForm(name, lines, SayApple);
        BringForward();
        dialog.ShowDialog(form);
    }

    /// <summary>Says an Apple Music sentence under its own id, through the window.</summary>
    private static void SayApple(string id, string sentence)
    {
        if (_form is { IsDisposed: false } form)
        {
            try { form.BeginInvoke(() => form.AnnounceOperation(id, sentence)); return; }
            catch (Exception e) when (e is ObjectDisposedException or InvalidOperationException) { }
        }
        if (_settings.SpeakEnabled) Speech.Speak(sentence);
    }

    // ---------------------------------------------------------------- logs

    /// <summary>`--read-log`: prints the install log, which only this account can read.</summary>
    private static int ReadLog()
    {
        try
        {
            Console.Write(Encoding.UTF8.GetString(ProtectedFile.ReadAllBytes(Updater.LogPath)));
            return 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            Console.Error.WriteLine("There is no install log to read: " + e.Message);
            return 1;
        }
    }

    private static void LogError(Exception? e)
    {
        if (e is null) return;
        try
        {
            Directory.CreateDirectory(Settings.AppDataDir);
            File.AppendAllText(Path.Combine(Settings.AppDataDir, "errors.log"), $"{DateTime.Now:u} {e}{Environment.NewLine}");
        }
        catch (IOException) { }
    }
}
