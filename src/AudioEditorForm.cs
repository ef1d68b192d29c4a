using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Globalization;

namespace ExplorerNative;

// A screenreader-accessible audio editor. One list of text lines - always readable, never
// focus-trapped by an animated control. The arrow keys move a playhead, marks mark a section, and
// every change is made on an edit list, so nothing changes on disk until the edits are saved.
//
// State
// -----
//   _history : EditHistory - the edit lists, for undo and redo; its current one is what plays and saves.
//   _cursor  : double      - where playback last was when it is not playing.
//   _mark*   : double?     - the section, as times.
//   _playback: WasapiPlayback - kept between plays of the same edits and seeked; its decoder reads
//              the file through the edits.
internal sealed class AudioEditorForm : Form
{
    private const string HelpText = "Audio editor keys.\n\nSpace: play or pause.\nShift+Space: play the selection.\nLeft and Right arrows: back or forward 1 second. With Control: 10 seconds.\nHome and End: the start and the end.\nP: say the position. L: say the length. S: say the selection.\nLeft bracket: set the selection's start mark here. Right bracket: set its end mark here.\nDelete: cut the selection out.\nT: trim, keeping only the selection.\nV: change the volume of the selection, or of the whole file when nothing is selected, by a number of decibels.\nN: normalise the selection, or the whole file, so its loudest point is 1 decibel below full scale.\nEscape: clear the marks; with no marks, close the editor.\nControl+Z: undo. Control+Y: redo.\nControl+S: save the edited audio as a new file beside the original.\nControl+Shift+S: replace the original with the edited audio (asks first; the original goes to the Recycle Bin).\nF1: these keys.\n\nNothing changes on disk until you save.";

    private readonly string _path;
    private readonly Settings _settings;
    private readonly ListBox _info;
    private EditHistory _history;
    private int _rate, _bits;       // the original's; a save states its own when the format allows
    private int? _kbps;             // the source's bitrate, for an encoder that takes one
    private AudioTagSet _tags;      // the original's tags, carried across a conversion

    private double _cursor;          // where playback last was, in seconds, when paused
    private double? _markStart, _markEnd;

    private WasapiPlayback _playback;
    private EditList _playbackEdits; // what the decoder closure reads; the same list means play on
    private bool _playing;
    private double? _stopAt;         // PlaySelection's end, so Space can resume past it
    private int _generation;         // bumped when playback is replaced, so an old completion is ignored
    private bool _busy;              // a measurement or a save is running
    private readonly System.Windows.Forms.Timer _timer;
    private string _openFailure;     // why the file would not open, for the keys to say
    private bool _refreshing;        // a write to the list would say what is already shown
    private CancellationTokenSource _measuring; // Normalise's peak read, which Escape can stop
    private bool _saving;            // a save is running, which a departure must let finish

    // The encoder's notes from the last save, added to what the save says.
    private string _notes = "";

    public event Action<string> Saved;

    // The last thing said, shown as the list's last line.
    private string _lastMessage = "";
    // A pending stop, so stops end in order
    private Task _stopping = Task.CompletedTask;
    // The gain last passed to the player, so it is only set again when it changes
    private float _lastGain = float.NaN;

    public AudioEditorForm(string path, Settings settings)
    {
        _path = path;
        _settings = settings;
        Text = "Editing " + Path.GetFileName(path);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        // Shown in the taskbar, with a minimise button
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(560, 240);
        MinimizeBox = true;

        _info = new ListBox
        {
            Dock = DockStyle.Fill,
            IntegralHeight = false,
            AccessibleName = "Audio editor",
        };
        _info.Items.Add("Loading " + Path.GetFileName(path));
        _info.SelectedIndex = 0;
        Controls.Add(_info);

        // The lines are brought up to date whenever another line is selected
        _info.SelectedIndexChanged += (_, _) => Refresh_();

        s_open.Add(this);

        _timer = new System.Windows.Forms.Timer { Interval = 100 };
        _timer.Tick += (_, _) => Tick();
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _info.Focus();
        try
        {
            // Settled, not eager: a file another program is still writing says the length its first
            // pass found, and the history the probe seeds is the one edits are made on and a save reads.
            var (rate, frames, bits, kbps, tags, why) = await Task.Run(() => Probe(_path));
            if (IsDisposed) return;
            if (rate <= 0 || frames <= 0)
            {
                Say(rate <= 0
                    ? "Could not open " + Path.GetFileName(_path) + ": " + why
                    : "This file does not say how long it is, so it cannot be edited");
                _info.Items[0] = _lastMessage;
                _openFailure = _lastMessage;  // so a key (or Escape) says why the form did nothing
                return;
            }
            _rate = rate; _bits = bits; _kbps = kbps; _tags = tags;
            _history = new EditHistory(new EditList(frames, rate));
            _cursor = 0;
            Refresh_(true);
            Say($"Editing {Path.GetFileName(_path)}, {AudioPlayer.SpokenTime(_history.Current.Seconds)} long. Press F1 for the keys.");
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            Say("Could not open the file: " + ex.Message);
            _openFailure = _lastMessage;
        }
    }

    // One pass over the file: the rate, the length, how precise the decoder keeps it and
    // the original's bitrate.
    private static (int rate, long frames, int bits, int? kbps, AudioTagSet tags, string why) Probe(string path)
    {
        var (rate, frames, bits, why) = EditSource.Measure(path, EditSource.Settle);
        if (rate <= 0) return (0, 0, 0, null, null, why);

        // A save that keeps the original's codec states its bitrate, so it sounds as it did - a
        // lossy encoder's bitrate is its quality setting. What the source says about its own, not
        // a guess per codec; lossless formats ignore it.
        int? kbps = null;
        if (AudioTags.ReadNamed(path, new[] { "System.Audio.EncodingBitrate" }).TryGetValue("System.Audio.EncodingBitrate", out var raw))
        {
            var text = new string(raw.Where(char.IsDigit).ToArray());
            if (long.TryParse(text, out var value) && value > 0)
                kbps = (int)Math.Max(1, value / 1000);
        }
        return (rate, frames, bits, kbps, AudioTags.ReadTagSet(path), "");
    }

