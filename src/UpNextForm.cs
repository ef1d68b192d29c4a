namespace ExplorerNative;

/// <summary>
/// Up next: what Apple Music plays after the song playing, in order: the songs chosen to play
/// next, then the rest of the list or station. Enter plays one now, Alt+Up and Alt+Down move it,
/// Delete takes it out, Clear empties it all. Every change goes to the player at once, and the
/// list is read from the player again after it.
/// </summary>
internal sealed class UpNextForm : Form
{
    private readonly ListBox _list = new() { IntegralHeight = false, AccessibleName = "Up next" };
    private readonly Action<string, string> _say;
    private List<AppleMusicPlayer.UpNextSong> _songs = [];
    // The song playing when the list was last read.
    private string _playing = AppleMusicPlayer.CurrentPath;

    public UpNextForm(Action<string, string> say)
    {
        _say = say;
        Text = "Up next";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(560, 300);

        _list.SetBounds(12, 12, 420, 276);
        var play = new Button { Text = "&Play now", Location = new Point(444, 12), Width = 104 };
        var up = new Button { Text = "Move &up", Location = new Point(444, 48), Width = 104 };
        var down = new Button { Text = "Move &down", Location = new Point(444, 84), Width = 104 };
        var remove = new Button { Text = "&Remove", Location = new Point(444, 120), Width = 104 };
        var clear = new Button { Text = "C&lear", Location = new Point(444, 156), Width = 104 };
        var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, Location = new Point(444, 264), Width = 104 };
        CancelButton = close;
        Controls.AddRange([_list, play, up, down, remove, clear, close]);

        play.Click += (_, _) => Play();
        up.Click += (_, _) => MoveBy(-1);
        down.Click += (_, _) => MoveBy(1);
        remove.Click += (_, _) => Remove();
        clear.Click += (_, _) => Clear();
        _list.DoubleClick += (_, _) => Play();
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { Play(); e.Handled = true; }
            else if (e.KeyCode == Keys.Delete) { Remove(); e.Handled = true; }
            else if (e.Alt && e.KeyCode is Keys.Up or Keys.Down) { MoveBy(e.KeyCode == Keys.Up ? -1 : 1); e.Handled = e.SuppressKeyPress = true; }
        };
        Fill(0);

        // A song ending moves the list on: it is read again, the selection kept on its song.
        var follow = new System.Windows.Forms.Timer { Interval = 1000 };
        follow.Tick += (_, _) =>
        {
            if (AppleMusicPlayer.CurrentPath == _playing) return;
            string? on = Selected >= 0 ? _songs[Selected].Path : null;
            Fill(0);
            int at = _songs.FindIndex(s => string.Equals(s.Path, on, StringComparison.OrdinalIgnoreCase));
            if (at > 0) _list.SelectedIndex = at;
        };
        follow.Start();
        Disposed += (_, _) => follow.Dispose();
    }

    /// <summary>The songs as the player has them now, with the one at the index selected.</summary>
    private void Fill(int select)
    {
        _playing = AppleMusicPlayer.CurrentPath;
        _songs = AppleMusicPlayer.UpNext();
        _list.Items.Clear();
        for (int i = 0; i < _songs.Count; i++)
            _list.Items.Add($"{i + 1}. {_songs[i].Name}" + (_songs[i].Chosen ? ", chosen to play next" : ""));
        // Said by the list itself, so an empty one is not read as nothing at all.
        if (_songs.Count == 0) _list.Items.Add("Nothing is up next");
        _list.SelectedIndex = Math.Clamp(select, 0, _list.Items.Count - 1);
    }

    private int Selected => _list.SelectedIndex >= 0 && _list.SelectedIndex < _songs.Count ? _list.SelectedIndex : -1;

    /// <summary>The queue moved on while the list was shown (a song ended): it is shown again.</summary>
    private void Outdated()
    {
        Fill(_list.SelectedIndex);
        _say("applemusic.upnext", "Up next changed while it was open; here it is again");
    }

    private void Play()
    {
        int at = Selected;
        if (at < 0) return;
        string? name = AppleMusicPlayer.PlayUpNext(at, _songs[at].Path);
        if (name is null) { Outdated(); return; }
        // Empty: the player has said why it did not.
        if (name.Length > 0) _say("audio.play", "Playing " + name);
        DialogResult = DialogResult.OK;
    }

    private void MoveBy(int by)
    {
        int at = Selected, to = at + by;
        if (at < 0) return;
        if (to < 0 || to >= _songs.Count) { _say("applemusic.upnext", by < 0 ? "Already first" : "Already last"); return; }
        if (AppleMusicPlayer.MoveUpNext(at, by, _songs[at].Path) < 0) { Outdated(); return; }
        Fill(to);
        _say("applemusic.upnext", $"Moved to {to + 1}");
    }

    private void Remove()
    {
        int at = Selected;
        if (at < 0) return;
        var song = _songs[at];
        if (!AppleMusicPlayer.RemoveUpNext(at, song.Path)) { Outdated(); return; }
        Fill(at);
        _say("applemusic.upnext", "Took out " + song.Name);
    }

    private void Clear()
    {
        if (_songs.Count == 0) return;
        AppleMusicPlayer.ClearUpNext();
        Fill(0);
        _say("applemusic.upnext", "Up next is empty");
    }
}