    private EditList Edits => _history?.Current;

    // The playhead: the player's position while it plays and has started, else the cursor.
    private double Now
    {
        get
        {
            // Until the start task completes, the player's Position means nothing, so the cursor
            // that Play set stands in.
            if (!_playing || _playback == null || !_playbackStart.IsCompleted) return _cursor;
            return Math.Max(0, _playback.Position);
        }
    }

    // The mark pair in frames, ordered, or null while either mark is not set
    private (long start, long end)? Selection()
    {
        var e = Edits;
        if (e == null || _markStart == null || _markEnd == null) return null;

        // Marks are stored as times and converted against the current edits each time, so after a
        // cut the same times can map to different frames.
        var a = e.FrameAt(_markStart.Value);
        var b = e.FrameAt(_markEnd.Value);
        if (a > b) (a, b) = (b, a);
        // Marks that map to the same frame form an empty section, which counts as no selection.
        return b > a ? (a, b) : null;
    }

    private string Seconds(long frames) => EditList.SpokenPrecise((double)frames / Math.Max(1, _rate));

    private string DescribeSelection()
    {
        var sel = Selection();
        if (sel is var (a, b)) return $"Selection from {Seconds(a)} to {Seconds(b)}, {Seconds(b - a)} long";
        if (_markStart != null && _markEnd == null) return "Start mark at " + EditList.SpokenPrecise(_markStart.Value) + ", no end mark";
        if (_markEnd != null && _markStart == null) return "End mark at " + EditList.SpokenPrecise(_markEnd.Value) + ", no start mark";
        return "No selection";
    }

    private void Refresh_(bool all = false)
    {
        var e = Edits;
        // _refreshing blocks reentry. Setting SelectedIndex below raises SelectedIndexChanged,
        // which calls back into Refresh_.
        if (e == null || _history == null || _refreshing) return;

        var lines = new[]
        {
            "Position " + EditList.SpokenPrecise(Now) + " of " + AudioPlayer.SpokenTime(e.Seconds),
            DescribeSelection(),
            !_history.CanUndo && !_history.CanRedo ? "No edits" : _history.Unsaved ? "Edited, not saved" : "Edits saved",
            _lastMessage.Length > 0 ? _lastMessage : "Press F1 for the keys",
        };

        // The selected line stays selected
        var selected = Math.Max(0, _info.SelectedIndex);

        // The line the focused list has selected is not rewritten, so a screenreader does not
        // announce it again; all rewrites every line
        var focusedLine = !all && _info.Focused ? _info.SelectedIndex : -1;

        _refreshing = true;
        _info.BeginUpdate();
        try
        {
            while (_info.Items.Count > lines.Length) _info.Items.RemoveAt(_info.Items.Count - 1);
            for (var i = 0; i < lines.Length; i++)
            {
                if (i >= _info.Items.Count) _info.Items.Add(lines[i]);
                else if (i != focusedLine && !Equals(_info.Items[i], lines[i])) _info.Items[i] = lines[i];
            }
            // The Min keeps the index in range if the list was ever longer than the four lines.
            _info.SelectedIndex = Math.Min(selected, _info.Items.Count - 1);
        }
        finally
        {
            _info.EndUpdate();
            _refreshing = false;
        }
    }

    private void Say(string message)
    {
        _lastMessage = message;
        if (_settings.SpeakEnabled) Speech.Speak(message, interrupt: true);
        // Before the file opens there is no history and no four-line layout. The caller writes the
        // message into the single line itself.
        if (_history != null) Refresh_();
    }

    // ==================== keys ====================
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.F1)
        {
            MessageBox.Show(this, HelpText, "Audio editor keys", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }
        // Handled before the wait, so closing is never blocked by the save it may be about to cancel
        if (keyData == Keys.Escape)
        {
            if (_markStart != null || _markEnd != null) { _markStart = _markEnd = null; Say("Marks cleared"); }
            else Close();
            return true;
        }
        // Until the probe finishes, or when it failed, Edits is null. Every editor key would
        // dereference it, so each one only says why.
        if (_history == null)
        {
            if (IsEditorKey(keyData))
                Say(_openFailure != null ? _openFailure + ". Press Escape to close" : "Still opening the file");
            else
                return base.ProcessCmdKey(ref msg, keyData);
            return true;
        }
        // A second command waits, because a queue of them would act on positions nobody
        // reviews first
        if (_busy && IsEditorKey(keyData))
        {
            Say(_measuring != null
                ? "Still measuring. Wait a moment, or press Escape to close the editor"
                : "Still working on the last command. Wait a moment, or cancel a save in its own window");
            return true;
        }
        switch (keyData)
        {
            case Keys.Space: TogglePlay(); return true;
            case Keys.Shift | Keys.Space: PlaySelection(); return true;
            case Keys.Left: SeekBy(-1); return true;
            case Keys.Right: SeekBy(1); return true;
            case Keys.Control | Keys.Left: SeekBy(-10); return true;
            case Keys.Control | Keys.Right: SeekBy(10); return true;
            case Keys.Home: SeekTo(0); return true;
            // Edits is non-null from here on, because _history was set when the open succeeded.
            case Keys.End: SeekTo(Edits.Seconds); return true;
            case Keys.P: Say("Position " + EditList.SpokenPrecise(Now)); return true;
            case Keys.L: Say("Length " + EditList.SpokenPrecise(Edits.Seconds)); return true;
            case Keys.S: Say(DescribeSelection()); return true;
            case Keys.OemOpenBrackets: SetMark(start: true); return true;
            case Keys.OemCloseBrackets: SetMark(start: false); return true;
            case Keys.Delete: CutSelection(); return true;
            case Keys.T: TrimToSelection(); return true;
            case Keys.V: ChangeVolume(); return true;
            case Keys.N: Normalise(); return true;
            case Keys.Control | Keys.Z: Undo(); return true;
            // Control+Shift+Z is a second key for redo. IsEditorKey lists it too, so it waits
            // while busy like the others.
            case Keys.Control | Keys.Y: case Keys.Control | Keys.Shift | Keys.Z: Redo(); return true;
            case Keys.Control | Keys.S: SaveAsNew(); return true;
            case Keys.Control | Keys.Shift | Keys.S: ReplaceOriginal(); return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // The editor's own keys, which wait while the file opens or while a command runs
    private static bool IsEditorKey(Keys keyData) => keyData switch
    {
        Keys.Space or (Keys.Shift | Keys.Space) or Keys.Left or Keys.Right
            or (Keys.Control | Keys.Left) or (Keys.Control | Keys.Right) or Keys.Home or Keys.End
            or Keys.P or Keys.L or Keys.S or Keys.OemOpenBrackets or Keys.OemCloseBrackets
            or Keys.Delete or Keys.T or Keys.V or Keys.N
            or (Keys.Control | Keys.Z) or (Keys.Control | Keys.Y)
            or (Keys.Control | Keys.Shift | Keys.Z) or (Keys.Control | Keys.S) or (Keys.Control | Keys.Shift | Keys.S) => true,
        _ => false,
    };

    private void TogglePlay()
    {
        // Pause stores the player's position in _cursor first, so the message gives where it
        // actually stopped.
        if (_playing) { Pause(); Say("Paused at " + EditList.SpokenPrecise(_cursor)); return; }
        Play(_cursor, null);
    }

    private void PlaySelection()
    {
        if (Selection() is not var (a, b))
        {
            Say("Nothing is selected. Set a start mark with [ and an end mark with ]");
            return;
        }
        var e = Edits;
        Play(a / (double)e.SampleRate, b / (double)e.SampleRate);
    }

    private void Pause()
    {
        // Only a player that has started is asked for its position and paused
        if (_playback != null && _playing && _playbackStart.IsCompleted)
        {
            _cursor = Math.Max(0, _playback.Position);
            // Exceptions from pause are swallowed, and the form's state is reset anyway.
            try { _playback.Pause(); } catch { }
        }
        _playing = false;
        _stopAt = null;
        Refresh_();
    }

    // Reuses the editor's one shared player; what it plays is read through its edits, so marks
    // and trims are heard before they are saved
    private async void Play(double from, double? stopAt)
    {
        try
        {
            var edits = Edits;
            if (edits == null) return;
            if (edits.Length == 0) { Say("Nothing is left to play"); return; }
            // Anything within 50 ms of the end counts as the end, so Space there plays from the
            // start instead of playing a few frames and ending.
            if (from >= edits.Seconds - 0.05) from = 0; // a bare Space at the end starts over, as it did

            PauseMainPlayer();
            _cursor = from;
            _stopAt = stopAt;

            // A seek onto an unchanged file: no rebuild, no reopen - the editor's reason for
            // keeping one player rather than one per play
            if (_playback != null && ReferenceEquals(_playbackEdits, edits))
            {
                // A player still starting is neither sought nor resumed. The block after the await
                // applies _cursor once the start finishes.
                if (_playbackStart.IsCompleted)
                {
                    _playback.SeekTo(from);
                    _playback.Resume();
                }
                _playing = true;
                _timer.Start();
                Refresh_();
                return;
            }

            StopPlayback(); // a different file, or edits made since the last play
            var gen = ++_generation;
            var playback = new WasapiPlayback
            {
                Gain = PlayerGain(),
                DecoderFactory = (int rate, int channels, out string why) =>
                {
                    // The closure captures this play's edits, not the field, so a later edit never
                    // changes what an open decoder reads.
                    var inner = EditSource.Open(_path, rate, channels, EditSource.PlaySettle, out why);
                    return inner != null ? new EditedDecoder(inner, edits) : null;
                },
            };
            playback.Finished += () =>
            {
                // Finished can fire on the player's own thread. BeginInvoke moves the work to the
                // form's thread, and the generation lets Ended drop it if it is stale.
                try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => Ended(gen))); }
                catch { }
            };
            _playback = playback;
            _playbackEdits = edits;
            _playing = true;
            _timer.Start();
            Refresh_();

            // The player starts off this thread; seeks and pauses wait until it has
            var device = _settings.AudioOutputDeviceId;
            var starting = Task.Run(() => playback.Start(_path, true, from, null,
                string.IsNullOrEmpty(device) ? null : device));
            _playbackStart = starting;
            var ok = await starting;
            // Any StopPlayback or newer Play while the start was awaited has bumped _generation.
            // This player is then someone else's to dispose, and its result is ignored.
            if (IsDisposed || gen != _generation) return; // replaced, stopped, or the form closed
            if (!ok)
            {
                _playing = false;
                var why = playback.Diagnostic;
                StopPlayback();
                Say("Could not play: " + why);
                return;
            }
            // A seek made while the player was starting is applied now that it has
            if (Math.Abs(_cursor - from) > 0.0005)
                try { playback.SeekTo(_cursor); } catch { }
            // TogglePlay during the start only cleared _playing. The player is paused now that it
            // can take the call.
            if (!_playing) try { playback.Pause(); } catch { } // the user paused while it started
        }
        catch (Exception ex)
        {
            _playing = false;
            if (!IsDisposed) Say("Could not play: " + ex.Message);
        }
    }

    private void Ended(int generation)
    {
        // A completion from a player since replaced or stopped is ignored
        if (generation != _generation || IsDisposed) return;
        StopPlayback();
        _cursor = Edits?.Seconds ?? 0;
        Say("End");
    }

    // The main player's gain, which the editor's player follows
    private static float PlayerGain()
    {
        try { return Program.AudioGain ?? 1f; } catch { return 1f; }
    }

    private void Tick()
    {
        if (!_playing) { _timer.Stop(); return; }

        // The main player's gain is passed on when it changes
        if (_playing && _playback != null)
        {
            var gain = PlayerGain();
            // The player's gain is set only when the main gain has changed, rather than on every
            // tick.
            if (float.IsNaN(_lastGain) || Math.Abs(gain - _lastGain) > 0.0001f)
            {
                _playback.Gain = gain;
                _lastGain = gain;
            }
        }

        // PlaySelection plays a range; stop at its end
        if (_playing && _playback != null && _stopAt is { } stopAt)
        {
            // The check is made only on each 100 ms tick, so playback can run up to about a tenth
            // of a second past the mark.
            if (_playback.Position < stopAt) return;
            Pause();
            // The cursor is set to the mark exactly, not to where the tick happened to find the
            // player, so the next Space resumes from the mark.
            _cursor = stopAt;
            Refresh_();
        }
    }

    // A start still in flight, which a stop waits out before disposing the player
    private Task<bool> _playbackStart = Task.FromResult(false);

    // The old player is disposed off this thread, after any earlier stop and its own start have ended
    private void StopPlayback()
    {
        // This bump comes before the player is cleared. A Finished already queued for the old
        // player then fails the check in Ended.
        _generation++; // an old completion arriving late is then ignored
        var old = _playback;
        var starting = _playbackStart;
        _playback = null;
        // A fresh completed task with the value false means Now and Pause treat the player as
        // absent until a new start is recorded.
        _playbackStart = Task.FromResult(false);
        _playbackEdits = null;
        _playing = false;
        _stopAt = null;
        if (old == null) return;

        // Each dispose is chained after the previous stop, so disposals run in order, and
        // ReplaceOriginalCore can await _stopping to know every player has let go of the file.
        var before = _stopping;
        _stopping = Task.Run(async () =>
        {
            try { await before; } catch { }
            // Disposing while Start is still opening the device or decoder would race it. Start is
            // always awaited first, and its failure is ignored.
            try { await starting; } catch { } // never dispose under a start already in flight
            try { old.Dispose(); } catch { }
        });
    }

    // One player at a time: the main player is paused if it is playing.
    private static void PauseMainPlayer()
    {
        try { if (Program.AudioState is { Playing: true }) Program.RunAudioAction(AudioAction.PlayPause); } catch { }
    }

    // ==================== navigation ====================
    private void SeekBy(double seconds) => SeekTo(Now + seconds);

    private void SeekTo(double seconds)
    {
        var e = Edits;
        // Clamped to the edited length. A negative seek lands on 0 and an overlong one lands on
        // the end.
        seconds = Math.Clamp(seconds, 0, e.Seconds);
        _cursor = seconds;
        // An unstarted player is not touched. Play applies _cursor once the start completes.
        if (_playback != null && _playbackStart.IsCompleted) // only a started player is sought
            try { _playback.SeekTo(seconds); } catch { }

        // A seek past the point PlaySelection stops at forgets that stop, or Tick would cut the
        // resumed playback off at the old one. A seek before it keeps it: resuming stops there.
        if (_playing && _stopAt is { } stopAt && seconds >= stopAt) _stopAt = null;

        // A seek within a millisecond of the length is spoken as the end.
        Say(seconds >= e.Seconds - 0.001 ? "End, " + AudioPlayer.SpokenTime(seconds) : AudioPlayer.SpokenTime(seconds));
    }

    // ==================== edits ====================
    private void SetMark(bool start)
    {
        var pos = Now;
        if (start) _markStart = pos; else _markEnd = pos;
        var msg = (start ? "Start" : "End") + " mark at " + EditList.SpokenPrecise(pos);
        // Marks may be set in either order, since Selection sorts them. The warning only tells the
        // user.
        if (_markStart != null && _markEnd != null && _markEnd < _markStart) msg += ", before the start mark";
        Say(msg);
    }

    private (long start, long end)? NeedSelection()
    {
        var sel = Selection();
        if (sel == null) Say("Nothing is selected. Set a start mark with [ and an end mark with ]");
        return sel;
    }

    private void Apply(EditList next, string what, double cursor, string spoken)
    {
        // EditHistory.Apply returns false for an edit that changes nothing. Nothing is pushed, and
        // playback is left running.
        if (!_history.Apply(next, what)) { Say("That changes nothing"); return; }

        var wasPlaying = _playing;
        // The running decoder reads the old list, so playback is rebuilt on the new one, resuming
        // at the clamped cursor.
        StopPlayback();
        _cursor = Math.Clamp(cursor, 0, next.Seconds);
        Say(spoken);
        if (wasPlaying) Play(_cursor, null);
    }

    private void CutSelection()
    {
        if (NeedSelection() is not var (a, b)) return;
        var e = Edits;
        var spoken = Seconds(b - a);
        var next = e.Cut(a, b);
        _markStart = _markEnd = null;
        // After a cut, the playhead goes to where the section began, which is now the join. For
        // example, cutting 10 s to 15 s leaves the cursor at 10 s.
        Apply(next, "cut of " + spoken, a / (double)e.SampleRate, $"Cut {spoken}. Now {AudioPlayer.SpokenTime(next.Seconds)} long");
    }

    private void TrimToSelection()
    {
        if (NeedSelection() is not var (a, b)) return;
        var next = Edits.KeepOnly(a, b);
        _markStart = _markEnd = null;
        // A trim leaves only the section, so the playhead restarts at 0.
        Apply(next, "trim to the selection", 0, "Trimmed to the selection, " + Seconds(next.Length) + " long");
    }

    // The volume and normalise change applies to the selection, or to the whole file when
    // nothing is selected
    private (long start, long end, string what) Target()
    {
        var e = Edits;
        if (Selection() is var (a, b)) return (a, b, "the selection");
        // The end is exclusive: 0 to Length covers every frame of the edited audio.
        return (0, e.Length, "the whole file");
    }

    private void ChangeVolume()
    {
        var (a, b, what) = Target();
        var value = PromptForm.Ask(this, "Change volume", "Decibels to add to " + what + ", for example 3 or -6:", "");
        // The focus is returned to the list before the cancel check, so a cancelled prompt also
        // gives the focus back.
        _info.Focus(); // closing the prompt does not return the focus
        if (value == null) return;
        // ParseDecibels returns null outside -60 to 30 dB, or for text that is not a number.
        if (EditList.ParseDecibels(value) is not { } db) { Say("That is not a number of decibels between -60 and 30"); return; }

        var next = Edits.ChangeGain(a, b, db);
        Apply(next, "volume " + Decibels(db) + " on " + what, Now, Decibels(db) + " applied to " + what);
    }

    private static string Decibels(double value) => (value > 0 ? "+" : "") + value.ToString("0.#", CultureInfo.InvariantCulture) + " decibels";

    // To one decibel below full scale, and changes nothing if the loudest point is already
    // there. The whole file or the selection.
    private async void Normalise()
    {
        try
        {
            var (from, to, what) = Target();
            var edits = Edits;
            _busy = true;
            var measuring = _measuring = new CancellationTokenSource();
            Say("Measuring " + what);
            // Passing the token to both Task.Run and the read means a cancel that comes before the
            // task starts still ends in OperationCanceledException.
            var peak = await Task.Run(() => MeasurePeak(_path, edits, from, to, measuring.Token), measuring.Token);
            // These are cleared before the disposed check, so an editor that closed mid-read does
            // not stay busy.
            _busy = false;
            _measuring = null;
            // A reference check: any edit, undo or redo made during the read replaces the current
            // list, and a gain worked out for the old list must not be applied to the new one.
            if (IsDisposed || edits != Edits) return; // the file changed while it was read
            // Anything at or below 1e-6 counts as silence. Log10 of zero would be minus infinity,
            // and a tiny peak would ask for an enormous gain.
            if (peak <= 1e-6f) { Say(what.Substring(0, 1).ToUpperInvariant() + what[1..] + " is silent, so there is nothing to normalise"); return; }

            // A peak of 0.5 is about -6.02 dB, so the offset is about +5.02 dB, which lifts that
            // peak to -1 dB. A peak of 1.0 gives exactly -1 dB.
            var offset = Math.Round(-1 - 20 * Math.Log10(peak), 2);
            // Offsets smaller than a twentieth of a decibel are left alone, so pressing N twice
            // does not push a second, inaudible edit onto the history.
            if (Math.Abs(offset) < 0.05) { Say(what[..1].ToUpperInvariant() + what[1..] + " is already normalised"); return; }

            Apply(edits.ChangeGain(from, to, offset), "normalise " + what, Now,
                "Normalised " + what + ": " + Decibels(offset));
        }
        catch (OperationCanceledException)
        { // Escape meant to stop the measuring, not only to close
            _busy = false;
            _measuring = null;
        }
        catch (Exception ex)
        {
            _busy = false;
            _measuring = null;
            if (!IsDisposed) Say("Could not measure the audio: " + ex.Message);
        }
    }

    // Read through the edits, converted to float, so the measurement is of what is heard
    private static float MeasurePeak(string path, EditList edits, long from, long to,
        CancellationToken token = default)
    {
        using var decoder = new EditedDecoder(
            EditSource.Open(path, 0, 0, EditSource.Settle, out var why) ?? throw new IOException(why),
            edits);
        // Seeking goes by time in the edited timeline, so from must be a frame of the edits, not
        // of the source.
        decoder.SeekTo(from / (double)edits.SampleRate);

        // Read counts frames, so the buffer holds 8192 frames of every channel. Mono is assumed
        // when the decoder reports 0.
        var channels = Math.Max(1, decoder.Channels);
        var buffer = new float[8192 * channels];
        var remaining = to - from;
        float peak = 0;
        while (remaining > 0)
        {
            token.ThrowIfCancellationRequested(); // a long file takes a while to the last frame
            var got = decoder.Read(buffer, (int)Math.Min(8192, remaining));
            // A decoder that runs dry before to - from frames ends the loop early, and the peak
            // covers only what was read.
            if (got <= 0) break;
            for (var i = 0; i < got * channels; i++)
            {
                var v = Math.Abs(buffer[i]);
                if (v > peak) peak = v;
            }
            remaining -= got;
        }
        return peak;
    }

    private void Undo()
    {
        if (!_history.CanUndo) { Say("Nothing to undo"); return; }
        // The position is read before StopPlayback, because once the player is gone Now falls back
        // to _cursor.
        var position = Now;
        var wasPlaying = _playing;
        StopPlayback();
        _cursor = position;

        var what = _history.Undo();
        if (what == null) { Say("Nothing to undo"); return; }
        // Clamped because undoing a trim or redoing a cut changes the length under the old
        // position.
        _cursor = Math.Clamp(position, 0, Edits.Seconds);
        Say("Undid the " + what);
        if (wasPlaying) Play(_cursor, null);
    }

    private void Redo()
    {
        if (!_history.CanRedo) { Say("Nothing to redo"); return; }
        var position = Now;
        var wasPlaying = _playing;
        StopPlayback();
        _cursor = position;

        var what = _history.Redo();
        if (what == null) { Say("Nothing to redo"); return; }
        _cursor = Math.Clamp(position, 0, Edits.Seconds);
        Say("Redid the " + what);
        if (wasPlaying) Play(_cursor, null);
    }

    // ==================== saving ====================
    // The original's format when an encoder for it is available; otherwise, when asking is
    // allowed, the format the user picks. The file and encoder checks run off this thread.
    private async Task<AudioFormatChoice> ChooseFormat(bool mayAsk)
    {
        var editing = _path;
        // IsAppleLossless reads the file, because the extension alone does not tell which codec is
        // inside.
        var lossless = await Task.Run(() => AudioFormats.IsAppleLossless(editing));
        var kept = AudioFormats.SameFormatAs(Path.GetExtension(_path), _kbps, lossless);
        var installed = await Task.Run(AudioConvertForm.Availability);
        if (IsDisposed) return null;
        // The original's format is kept only when the availability table has no entry for its
        // kind. A non-null entry is taken to mean it cannot be written here.
        if (kept != null && installed[kept.Kind] == null) return kept;
        // Replace passes false: it must keep the original's format, so it never offers another
        // one.
        if (!mayAsk) return null;

        var request = AudioConvertForm.Ask(this,
            "Save edited audio",
            Path.GetExtension(_path).TrimStart('.').ToUpperInvariant() + " files cannot be written here. " +
            "Save the edited audio as:",
            AudioFormats.ById(_settings.AudioConvertFormat), installed, false, false, "&Save", false);
        _info.Focus(); // closing the form does not put the editor's focus back
        return request?.Choice;
    }

    // Control+S: a copy beside the original
    private async void SaveAsNew()
    {
        await BusyWhile(SaveAsNewCore);
    }

    // Control+Shift+S: the original replaced
    private async void ReplaceOriginal()
    {
        await BusyWhile(ReplaceOriginalCore);
    }

    // _saving, besides _busy, tells a closing app that a save is still writing
    private async Task BusyWhile(Func<Task> save)
    {
        // _saving is set with _busy. Render restores _busy to its earlier value, but
        // ConfirmEndingEditors and closing must see the save until all of it, including the move,
        // has finished.
        _busy = true;
        _saving = true;
        try { await save(); }
        catch (Exception ex) { if (!IsDisposed) Say("Could not save: " + AudioConverter.Reason(ex)); }
        finally { _busy = false; _saving = false; }
    }

    private async Task SaveAsNewCore()
    {
        try
        {
            var edits = Edits;
            if (edits.Length == 0) { Say("Nothing is left to save"); return; }

            var choice = await ChooseFormat(true);
            if (choice == null || IsDisposed) return;

            // The suggestion names the chosen extension and is not taken yet
            var folder = Path.GetDirectoryName(_path) ?? "";
            var stem = Path.GetFileNameWithoutExtension(_path);
            // The unique name is worked out off this thread because it checks the disk. UniqueName
            // avoids an existing file's name in the suggestion, but the user may still type one.
            var suggestion = await Task.Run(() => Path.GetFileName(
                FileOperations.UniqueName(Path.Combine(folder, $"{stem} (edited){choice.Extension}"), null, false)));
            if (IsDisposed) return;

            var name = PromptForm.Ask(this, "Save edited audio", "Save the edited audio as:", suggestion,
                selectAll: true);
            _info.Focus();
            if (name == null) return;
            if (!NameRules.IsUsableName(name)) { Say("That name cannot be used: " + NameRules.DescribeBadName(name)); return; }
            // The chosen extension is added when the typed name lacks it, so "take two" becomes
            // "take two.mp3" for an MP3 choice.
            if (!string.Equals(Path.GetExtension(name), choice.Extension, StringComparison.OrdinalIgnoreCase)) name += choice.Extension;

            var target = Path.Combine(folder, name);
            // Saving a copy over the original would delete the file that the decoder reads during
            // the encode, so that name is sent to Control+Shift+S.
            if (string.Equals(target, _path, StringComparison.OrdinalIgnoreCase))
            { Say("That is the original's own name. To replace the original, press Control+Shift+S"); return; }
            var (file, directory) = await Task.Run(() =>
                (File.Exists(NameRules.ExactPath(target)), Directory.Exists(NameRules.ExactPath(target))));
            if (IsDisposed) return;
            if (directory) { Say("There is a folder called " + name + ". Choose another name"); return; }
            if (file)
            {
                var answer = MessageBox.Show(this, name + " already exists. Replace it with the edited audio?",
                    "Save edited audio", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                _info.Focus();
                if (answer != DialogResult.Yes) return;
            }

            // Encode to a temp beside the destination and move it in on success: a cancelled
            // encoder's partial file must not be left in the folder as half an edited file
            var temp = await Render(edits, choice, AudioConverter.TempPathBeside(target));
            if (temp == null) return;

            string saved;
            // If Place throws, the temp file is deleted and the exception rethrown for the
            // caller's message.
            try { saved = await Task.Run(() => AudioConverter.Place(temp, target, file)); }
            catch { AudioEncoders.TryDelete(temp); throw; }
            if (IsDisposed) return;

            // The edits count as saved only if none was made while the save ran
            if (edits == Edits) _history.MarkSaved();
            Saved?.Invoke(saved);
            Say("Saved " + Path.GetFileName(saved) + _notes);
        }
        catch (Exception ex) { if (!IsDisposed) Say("Could not save: " + AudioConverter.Reason(ex)); }
    }

    // The original's own name, with the edits; the original goes to the Recycle Bin
    private async Task ReplaceOriginalCore()
    {
        try
        {
            var edits = Edits;
            var name = Path.GetFileName(_path);
            if (edits.Length == 0) { Say("Nothing is left to save"); return; }
            // An unchanged list is never saved over the original. A copy (Control+S) of it is
            // still allowed.
            if (edits.IsUnchanged) { Say("There are no edits to save"); return; }

            var choice = await ChooseFormat(false);
            if (IsDisposed) return;
            if (choice == null)
            {
                // No available encoder writes the original's format
                Say(Path.GetExtension(_path).TrimStart('.').ToUpperInvariant() + " files cannot be written here, so the original cannot be replaced. Press Control+S to save a copy in another format");
                return;
            }

            var answer = MessageBox.Show(this, "Replace " + name + " with the edited audio? The original goes to the Recycle Bin.",
                "Replace the original", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            _info.Focus();
            if (answer != DialogResult.Yes) return;

            // The temp sits beside the original, so the later File.Move stays on one volume.
            var temp = await Render(edits, choice, AudioConverter.TempPathBeside(_path));
            if (temp == null) return;

            // The original must be closed before it goes to the Recycle Bin. Awaiting _stopping
            // waits for every queued dispose.
            StopPlayback(); // the file must not be playing when it is recycled
            await _stopping;

            // The main player lets go of the original too, if it has it open
            try
            {
                var state = Program.AudioState;
                if (state is { HasTrack: true } && string.Equals(state.Path, _path, StringComparison.OrdinalIgnoreCase))
                    Program.RunAudioAction(AudioAction.Stop);
            }
            catch { }

            // The recycle and the move run off this thread; the task is kept so the app can wait
            // for it before it exits
            var path = _path;
            var replacing = Task.Run(() => ReplaceWith(temp, path));
            // Recorded before the await, so WaitForReplaces sees this task even if the form closes
            // meanwhile.
            s_replacing = replacing;
            var (refused, moveFailed) = await replacing;

            // Recycling was refused, so the original is still in place and the encode is placed
            // under a fresh "(edited)" name instead.
            if (refused != null)
            {
                // The original stays; the edited audio is saved beside it
                var done = await Task.Run(() => AudioConverter.Place(temp,
                    FileOperations.UniqueName(Path.Combine(Path.GetDirectoryName(_path) ?? "",
                        $"{Path.GetFileNameWithoutExtension(_path)} (edited){choice.Extension}"), null, false), false));
                if (IsDisposed) return;
                _history.MarkSaved();
                Saved?.Invoke(done);
                Say("The original was not replaced, because " + refused + ". The edited audio was saved as " + Path.GetFileName(done));
                return;
            }
            // The original is in the Recycle Bin, but the temp could not take its name. The temp
            // is not lost: it is placed under an "(edited)" name.
            if (moveFailed != null)
            { // the original is safe in the Recycle Bin; the edited audio is saved beside where it was
                var done = await Task.Run(() => AudioConverter.Place(temp,
                    FileOperations.UniqueName(Path.Combine(Path.GetDirectoryName(_path) ?? "",
                        $"{Path.GetFileNameWithoutExtension(_path)} (edited){choice.Extension}"), null, false), false));
                if (IsDisposed) return;
                _history.MarkSaved();
                Saved?.Invoke(done);
                Say($"The edited audio could not take the original's place ({AudioConverter.Reason(moveFailed)}), " +
                    $"so it was saved as {Path.GetFileName(done)}. The original is in the Recycle Bin");
                return;
            }

            if (IsDisposed) return;
            Saved?.Invoke(_path);
            // The replaced file is probed again. It is now the original, edits start fresh on it,
            // and its rate, precision, bitrate and tags may differ from the old file's.
            var (rate, frames, bits, kbps, tags, _) = await Task.Run(() => Probe(_path));
            if (IsDisposed) return;
            // A failed probe keeps the old rate, so EditList is never built with zero. The frame
            // count is taken as given.
            _rate = rate > 0 ? rate : _rate;
            _bits = bits; _kbps = kbps; _tags = tags;
            _history = new EditHistory(new EditList(frames, _rate));
            _cursor = 0;
            _markStart = _markEnd = null;
            Refresh_(true);
            Say($"Replaced {name} with the edited audio{_notes}. The original is in the Recycle Bin");
        }
        catch (Exception ex) { if (!IsDisposed) Say("Could not replace the original: " + AudioConverter.Reason(ex)); }
    }

    // Encode the edits into a temp file. The edited decode and the encode run on a task while a
    // progress window shows; the busy flag stops a save and an edit from overlapping, since both
    // read the original file. The written stream ends at the edits' last sample. Returns
    // the temp path, or null when nothing was written (a cancel or a failure is reported here).
    private async Task<string> Render(EditList edits, AudioFormatChoice choice, string temp)
    {
        // The earlier value is restored at the end, because the callers own _busy for the whole
        // save.
        var wasBusy = _busy;
        _busy = true;
        _notes = "";

        // Playback stops while the original is read for the save
        _cursor = Now; StopPlayback();

        using var cts = new CancellationTokenSource();
        using var window = new ProgressForm("Saving " + Path.GetFileName(_path) + " as " + choice.FormatName, _settings, cts, false);
        IProgress<TransferProgress> progress = new Progress<TransferProgress>(p => window.Update(p));

        // The bar estimates from the edits' share of the original, times the original's size.
        // An edited decode has no length of its own to ask for.
        long estimate = 1;
        // The size is scaled by the share of source frames kept: a 40 MB file cut to half its
        // frames estimates 20 MB. Max(1) keeps the bar away from zero.
        try { estimate = Math.Max(1, (long)(new FileInfo(NameRules.ExactPath(_path)).Length * ((double)edits.Length / Math.Max(1, edits.SourceFrames)))); }
        catch { }

        var clock = Stopwatch.StartNew();
        var notes = new List<string>();
        var path = _path;
        var bits = _bits;
        var tags = _tags;
        try
        {
            // Progress is reported at most four times a second, and at the end
            var pass = Task.Run(() =>
            {
                using var decoder = new EditedDecoder(
                    EditSource.Open(path, 0, 0, EditSource.Settle, out var why)
                        ?? throw new AudioEncodeException("the original could not be read: " + why, false),
                    edits);
                // Starting at -1000 means the first callback always reports.
                long last = -1000;
                AudioConverter.Encode(decoder, choice, temp, bits, tags, f =>
                {
                    // Calls within 250 ms of the last report are dropped unless the fraction f has
                    // reached 1, so the bar still reaches its end.
                    if (clock.ElapsedMilliseconds - last < 250 && f < 1) return;
                    last = clock.ElapsedMilliseconds;
                    var done = (long)(estimate * f);
                    progress.Report(new TransferProgress(done, estimate, 0, 1,
                        Path.GetFileName(path), done / Math.Max(0.001, clock.Elapsed.TotalSeconds),
                        clock.Elapsed, false, 0, false, false, null, null));
                }, cts.Token, notes, null);
            }, cts.Token);

            window.Show();
            await pass;
            window.Finish();
            // Notes are joined into one sentence tail, such as ". note one. note two", for the
            // closing message.
            _notes = notes.Count == 0 ? "" : ". " + string.Join(". ", notes);
            return temp;
        }
        catch (OperationCanceledException)
        {
            window.Finish();
            // A cancelled encoder may leave a partial temp file. It is deleted so that no half
            // file stays beside the target.
            await Task.Run(() => AudioEncoders.TryDelete(temp));
            if (!IsDisposed) Say("Saving cancelled; nothing was written");
            return null;
        }
        catch (Exception ex)
        {
            window.Finish();
            await Task.Run(() => AudioEncoders.TryDelete(temp));
            if (!IsDisposed) Say("Could not save: " + AudioConverter.Reason(ex));
            return null;
        }
        finally { _busy = wasBusy; }
    }

    // ==================== leaving ====================
    // One question for all open editors before the app closes them. A running save cannot be
    // discarded: the question only says so and the close is refused. True means the caller may
    // go on.
    internal static bool ConfirmEndingEditors(IWin32Window owner, string verb)
    {
        // Editors disposed without closing are pruned first, so a form that is already gone is
        // never asked about or activated.
        s_open.RemoveAll(editor => editor.IsDisposed);

        if (EditorEnding.QuestionFor(
                s_open.Select(editor => (Path.GetFileName(editor._path),
                                         editor._history is { Unsaved: true }, editor._saving)).ToList(),
                verb) is not { } question)
            return true;
        var (message, refused) = question;

        // The editor shown: one that is saving, else the first with unsaved edits
        var target = s_open.FirstOrDefault(editor => editor._saving)
            ?? s_open.First(editor => editor._history is { Unsaved: true });

        if (refused)
        { // a save is running: no button discards work that is about to land
            MessageBox.Show(owner, message, "Audio editor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            target.Activate();
            return false;
        }
        if (MessageBox.Show(owner, message, "Audio editor", MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            return true;
        target.Activate();
        // Activate does not move the keyboard focus
        target._info.Focus();
        return false;
    }

    // Waits, at most the given time, for a replace still running on the pool, so the app does
    // not exit in the middle of a recycle or a rename.
    internal static void WaitForReplaces(TimeSpan most)
    {
        // Wait returns after the time limit even if the replace is still running. The exit then
        // goes ahead.
        try { s_replacing.Wait(most); } catch { } // a failed replace faults this; it has still ended
    }

    // Move a finished encode over the original, which is recycled first. Runs off the form's
    // thread: the recycle can block for a long time on a large Recycle Bin. Returns why
    // the recycle was refused, or the exception that stopped the move after its retries.
    private static (string Refused, Exception MoveFailed) ReplaceWith(string temp, string path)
    {
        // A non-null result is the reason the recycle was refused. The original is then left
        // untouched.
        var recycled = ShellDelete.RecycleWithoutUi(path);
        if (recycled != null) return (recycled, null);

        // The name can stay held briefly after the recycle, so the move is retried
        Exception last = null;
        // Five tries with 300 ms between them allow about 1.2 s for a handle that is still held to
        // close.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                File.Move(NameRules.ExactPath(temp), NameRules.ExactPath(path));
                return (null, null);
            }
            catch (IOException ex) { last = ex; Thread.Sleep(300); }
            catch (UnauthorizedAccessException ex) { last = ex; Thread.Sleep(300); }
        }
        return (null, last);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing)
        {
            // Cancel any measurement first, so closing is not held up by a long read
            var measuring = _measuring;
            if (measuring != null) { try { measuring.Cancel(); } catch { } _measuring = null; _busy = false; }

            // Only a user's close is held back. A close from the app or from Windows skips both
            // questions, and ConfirmEndingEditors asks for those.
            if (_busy) { e.Cancel = true; Say("Wait for the save to finish, or cancel it in its window"); return; }
            if (_history is { Unsaved: true } &&
                MessageBox.Show(this, "The edits have not been saved. Close and lose them?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            { e.Cancel = true; _info.Focus(); return; }
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        s_open.Remove(this);
        _timer.Stop();
        _timer.Dispose();
        // Playback is stopped after the timer, so no tick touches a player that is being disposed.
        StopPlayback();
        base.OnFormClosed(e);
    }

    private static readonly List<AudioEditorForm> s_open = [];
    private static Task s_replacing = Task.CompletedTask;
}
