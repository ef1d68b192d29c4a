/*
 * Plays Apple Music songs through MusicKit in a hidden WebView2 page, and keeps the queue,
 * shuffle, repeat, volume, seek and effects state for it in one static class. Public calls change
 * that state under Gate, then post commands through OnUi to the UI thread, where CallAsync runs
 * the page's amCommand. The page answers with JSON messages that OnWebMessage turns into state,
 * end, advance and error handling. Starting, stopping and failing a song raise _generation, and
 * continuations and page messages carrying an older generation are dropped. BindUiThread should
 * run on the UI thread first; the browser is made on demand, closed when idle, and its throwaway
 * profile deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace ExplorerNative;

/// <summary>
/// Apple Music playback. A small WebView2, kept off screen, hosts Apple's own
/// MusicKit player on a page mapped to music.apple.com, and the app drives it
/// over messages. The browser's profile is thrown away on every run and on quit.
/// </summary>
internal static class AppleMusicPlayer
{
    /// <summary>
    /// Host name the profile folder is mapped to in StartHostAsync, so the page written there loads
    /// under Apple's own origin; the address passed to Navigate is spelled out separately and has
    /// to name the same host.
    /// </summary>
    private const string PageHost = "music.apple.com";
    /// <summary>
    /// File name of the page written into the profile folder and then navigated to; both uses rely
    /// on this one constant.
    /// </summary>
    private const string PageName = "explorer-native-player.html";
    /// <summary>
    /// How long ReadyAsync waits for the page's ready message before Start gives up, resets the
    /// browser and says the player did not start.
    /// </summary>
    private const int StartTimeoutMs = 25000;
    /// <summary>
    /// Window after a seek during which the page's position reports are ignored and further seeks
    /// build on the last target. Example: at 30 s, +5 then +5 within 1.5 s gives targets 35 and 40,
    /// though the page may still be reporting 30.
    /// </summary>
    private const int SeekSettleMs = 1500;
    /// <summary>
    /// Guards the queue and play state below. The browser fields (_host, _controller, _ready,
    /// _browserProcessId, _dataFolder) are not taken under it; they are touched from code posted
    /// through OnUi and from Reset and Shutdown.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Borderless window whose handle the WebView2 controller is made in; CloseBrowser disposes it
    /// and clears the field, so the next browser gets a new window.
    /// </summary>
    private static Form? _host;
    private static CoreWebView2Controller? _controller;
    /// <summary>
    /// Process id of the browser, read by Reset and Shutdown so the profile is only deleted after
    /// that process exits; 0 when there is none.
    /// </summary>
    private static int _browserProcessId;
    /// <summary>
    /// Null when no browser exists or is being made. Completed true by the page's ready message,
    /// false by Reset, or with an AppleMusicException when loading fails; CallAsync sends nothing
    /// until it holds true.
    /// </summary>
    private static TaskCompletionSource<bool>? _ready;
    /// <summary>
    /// Captured by BindUiThread and posted to by OnUi; while it is null, posted actions run inline
    /// on the caller's thread.
    /// </summary>
    private static SynchronizationContext? _ui;
    /// <summary>
    /// Empty means nothing is playing; IsActive and most guards below test its length rather than a
    /// separate flag.
    /// </summary>
    private static string _currentPath = "";
    private static string _currentName = "";
    /// <summary>
    /// What the page last reported, while _wantPlaying holds what was last asked for; IsPlaying and
    /// Describe treat either one as playing.
    /// </summary>
    private static bool _playing;
    private static double _positionSeconds;
    private static double _durationSeconds;
    /// <summary>
    /// Play number, raised by Start, Stop, SignInChanged, Shutdown, and by Fail when it stops the
    /// song. It is sent with commands as gen, and later checks compare against it to tell an answer
    /// for the current song from one for an earlier song.
    /// </summary>
    private static int _generation;
    /// <summary>
    /// Tick count of the last play or pause press; its age is passed to WishFromPage whenever a
    /// page state is weighed against the request.
    /// </summary>
    private static long _toggledAt;
    /// <summary>
    /// Tick count of the last Seek, timing the SeekSettleMs window.
    /// </summary>
    private static long _seekAt;
    /// <summary>
    /// 1 while a seek dispatch is posted and has not run yet; Seek uses Interlocked.Exchange on it
    /// so at most one dispatch is pending.
    /// </summary>
    private static int _seekQueued;
    /// <summary>
    /// Position a seek asked for, or -1 for none; Start clears it, and also starts from it when a
    /// seek came while the song was loading.
    /// </summary>
    private static double _seekTarget = -1;
    /// <summary>
    /// Volume percent, kept within 0 to 1000 by each of its setters.
    /// </summary>
    private static int _volumePercent = 100;
    /// <summary>
    /// Level to go back to on unmute, or -1 when not muted; a volume above 0 through
    /// SetVolumePercent, or any explicit volume given to Start, clears it.
    /// </summary>
    private static int _unmutedPercent = -1;
    /// <summary>
    /// Output device name sent to the page; empty stands for the system default.
    /// </summary>
    private static string _deviceName = "";
    /// <summary>
    /// The song handed to the page to follow the current one, so MusicKit can move on by itself;
    /// OnAdvanced matches the page's advanced id against _queuedId. All three are null when nothing
    /// is queued.
    /// </summary>
    private static string? _queuedPath;
    private static string? _queuedId;
    private static string? _queuedName;
    // The song next and previous are measured from, the rest of the album or
    // playlist in the order it plays in, and the folder it came from.
    private static string? _anchor;
    /// <summary>
    /// Null when the song is not playing from a list, in which case the next song comes from
    /// AppleMusic.NextSongAfter. An empty list means the list has run out, and NextFor then does
    /// not fall back to the catalogue.
    /// </summary>
    private static System.Collections.Generic.List<string>? _listQueue;
    /// <summary>
    /// The folder the list came from, used to refill it for Repeat all, to match ListGrew, and to
    /// restore the order when shuffle is turned off.
    /// </summary>
    private static string? _listFolder;
    /// <summary>
    /// Kept across songs; read by NextFor, BuildListQueue, Refill and ListGrew.
    /// </summary>
    private static bool _shuffle;
    private static RepeatMode _repeat;
    // Songs chosen to play next, in order, and the songs of the list played so far.
    private static readonly System.Collections.Generic.List<string> _upNext = new();
    /// <summary>
    /// Songs of the list played so far, newest last; SkipToPrevious walks back through it, and
    /// Refill trims it to the last 1000 entries.
    /// </summary>
    private static readonly System.Collections.Generic.List<string> _history = new();
    // What was queued before a Play next took its place, in case the page moves on to it anyway.
    private static string? _displacedPath;
    /// <summary>
    /// Set when Play next or Requeue replaces the page's queued song; if the page still advances to
    /// that song, OnAdvanced matches its id and takes it as current.
    /// </summary>
    private static string? _displacedId;
    // What was last asked for, play or pause: a pause pressed while a song is
    // being put in takes effect once it starts.
    private static bool _wantPlaying;
    /// <summary>
    /// Set only by EndOfList and cleared by Start; while it is set, Play next, Requeue and the Up
    /// next edits do nothing.
    /// </summary>
    private static bool _ended;
    // The generation whose song actually began playing (0 for none).
    private static int _startedGen;
    // The generation a skip or the end of a song started, and how many
    // unavailable songs in a row have been skipped, up to MostSkips.
    private const int MostSkips = 10;
    /// <summary>
    /// Generation a skip, the list or Up next started; an unavailable-song error for that
    /// generation is skipped over instead of failing. Play and PlayRow leave it unchanged, so a
    /// song chosen directly fails aloud.
    /// </summary>
    private static int _autoGen;
    /// <summary>
    /// Unavailable songs skipped in a row; reset when a state message reports playing for the
    /// current generation, and once it reaches MostSkips the next such error fails instead.
    /// </summary>
    private static int _skips;
    /// <summary>
    /// Crash count and time of the last crash: OnProcessFailed adds up crashes less than 60 seconds
    /// apart and gives up on the third.
    /// </summary>
    private static int _crashes;
    private static long _lastCrashAt;
    // How long a song may take to start before it is tried once more, or given up.
    private const int StartWatchMs = 15000;
    // The effects, serialised once, sent before the play that starts a song.
    private static string? _effectsJson;
    // How long an idle player waits before its browser is closed.
    private const int IdleCloseMs = 300000;
    /// <summary>
    /// Raised by Start and by each CloseWhenIdle; a pending idle close acts only if no newer ticket
    /// was issued during its wait.
    /// </summary>
    private static int _idleTicket;
    // The folder the browser's profile is in, wiped when the app exits.
    private static string? _dataFolder;
    /// <summary>
    /// Makes sure the ProcessExit handler that wipes the profile is added only once per process.
    /// </summary>
    private static bool _wipeOnExit;
    // The configuration sent to the page once it has loaded.
    private static string? _pendingConfig;
    // The sentence for a song the account can't play.
    private const string Unavailable = "That song isn't available to play on Apple Music.";
    public static bool Shuffle { get { lock (Gate) { return _shuffle; } } }
    public static RepeatMode Repeat { get { lock (Gate) { return _repeat; } } }
    /// <summary>
    /// Only stores the modes: unlike ToggleShuffle and CycleRepeat, nothing is reshuffled and the
    /// page's queued song is left as it is, so they take effect when a queue is next built or a
    /// next song is worked out.
    /// </summary>
    public static void SetModes(bool shuffle, RepeatMode repeat)
    {
        lock (Gate)
        {
            _shuffle = shuffle;
            _repeat = repeat;
        }
    }

    /// <summary>Speaks a line, with the key it is said under.</summary>
    public static Action<string, string>? Say { get; set; }

    /// <summary>True while an Apple Music song is the one being played or paused.</summary>
    public static bool IsActive { get { lock (Gate) { return _currentPath.Length > 0; } } }
    public static string CurrentPath { get { lock (Gate) { return _currentPath; } } }
    public static string CurrentName { get { lock (Gate) { return _currentName; } } }
    /// <summary>
    /// True also while a play that was asked for has not yet been reported by the page, so a query
    /// right after a press agrees with the press.
    /// </summary>
    public static bool IsPlaying { get { lock (Gate) { return _playing || _wantPlaying; } } }

    /// <summary>Remembers the UI thread, which the browser is driven from.</summary>
    public static void BindUiThread() => _ui = SynchronizationContext.Current;

    /// <summary>Plays one Apple Music song as the only thing in the queue.</summary>
    public static void Play(string path, string catalogId, string spokenName, int volumePercent = -1) =>
        Start(path, catalogId, spokenName, volumePercent, 0, retried: false, StartKind.Chosen);

    /// <summary>Plays a song from a place already heard to.</summary>
    public static void PlayFrom(string path, string catalogId, string spokenName, int volumePercent, double startAt) =>
        Start(path, catalogId, spokenName, volumePercent, Math.Max(0, startAt), retried: false, StartKind.Chosen);

    /// <summary>
    /// Puts in a song in two locked steps. First the queue moves according to the kind: Chosen
    /// rebuilds the list from the song's folder, PlayedOn advances it through BecameCurrent, Back
    /// and Restarted leave it. Then, after NextFor works out what follows outside the lock, a new
    /// generation and fresh play state are set. On the UI thread it waits for the browser, sends
    /// effects, volume and device, then play with the next song's id, start point and paused flag,
    /// and arms WatchStart. Any step finding the generation moved on stops there.
    /// </summary>
    private static void Start(string path, string catalogId, string spokenName, int volumePercent, double startAt, bool retried, StartKind how, bool paused = false)
    {
        int mine;
        lock (Gate)
        {
            // A song chosen directly leaves Up next if it was in it, and becomes the place the
            // list is measured from.
            if (how == StartKind.Chosen)
            {
                _upNext.RemoveAll(p => System.String.Equals(p, path, System.StringComparison.OrdinalIgnoreCase));
                _anchor = path;
                BuildListQueue(path);
            }
            else if (how == StartKind.PlayedOn)
            {
                // The song just waited for is playing: everything queued after it moves up.
                BecameCurrent(path);
            }
        }
        // The next song is worked out outside Gate, since NextFor takes the lock itself and may
        // look songs up. Under Repeat one nothing is queued, so the page reports an end and
        // PlayNext starts the song again.
        string? listNext = null, listNextId = null, listNextName = null;
        if (Repeat != RepeatMode.One)
            (listNext, listNextId, listNextName) = NextFor(path);
        lock (Gate)
        {
            // Taken together with the new current song, so a message or continuation from the
            // previous song sees a different number.
            mine = ++_generation;
            _currentPath = path;
            _currentName = spokenName;
            // What the page will be told comes next; any displaced song from the previous play is
            // forgotten.
            _queuedPath = listNext;
            _queuedId = listNextId;
            _queuedName = listNextName;
            _displacedPath = null;
            _displacedId = null;
            _playing = false;
            // A crash restart keeps the paused state; every other start asks to play.
            _wantPlaying = !paused;
            _ended = false;
            // What this song starts from: 0 for a new one, a place already
            // heard to when the browser is started again under it.
            _positionSeconds = startAt;
            // The duration arrives with the page's state messages; until then DescribeRemaining
            // and DescribeTotal rely on LengthOf.
            _durationSeconds = 0;
            // A seek pending for the previous song must not carry over; the seek read just before
            // play picks up only seeks made after this point.
            _seekTarget = -1;
            // -1 keeps the current volume; a given volume also ends a mute. Example: 1500 is
            // clamped to 1000.
            if (volumePercent >= 0)
            {
                _volumePercent = System.Math.Clamp(volumePercent, 0, 1000);
                _unmutedPercent = -1;
            }
        }
        // A song put in paused counts as begun at once, so WatchStart does not restart it for
        // being silent.
        if (paused) Volatile.Write(ref _startedGen, mine);
        // Cancels any idle close already waiting, since a song is starting.
        Interlocked.Increment(ref _idleTicket);
        Log($"play #{mine} {catalogId} next {listNextId ?? "none"}" + (paused ? " paused" : ""));
        OnUi(async () =>
        {
            try
            {
                // ConfigureAwait(true) keeps each continuation on the UI thread, where the browser
                // fields are used.
                bool ready = await ReadyAsync().ConfigureAwait(true);
                // Another Start, Stop or Fail happened while the browser was getting ready: this
                // song no longer applies.
                if (Volatile.Read(ref _generation) != mine) return;
                // A browser that never became ready is torn down so that the next song builds a
                // new one.
                if (!ready) { Reset(); Fail(mine, path, "Apple Music's player didn't start. Check the internet connection and try again."); return; }
                int volume;
                string device;
                string? effects;
                // One consistent snapshot of the settings sent before play.
                lock (Gate) { volume = _volumePercent; device = _deviceName; effects = _effectsJson; }
                // Sent before the play: the page acts on messages in order.
                if (effects != null) await CallAsync("effects", effects).ConfigureAwait(true);
                await CallAsync("volume", Gain(volume)).ConfigureAwait(true);
                await CallAsync("device", device).ConfigureAwait(true);
                // A seek made while this song was being put in starts it from there.
                double at;
                string? nextId;
                bool pausedNow;
                lock (Gate)
                {
                    // A seek made while the song was loading wins over the start point it was
                    // asked for with.
                    at = _seekTarget >= 0 ? _seekTarget : startAt;
                    nextId = _queuedId;
                    // A pause pressed while this song was being put in: it is
                    // loaded but not played.
                    pausedNow = !_wantPlaying;
                }
                // The generation rides along; the page stores it and tags its state, advanced,
                // ended and error messages with it.
                await CallAsync("play", catalogId, mine, nextId, at, pausedNow).ConfigureAwait(true);
                // Not awaited: it waits StartWatchMs on its own.
                WatchStart(mine, path, catalogId, spokenName, retried);
            }
            catch (AppleMusicException ex)
            {
                // An error from a superseded play is dropped without touching the browser a newer
                // song is using.
                if (Volatile.Read(ref _generation) != mine) return;
                // An AppleMusicException here comes from the start-up path, rethrown by ReadyAsync
                // from what StartHostAsync or the page set, so the browser is rebuilt.
                Reset();
                Fail(mine, path, ex.Message);
            }
            catch (Exception ex)
            {
                // Fail() checks the generation itself, under the lock: a catch
                // arriving just after a new song had already started must not
                // read this one's end into that song.
                Fail(mine, path, "Apple Music couldn't start the song: " + ex.Message);
            }
        });
    }

    /// <summary>The song that follows the given one: the first chosen to play next,
    /// else the next in the list (filled again for Repeat all), else the next
    /// after the list's place. All null when there is none.</summary>
    private static (string? Path, string? Id, string? Name) NextFor(string path)
    {
        // Order: the first of Up next; else the first of the list queue, refilled first when it
        // ran out under Repeat all outside a station; else, only when no list is active, the
        // catalogue's song after the list's place. Example: Up next empty and list [] under Repeat
        // off gives nothing, without asking the catalogue. Lookups outside the lock can throw
        // AppleMusicException, which turns into all nulls.
        try
        {
            string? next;
            bool inList;
            lock (Gate)
            {
                next = _upNext.Count > 0 ? _upNext[0] : null;
                inList = _listQueue != null;
                if (next == null && _listQueue != null)
                {
                    // Refill runs under Gate here and replaces _listQueue, which is why the count
                    // is read again on the next line.
                    if (_listQueue.Count == 0 && _repeat == RepeatMode.All && _listFolder != null && !AppleMusic.InStation(path))
                        Refill(path);
                    next = _listQueue.Count > 0 ? _listQueue[0] : null;
                }
            }
            // inList was captured under the lock, so an emptied list stays an end instead of
            // falling through to the catalogue.
            if (!inList && next == null)
                next = AppleMusic.NextSongAfter(ListPlace(path));
            if (next == null) return (null, null, null);
            // The catalog id is looked up for each answer; the name falls back to the file name.
            return (next, AppleMusic.CatalogIdForPlaying(next), AppleMusic.SpokenName(next) ?? System.IO.Path.GetFileName(next));
        }
        catch (AppleMusicException)
        {
            return (null, null, null);
        }
    }

    /// <summary>
    /// The anchor, or the current song when no anchor is set; used for catalogue and station
    /// lookups.
    /// </summary>
    private static string ListPlace(string current)
    {
        lock (Gate) { return _anchor ?? current; }
    }

    /// <summary>
    /// Moves the queue on to a song that has just become current; callers hold Gate. A song that
    /// was first in Up next leaves it and the list order without moving the anchor, unless it is
    /// also the catalogue's next song. Any other song becomes the anchor and, in a list, leaves the
    /// queue and joins history.
    /// </summary>
    private static void BecameCurrent(string path)
    {
        if (_upNext.Count > 0 && System.String.Equals(_upNext[0], path, System.StringComparison.OrdinalIgnoreCase))
        {
            // What was waited for: it is out of Up next and out of the order too.
            _upNext.RemoveAt(0);
            if (_listQueue != null)
            {
                int i = _listQueue.FindIndex(p => System.String.Equals(p, path, System.StringComparison.OrdinalIgnoreCase));
                if (i >= 0) _listQueue.RemoveAt(i);
            }
            else if (_anchor != null && System.String.Equals(AppleMusic.NextSongAfter(_anchor), path, System.StringComparison.OrdinalIgnoreCase))
                _anchor = path;
            return;
        }
        // The page's own next: its spot in the order moves on, and it leaves the queue.
        _anchor = path;
        // History grows only for list songs, matching SkipToPrevious, which walks it only while a
        // list is active.
        if (_listQueue != null)
        {
            int i = _listQueue.FindIndex(p => System.String.Equals(p, path, System.StringComparison.OrdinalIgnoreCase));
            if (i >= 0) _listQueue.RemoveAt(i);
            _history.Add(path);
        }
    }

    /// <summary>
    /// Makes the rest of the chosen song's folder the list queue; called under Gate. Example:
    /// folder [A, B, C, D], C chosen, not shuffled: queue [D], history [C]; shuffled: A, B and D in
    /// a random order. A station, or a song missing from its folder's listing, leaves no list at
    /// all.
    /// </summary>
    private static void BuildListQueue(string path)
    {
        _history.Clear();
        string? folder = System.IO.Path.GetDirectoryName(path);
        // Stations are not turned into a list here; their next songs come from the catalogue.
        var songs = folder == null || AppleMusic.InStation(path) ? null : AppleMusic.SongsShown(folder);
        int place = songs?.FindIndex(p => System.String.Equals(p, path, System.StringComparison.OrdinalIgnoreCase)) ?? -1;
        if (songs == null || place < 0) { _listQueue = null; _listFolder = null; return; }
        _listFolder = folder;
        _history.Add(path);
        if (_shuffle)
        {
            // The rest of the album, a new order each time it comes round.
            songs.RemoveAt(place);
            Shuffled(songs);
            _listQueue = songs;
        }
        else
        {
            // Everything after the chosen song, in listing order; songs before it are not queued.
            _listQueue = [.. songs.Skip(place + 1)];
        }
    }

    /// <summary>Adds the songs an album or playlist gained since it started playing
    /// to the queue: in order after the last one queued, or shuffled into the rest.
    /// Songs already queued or played are left out.</summary>
    internal static void ListGrew(string folder)
    {
        // The listing is fetched outside Gate. Only the list that is playing is extended, with
        // folders compared without a trailing backslash, and songs already queued, played or
        // playing are not added again. Example, not shuffled: queue [D], listing now [A, B, C, D,
        // E, F]: the last queued song D is found and E and F are appended.
        var songs = AppleMusic.SongsShown(folder);
        if (songs == null) return;
        lock (Gate)
        {
            if (_listQueue == null || _listFolder == null
                || !System.String.Equals(_listFolder.TrimEnd('\\'), folder.TrimEnd('\\'), System.StringComparison.OrdinalIgnoreCase)) return;
            // Everything already queued, played or playing, compared ignoring case, so no song is
            // added twice.
            var have = new System.Collections.Generic.HashSet<string>(_listQueue, System.StringComparer.OrdinalIgnoreCase);
            foreach (string p in _history) have.Add(p);
            if (_currentPath.Length > 0) have.Add(_currentPath);
            if (_shuffle)
            {
                // The next song stays; the new songs are shuffled into the rest.
                var fresh = songs.Where(p => !have.Contains(p)).ToList();
                // No new songs: the shuffled order is left as it is.
                if (fresh.Count == 0) return;
                var rest = _listQueue.Skip(1).Concat(fresh).ToList();
                Shuffled(rest);
                _listQueue = [.. _listQueue.Take(1), .. rest];
            }
            else
            {
                // With the queue empty, the new songs follow the anchor or the current song.
                // Example: queue [], anchor D at index 3 of the listing: the songs after index 3
                // are added.
                string last = _listQueue.Count > 0 ? _listQueue[^1] : (_anchor ?? _currentPath);
                int place = last == null ? -1 : songs.FindIndex(p => System.String.Equals(p, last, System.StringComparison.OrdinalIgnoreCase));
                // The reference song is no longer in the listing: nothing can be placed after it,
                // so nothing is added.
                if (place < 0) return;
                var add = songs.Skip(place + 1).Where(p => !have.Contains(p)).ToList();
                if (add.Count == 0) return;
                _listQueue.AddRange(add);
            }
            Log($"queue grew to {_listQueue.Count} with the rest of {folder}");
        }
    }

    /// <summary>Gathers the album again when it ran out with Repeat on: plain, in
    /// its own order; shuffled, a fresh order.</summary>
    private static void Refill(string last)
    {
        // Called under Gate from NextFor with the song that just played. Takes the whole folder
        // again, so each song comes round once more; when shuffled, the finished song is moved off
        // the front.
        var songs = AppleMusic.SongsShown(_listFolder!);
        if (songs == null) return;
        if (_shuffle)
        {
            Shuffled(songs);
            if (songs.Count > 1) NotFirst(songs, last);   // never the song that just finished
        }
        _listQueue = songs;
        // RemoveRange drops the oldest entries, so previous can still step back through the newest
        // 1000.
        if (_history.Count > 1000) _history.RemoveRange(0, _history.Count - 1000);   // a cap on a listening that never ends
    }

    /// <summary>
    /// Swaps the first and last songs when the first is the one just played, so a refilled shuffle
    /// does not repeat a song back to back. Example: [X, Y, Z] after X gives [Z, Y, X]. A list of
    /// one song or none is left as it is.
    /// </summary>
    internal static void NotFirst(List<string> songs, string last)
    {
        if (songs.Count > 1 && System.String.Equals(songs[0], last, System.StringComparison.OrdinalIgnoreCase))
        {
            (songs[0], songs[^1]) = (songs[^1], songs[0]);
        }
    }

    /// <summary>
    /// Fisher–Yates shuffle in place: each position from the end swaps with a random one at or
    /// before it, so each order is equally likely. Example, four songs: i runs 3, 2, 1, with j
    /// drawn from 0..3, 0..2 and 0..1.
    /// </summary>
    private static void Shuffled(System.Collections.Generic.List<string> songs)
    {
        for (int i = songs.Count - 1; i > 0; i--)
        {
            int j = System.Random.Shared.Next(i + 1);
            (songs[i], songs[j]) = (songs[j], songs[i]);
        }
    }

    /// <summary>Queues a song to play as soon as the current one ends. Returns the
    /// line to say, or null when nothing is playing.</summary>
    public static string? PlayAfterCurrent(string path)
    {
        // The song is looked up before taking Gate, since that can throw. Returns null when
        // nothing is playing or the list has ended. The song goes to the front of Up next once,
        // becomes the page's queued song, and a requeue is posted with the current generation so
        // the page replaces whatever it held.
        string id;
        string name;
        try { id = AppleMusic.CatalogIdForPlaying(path); name = AppleMusic.SpokenName(path) ?? System.IO.Path.GetFileName(path); }
        catch (AppleMusicException ex) { return ex.Message; }
        int gen;
        lock (Gate)
        {
            if (_currentPath.Length == 0 || _ended) return null;
            _upNext.RemoveAll(p => System.String.Equals(p, path, System.StringComparison.OrdinalIgnoreCase));
            _upNext.Insert(0, path);
            // What was queued moves back one place behind the chosen song.
            if (_queuedPath != null && _queuedId != id)
            {
                _displacedPath = _queuedPath;
                _displacedId = _queuedId;
            }
            _queuedPath = path;
            _queuedId = id;
            _queuedName = name;
            gen = _generation;
        }
        Log("play next " + id);
        // Not awaited; the page drops a requeue whose gen no longer matches, and holds one that
        // arrives while the song is still loading.
        OnUi(() => { _ = CallAsync("requeue", id, gen); });
        return name + " plays next";
    }

    /// <summary>Plays the given songs as one list, in order or shuffled. False when
    /// there are none or the first can't be played.</summary>
    public static bool PlayList(System.Collections.Generic.List<string> songs, string? folder, bool shuffle, int volumePercent = -1)
    {
        // Copied so that shuffling does not reorder the caller's list. The first song plays and
        // the rest become the list queue directly, with the folder recorded for refills and
        // growth.
        var list = songs.ToList();
        if (list.Count == 0) return false;
        if (shuffle) Shuffled(list);
        var first = list[0];
        string id, name;
        try { id = AppleMusic.CatalogIdForPlaying(first); name = AppleMusic.SpokenName(first) ?? System.IO.Path.GetFileName(first); }
        catch (AppleMusicException ex) { Say?.Invoke("applemusic.failed", ex.Message); return false; }
        lock (Gate)
        {
            _upNext.RemoveAll(p => System.String.Equals(p, first, System.StringComparison.OrdinalIgnoreCase));
            _anchor = first;
            _history.Clear(); _history.Add(first);
            _listFolder = folder;
            _listQueue = [.. list.Skip(1)];
        }
        // Back keeps Start from rebuilding the queue from the folder, as a Chosen start would, and
        // overwriting the list just set.
        Start(first, id, name, volumePercent, 0, retried: false, StartKind.Back);
        return true;
    }

    /// <summary>Play next on a whole album or playlist: its songs are queued as
    /// one, in order, after what is playing now. False when nothing is playing
    /// or the first song can't be looked up.</summary>
    public static bool PlayListAfterCurrent(System.Collections.Generic.List<string> songs)
    {
        // An empty list counts as done. All songs go in front of Up next in their own order,
        // earlier copies removed, but only the first is sent to the page; the rest follow as each
        // becomes current and NextFor is asked again.
        if (songs.Count == 0) return true;
        string id, name;
        try { id = AppleMusic.CatalogIdForPlaying(songs[0]); name = AppleMusic.SpokenName(songs[0]) ?? System.IO.Path.GetFileName(songs[0]); }
        catch (AppleMusicException) { return false; }
        int gen;
        lock (Gate)
        {
            if (_currentPath.Length == 0 || _ended) return false;
            // Removes earlier copies of any of these songs so none appears twice in Up next.
            _upNext.RemoveAll(p => songs.Contains(p, System.StringComparer.OrdinalIgnoreCase));
            _upNext.InsertRange(0, songs);
            if (_queuedPath != null && _queuedId != id)
            {
                _displacedPath = _queuedPath;
                _displacedId = _queuedId;
            }
            _queuedPath = songs[0];
            _queuedId = id;
            _queuedName = name;
            gen = _generation;
        }
        Log("play next, " + songs.Count + " songs");
        OnUi(() => { _ = CallAsync("requeue", id, gen); });
        return true;
    }

    /// <summary>Turns over to the next song at once. Returns its name, a line for
    /// the screen reader, or empty when a station or autoplay carries on.</summary>
    public static string? SkipToNext()
    {
        // Asks NextFor what follows the current song. With nothing, a station fetches more and
        // autoplay asks the catalogue, each finishing on its own, and an empty string tells the
        // caller a line will be said later. Otherwise the next song starts as played on.
        string path;
        lock (Gate) { path = _currentPath; }
        if (path.Length == 0) return "Nothing is playing";
        var (next, id, name) = NextFor(path);
        if (next == null || id == null)
        {
            string place = ListPlace(path);
            if (AppleMusic.InStation(place)) { PlayNextFromStation(place); return ""; }
            if (!AppleMusic.Autoplay) return "That's the last song in the list";
            PlayAutoplay(path, fromSkip: true);
            return "";
        }
        Start(next, id, name ?? next, -1, 0, retried: false, StartKind.PlayedOn);
        // Set after Start, which raised the generation synchronously, so an unavailable song
        // reached by skipping is skipped over rather than failing.
        Volatile.Write(ref _autoGen, Volatile.Read(ref _generation));
        return name ?? next;
    }

    /// <summary>Turns back one song and starts it. Returns its name, or a line for
    /// the screen reader when there is no previous song.</summary>
    public static string? SkipToPrevious()
    {
        // Three cases under Gate: a song playing away from the anchor, such as a Play next, goes
        // back to the anchor; a list with history steps back one played song and puts the current
        // one at the front of the queue again; a shuffled list without history has no previous.
        // Example: history [A, B, C], C playing and anchored: B starts, history becomes [A, B],
        // and the queue starts with C.
        string current, anchor;
        string? target = null;
        StartKind how = StartKind.Chosen;
        lock (Gate)
        {
            current = _currentPath;
            anchor = _anchor ?? _currentPath;
            if (current.Length == 0) return "Nothing is playing";
            // Back to the song the list is at, or through what was actually played.
            if (!System.String.Equals(current, anchor, System.StringComparison.OrdinalIgnoreCase))
            { target = anchor; how = StartKind.Back; }
            else if (_listQueue != null && _history.Count >= 2 && System.String.Equals(_history[^1], current, System.StringComparison.OrdinalIgnoreCase))
            {
                target = _history[^2];
                _history.RemoveAt(_history.Count - 1);
                _listQueue.Insert(0, current);   // it comes up next again
                _anchor = target;
                // Back keeps Start from rebuilding the queue that was just adjusted here.
                how = StartKind.Back;
            }
            else if (_shuffle && _listQueue != null)
                return "That's the first song played";
        }
        // Catalogue lookup outside Gate, for a song with no list or when history has nothing to go
        // back to.
        if (target == null) target = AppleMusic.PreviousSongBefore(anchor);
        if (target == null) return "That's the first song in the list";
        try
        {
            string id = AppleMusic.CatalogIdForPlaying(target);
            string name = AppleMusic.SpokenName(target) ?? System.IO.Path.GetFileName(target);
            Start(target, id, name, -1, 0, retried: false, how);
            return name;
        }
        catch (AppleMusicException ex) { return ex.Message; }
    }

    /// <summary>Shuffles the rest of the album, or puts it back in its own order;
    /// the song playing carries on. Returns what was decided.</summary>
    public static string ToggleShuffle()
    {
        // Flips shuffle under Gate and reorders only the list queue; Up next keeps its order.
        // Turning it off rebuilds the rest of the folder after the anchor. Example: listing [A, B,
        // C, D], anchor B: queue [C, D]; an anchor missing from the listing gives index -1 and so
        // the whole folder. Requeue then gives the page the new next song.
        bool on;
        lock (Gate)
        {
            _shuffle = on = !_shuffle;
            if (_listQueue != null && _listFolder != null)
            {
                if (on) Shuffled(_listQueue);
                else
                {
                    // The rest of the album, back in its order, after what is playing.
                    var all = AppleMusic.SongsShown(_listFolder);
                    int at = all?.FindIndex(p => System.String.Equals(p, _anchor, System.StringComparison.OrdinalIgnoreCase)) ?? -1;
                    if (all != null) _listQueue = [.. all.Skip(at + 1)];
                }
            }
        }
        Requeue();
        return on ? "Shuffle on" : "Shuffle off";
    }

    /// <summary>Advances one step in Off, All and One.</summary>
    public static string CycleRepeat()
    {
        RepeatMode mode;
        // Off goes to All, All to One, and One back to Off; Requeue then clears the page's next
        // song for One, or queues one again on leaving it.
        lock (Gate) { mode = _repeat = _repeat == RepeatMode.Off ? RepeatMode.All : _repeat == RepeatMode.All ? RepeatMode.One : RepeatMode.Off; }
        Requeue();
        return RepeatWords(mode);
    }

    public static string RepeatWords(RepeatMode mode) => mode switch
    {
        RepeatMode.All => "Repeat all",
        RepeatMode.One => "Repeat this song",
        _ => "Repeat off",
    };

    /// <summary>Queues on the page what now comes after the song playing, after a
    /// setting or the queue changed. Nothing is stopped to do it.</summary>
    private static void Requeue()
    {
        // Recomputes the next song and swaps it in when it differs from the queued one. Gate is
        // released around NextFor, so the generation taken first is checked again and a song that
        // changed meanwhile is left alone. Equal ids, both null included, mean nothing needs
        // sending. The old queued song is kept as displaced, and the page gets requeue, or
        // clearnext when nothing follows.
        string? id, path, next, name;
        int gen;
        lock (Gate)
        {
            if (_currentPath.Length == 0 || _ended) return;
            path = _currentPath; gen = _generation;
        }
        // Outside the lock: NextFor takes it itself.
        if (Repeat != RepeatMode.One)
            (next, id, name) = NextFor(path);
        else (next, id, name) = (null, null, null);
        lock (Gate)
        {
            if (gen != _generation || id == _queuedId) return;
            if (_queuedPath != null)
            {
                _displacedPath = _queuedPath;
                _displacedId = _queuedId;
            }
            _queuedPath = next;
            _queuedId = id;
            _queuedName = name;
        }
        Log("requeue " + (id ?? "nothing"));
        OnUi(() => { _ = CallAsync(id != null ? "requeue" : "clearnext", id, gen); });
    }

    /// <summary>
    /// One row of the Up next view; Chosen marks songs picked with Play next, as against the rest
    /// of the list.
    /// </summary>
    public readonly record struct UpNextSong(string Path, string Name, bool Chosen);

    /// <summary>Everything not yet played, in the order it will play in: songs
    /// that were chosen to play next, then the rest of the album or playlist.</summary>
    public static System.Collections.Generic.List<UpNextSong> UpNext()
    {
        // Both parts are copied under Gate and their names looked up outside it. Without a list,
        // up to 200 songs ahead of the anchor in a station or the catalogue are listed instead.
        System.Collections.Generic.List<string> chosen, rest;
        lock (Gate)
        {
            if (_currentPath.Length == 0 || _ended)
                return [];
            chosen = [.. _upNext];
            rest = _listQueue != null ? [.. _listQueue] : StationAhead(_anchor ?? _currentPath);
        }
        return [.. chosen.Select(p => new UpNextSong(p, NameOf(p), true)),
                .. rest.Select(p => new UpNextSong(p, NameOf(p), false))];
    }

    private static string NameOf(string path) => AppleMusic.SpokenName(path) ?? System.IO.Path.GetFileName(path);

    /// <summary>
    /// Walks the catalogue's next-song chain from a song, stopping at its end or after 200 songs,
    /// so an endless chain still finishes.
    /// </summary>
    private static System.Collections.Generic.List<string> StationAhead(string from)
    {
        var ahead = new System.Collections.Generic.List<string>();
        for (var next = AppleMusic.NextSongAfter(from); next != null && ahead.Count < 200; next = AppleMusic.NextSongAfter(next))
            ahead.Add(next);
        return ahead;
    }

    /// <summary>
    /// Up next followed by the list queue, each song marked by where it came from; callers hold
    /// Gate. With no list, the songs ahead are worked out and stored as the list queue, so the
    /// indexes a screen shows stay put between edits; from then on NextFor takes from that list
    /// rather than the catalogue.
    /// </summary>
    private static System.Collections.Generic.List<(string Path, bool Chosen)> Combined()
    {
        var all = _upNext.Select(p => (p, true)).ToList();
        _listQueue ??= StationAhead(_anchor ?? _currentPath);   // a station's songs, worked out ahead
        all.AddRange(_listQueue.Select(p => (p, false)));
        return all;
    }

    /// <summary>
    /// Splits an edited combined list back: the first chosenCount entries become Up next and the
    /// rest the list queue, whatever their earlier origin.
    /// </summary>
    private static void PutBack(System.Collections.Generic.List<(string Path, bool Chosen)> all, int chosenCount)
    {
        _upNext.Clear();
        _upNext.AddRange(all.Take(chosenCount).Select(s => s.Path));
        _listQueue = [.. all.Skip(chosenCount).Select(s => s.Path)];
    }

    /// <summary>
    /// Checks that the index is in range and still names the song the screen showed, so an
    /// out-of-date screen cannot edit the wrong song.
    /// </summary>
    private static bool Still(System.Collections.Generic.List<(string Path, bool Chosen)> all, int index, string expected) =>
        index is >= 0 && index < all.Count && System.String.Equals(all[index].Path, expected, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Moves a song within Up next. Returns the song's new place, or -1.</summary>
    public static int MoveUpNext(int index, int delta, string expected)
    {
        // Swaps the song with the one delta places away and keeps the count of chosen songs, so a
        // move across the boundary changes which part each song belongs to. Example: Up next [A],
        // list [B, C]; moving index 0 by +1 gives [B, A, C], so Up next becomes [B] and the list
        // [A, C].
        lock (Gate)
        {
            if (_currentPath.Length == 0 || _ended) return -1;
            var all = Combined();
            int to = index + delta;
            if (!Still(all, index, expected) || to < 0 || to >= all.Count) return -1;
            (all[index], all[to]) = (all[to], all[index]);
            PutBack(all, _upNext.Count);
        }
        Requeue();
        return index + delta;
    }

    /// <summary>Takes a song out of Up next. False when the screen was out of date.</summary>
    public static bool RemoveUpNext(int index, string expected)
    {
        lock (Gate)
        {
            if (_currentPath.Length == 0 || _ended) return false;
            var all = Combined();
            if (!Still(all, index, expected)) return false;
            // One fewer chosen song when the removed one came from Up next, so the split point
            // stays between the two parts.
            int chosen = _upNext.Count - (all[index].Chosen ? 1 : 0);
            all.RemoveAt(index);
            PutBack(all, chosen);
        }
        Requeue();
        return true;
    }

    /// <summary>Empties Up next: nothing follows the song playing.</summary>
    public static void ClearUpNext()
    {
        // An empty list rather than null, and no folder: NextFor then finds nothing, neither
        // refilling nor falling back to the catalogue, and Requeue clears the page's next song.
        lock (Gate)
        {
            if (_currentPath.Length == 0 || _ended) return;
            _upNext.Clear();
            _listQueue = [];
            _listFolder = null;
        }
        Requeue();
    }

    /// <summary>Plays a song in Up next at once, dropping the songs before it.
    /// Returns its name, empty when a line was said, or null when the screen
    /// was out of date.</summary>
    public static string? PlayUpNext(int index, string expected)
    {
        // The id is looked up first, so a song that cannot be played is said and nothing changes.
        // Everything up to and including the song is dropped, and chosen songs among them come off
        // Up next's count. Example: Up next [A, B], list [C, D, E], index 3 (D): Up next [], list
        // [E], anchor D. Start runs as Back so the queue is not rebuilt.
        string id;
        try { id = AppleMusic.CatalogIdForPlaying(expected); }
        catch (AppleMusicException ex) { Say?.Invoke("applemusic.failed", ex.Message); return ""; }
        string path;
        lock (Gate)
        {
            if (_currentPath.Length == 0 || _ended) { Say?.Invoke("applemusic.upnext", "Nothing is playing"); return ""; }
            var all = Combined();
            if (!Still(all, index, expected)) return null;
            path = all[index].Path;
            bool wasChosen = all[index].Chosen;
            int chosen = all.Take(index + 1).Count(s => s.Chosen);
            all.RemoveRange(0, index + 1);
            PutBack(all, _upNext.Count - chosen);
            // A chosen song also leaves the list order if it is there, so it does not play twice.
            if (wasChosen)
            {
                int a = _listQueue?.FindIndex(p => System.String.Equals(p, path, System.StringComparison.OrdinalIgnoreCase)) ?? -1;
                if (a >= 0) _listQueue!.RemoveAt(a);
            }
            else
            {
                _anchor = path;                  // next and previous are measured from it, as for a skip
                _history.Add(path);              // previous goes back through it, as with every skip
            }
        }
        string name = NameOf(path);
        Start(path, id, name, -1, 0, retried: false, StartKind.Back);
        // Marked like a skip, so an unavailable song here is skipped over.
        Volatile.Write(ref _autoGen, Volatile.Read(ref _generation));
        return name;
    }

    /// <summary>Waits for the page to say the song began, and starts it once more
    /// if it did not; a second silence is a failure.</summary>
    private static async void WatchStart(int generation, string path, string catalogId, string name, bool retried)
    {
        // Started on the UI thread from Start. After StartWatchMs it does nothing if the
        // generation moved on, the song was reported playing or was put in paused, or the page has
        // moved to another song under the same generation. A first silence resets the browser and
        // starts the song once more with retried set; a second one is a failure.
        try
        {
            await Task.Delay(StartWatchMs).ConfigureAwait(true);
            if (Volatile.Read(ref _generation) != generation || Volatile.Read(ref _startedGen) == generation) return;
            // The page can advance by itself without a new generation; then the current path
            // differs and this watch is over.
            lock (Gate) { if (!System.String.Equals(_currentPath, path, System.StringComparison.OrdinalIgnoreCase)) return; }
            Log($"no sound from #{generation} after {StartWatchMs}ms" + (retried ? ", giving up" : ", starting again"));
            if (retried) Fail(generation, path, "Apple Music didn't start the song. Press Enter on it to try again.");
            else { Reset(); Start(path, catalogId, name, -1, 0, retried: true, StartKind.Restarted); }
        }
        catch (Exception ex) { Log("watch: " + ex.Message); }
    }

    /// <summary>Toggles pause and returns what to say.</summary>
    public static string? TogglePlayPause()
    {
        // Flips the requested state rather than the page's, so repeated presses alternate even
        // before the page answers, and _playing is set to match at once. A pause marks the song as
        // begun, so WatchStart does not restart a song paused before it made sound. The page holds
        // a pause or resume that arrives while it is still loading the song.
        bool pausing;
        int gen;
        string name;
        lock (Gate)
        {
            // Not the page's own state: what was asked for last is what the
            // next press answers to.
            pausing = _wantPlaying;
            _wantPlaying = !pausing;
            _playing = !pausing;
            _toggledAt = Environment.TickCount64;
            name = _currentName;
            gen = _generation;
        }
        if (pausing) Volatile.Write(ref _startedGen, gen);
        OnUi(() => { _ = CallAsync(pausing ? "pause" : "resume", null, gen); });
        return pausing ? "Paused" : "Playing " + name;
    }

    /// <summary>Stops and empties the queue. Returns what to say.</summary>
    public static string Stop()
    {
        // Clears the song, queue, Up next and history and raises the generation, so replies for
        // the stopped song are ignored; the browser is closed later if nothing plays.
        lock (Gate)
        {
            _currentPath = "";
            _currentName = "";
            _playing = false;
            _wantPlaying = false;
            _generation++;
            _queuedPath = null;
            _queuedId = null;
            _displacedPath = null;
            _displacedId = null;
            _upNext.Clear();
            _anchor = null; _listQueue = null; _listFolder = null;
            _history.Clear();
        }
        OnUi(() => { _ = CallAsync("stop"); });
        CloseWhenIdle();
        return "Stopped";
    }

    /// <summary>The sign-in changed: the queue ends, and the browser is made again
    /// with the new sign-in when the next song is played.</summary>
    public static void SignInChanged()
    {
        // Clears the same state as Stop. The browser is reset on the UI thread when one exists or
        // is being made, since the tokens are read only when it starts up.
        lock (Gate)
        {
            _currentPath = "";
            _currentName = "";
            _playing = false;
            _wantPlaying = false;
            _generation++;
            _queuedPath = null;
            _queuedId = null; _queuedName = null;
            _displacedPath = null;
            _displacedId = null;
            _upNext.Clear();
            _anchor = null; _listQueue = null; _listFolder = null;
            _history.Clear();
        }
        Log("sign-in changed");
        OnUi(() =>
        {
            try { if (_ready != null || _controller != null) Reset(); }
            catch (Exception ex) { Log("sign-in changed: " + ex.Message); }
        });
    }

    /// <summary>Sends the chosen output device's name down to the page, or the
    /// system default for "Default device" (empty). Nothing is sent when it
    /// has not changed.</summary>
    public static void SetOutputDevice(string? name)
    {
        // Null is treated as the default device. The name is compared before sending, and the page
        // finds the device by its label.
        name ??= "";
        lock (Gate) { if (_deviceName == name) return; _deviceName = name; }
        Log("device " + (name.Length > 0 ? name : "default"));
        OnUi(() => { _ = CallAsync("device", name); });
    }

    /// <summary>Starts the browser as soon as the app opens, so the first song
    /// does not wait for it.</summary>
    public static void Warm()
    {
        // Does nothing before Apple Music is set up. EnsureReadyAsync starts the browser without
        // the start timeout; when nothing is playing, an idle close is scheduled so an unused
        // browser does not stay open.
        if (!AppleMusic.IsSetUp) return;
        OnUi(() =>
        {
            try
            {
                bool already = _ready != null;
                if (!already) Log("warming");
                _ = EnsureReadyAsync();
                // An unused browser is closed again after a while.
                if (!IsActive) CloseWhenIdle();
            }
            catch (Exception ex) { Log("warm: " + ex.Message); }
        });
    }

    /// <summary>Closes the browser once nothing has played for a while; the next
    /// song starts it again.</summary>
    private static void CloseWhenIdle()
    {
        // Takes a new ticket, then waits IdleCloseMs on the UI thread. The browser is reset only
        // if no later Start or CloseWhenIdle took a ticket, nothing is playing and a browser
        // exists, so a song starting during the wait cancels the close.
        int ticket = Interlocked.Increment(ref _idleTicket);
        OnUi(async () =>
        {
            try
            {
                await Task.Delay(IdleCloseMs).ConfigureAwait(true);
                if (ticket != Volatile.Read(ref _idleTicket) || IsActive || _ready == null) return;
                Log("closing the idle player");
                Reset();
            }
            catch (Exception ex) { Log("idle: " + ex.Message); }
        });
    }

    /// <summary>Jumps within the song now playing by a number of seconds. Returns what to say.</summary>
    public static string Seek(int deltaSeconds)
    {
        // Works from the last target while inside SeekSettleMs, else from the reported position,
        // so quick presses add up. The result is clamped at 0 and, once the length is known, at
        // one second before the end. Example: duration 200, position 198, +10 gives min(208, 199)
        // = 199. The position is written at once so readers see the new place.
        double target;
        lock (Gate)
        {
            if (_currentPath.Length == 0) return "Nothing is playing";
            double basePosition = _seekTarget >= 0 && Environment.TickCount64 - _seekAt < SeekSettleMs
                ? _seekTarget : _positionSeconds;
            target = Math.Max(0, basePosition + deltaSeconds);
            if (_durationSeconds > 0) target = Math.Min(target, Math.Max(0, _durationSeconds - 1));
            _seekTarget = target;
            _seekAt = Environment.TickCount64;
            _positionSeconds = target;
        }
        // Exchange: one dispatch lands whatever the newest target is, one seek at a time.
        if (Interlocked.Exchange(ref _seekQueued, 1) == 0)
        {
            OnUi(() =>
            {
                // Cleared before the target is read, so a seek made after this read posts a
                // dispatch of its own.
                Volatile.Write(ref _seekQueued, 0);
                double at;
                lock (Gate) { at = _seekTarget; }
                // Invariant formatting keeps a dot as the decimal mark for the page's parseFloat.
                if (at >= 0) _ = CallAsync("seekto", at.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            });
        }
        return AudioPlayer.SpokenTime(target);
    }

    /// <summary>Jumps back to the start of the song.</summary>
    public static string SeekToStart() => Seek(-(int.MaxValue / 2));

    /// <summary>Sets the volume, 0 to 1000 percent, and returns what to say.</summary>
    public static string? SetVolumePercent(int percent)
    {
        // Clamped to 0..1000. Crossing above 100 is announced with the gain factor AudioPlayer
        // works out; reaching 1000 from below says maximum and reaching 0 from above says minimum.
        // Example: 80 to 150 gives the boosted line.
        percent = Math.Clamp(percent, 0, 1000);
        int was;
        lock (Gate)
        {
            was = _volumePercent;
            _volumePercent = percent;
            // Only a level above 0 ends a mute, so setting 0 while muted keeps the level to go
            // back to.
            if (percent > 0) _unmutedPercent = -1;
        }
        OnUi(() => _ = CallAsync("volume", Gain(percent)));
        if (was <= 100 && percent > 100)
            return $"Volume {percent} percent, boosted {AudioPlayer.GainFor(percent):0.0} times";
        string kind = percent == 1000 && percent > was ? ", maximum" : percent == 0 && percent < was ? ", minimum" : "";
        return $"Volume {percent} percent{kind}";
    }

    /// <summary>Hands the rate, pitch, equaliser, limiter, silence shortening and
    /// fades down to the page's own worklet, serialised once: unchanged settings
    /// are not sent again.</summary>
    public static void SetEffects(Effects e)
    {
        // Property names are the keys the page merges into its own effect settings, so each has to
        // match the page's name. The serialised string is compared with the last one, stored for
        // Start to send before each play, and posted now.
        string json = JsonSerializer.Serialize(new
        {
            speed = e.Speed, pitch = e.Pitch, pitchTempo = e.PitchMovesTempo, eqOn = e.Equaliser, eq = e.Bands,
            limOn = e.Limiter, limWhole = e.LimiterWholeRange, limCeil = e.LimiterCeiling, limAttack = e.LimiterAttackSeconds, limRelease = e.LimiterReleaseSeconds,
            silOn = e.Silence, silThresh = e.SilenceThresholdDecibels, silMin = e.SilenceMinimumMilliseconds, silLeave = e.SilenceLeaveMilliseconds,
            silOut = e.SilenceFadeOutMilliseconds, silIn = e.SilenceFadeInMilliseconds, fadeIn = e.FadeInMilliseconds, fadeOut = e.FadeOutMilliseconds,
        });
        lock (Gate)
        {
            if (_effectsJson == json) return;
            _effectsJson = json;
        }
        OnUi(() => _ = CallAsync("effects", json));
    }

    /// <summary>
    /// Settings for the page's worklet and audio element; Bands holds the equaliser gains, which
    /// the page clamps to 24 either way.
    /// </summary>
    public sealed record Effects(double Speed, double Pitch, bool PitchMovesTempo, bool Equaliser, int[] Bands,
        bool Limiter, bool LimiterWholeRange, double LimiterCeiling, double LimiterAttackSeconds, double LimiterReleaseSeconds,
        bool Silence, int SilenceThresholdDecibels, int SilenceMinimumMilliseconds, int SilenceLeaveMilliseconds,
        int SilenceFadeOutMilliseconds, int SilenceFadeInMilliseconds, int FadeInMilliseconds, int FadeOutMilliseconds);

    /// <summary>
    /// Mute stores the current level and sets 0; unmute restores it. Example: at 60, mute stores 60
    /// and unmute gives 60 again. At 0, mute stores 1, so the next unmute gives 1 percent.
    /// </summary>
    public static string ToggleMute()
    {
        int target;
        lock (Gate)
        {
            if (_unmutedPercent >= 0) { target = _unmutedPercent; _unmutedPercent = -1; }
            else { _unmutedPercent = Math.Max(1, _volumePercent); target = 0; }
            _volumePercent = target;
        }
        OnUi(() => _ = CallAsync("volume", Gain(target)));
        return target == 0 ? "Muted" : $"Unmuted, volume {target} percent";
    }

    public static int VolumePercent { get { lock (Gate) { return _volumePercent; } } }
    /// <summary>
    /// Position and duration are read together under Gate, so they belong to the same song.
    /// </summary>
    public static (double Position, double Duration) Times
    {
        get { lock (Gate) { return (_positionSeconds, _durationSeconds); } }
    }

    /// <summary>The volume the next step up or down starts from (the level before a mute).</summary>
    public static int VolumeToStepFrom { get { lock (Gate) { return _unmutedPercent >= 0 ? _unmutedPercent : _volumePercent; } } }

    // Up to 1 is what MusicKit's own volume takes; the part above it is applied
    // by the page's worklet.
    private static string Gain(int percent) =>
        AudioPlayer.DirectGain(percent, VolumeCurve.Perceptual).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>What a screen reader should say about the queue: what is playing and where it is up to.</summary>
    public static string Describe()
    {
        // One snapshot under Gate; the wording is left to AppleMusicPlayState.
        string path, name; double position, duration; bool playing;
        lock (Gate)
        {
            path = _currentPath; name = _currentName; position = _positionSeconds; duration = _durationSeconds;
            playing = _playing || _wantPlaying;
        }
        return AppleMusicPlayState.DescribeNow(path, name, position, duration, playing);
    }

    private static double LengthOf(string path, double reported) => AppleMusicPlayState.LengthOf(path, reported);

    /// <summary>
    /// The position may be a seek target the page has not confirmed yet, since Seek writes it at
    /// once.
    /// </summary>
    public static string DescribeElapsed()
    {
        lock (Gate)
        {
            if (_currentPath.Length == 0) return "Nothing is playing";
            return AudioPlayer.SpokenTime(_positionSeconds) + " played";
        }
    }

    /// <summary>
    /// The length goes through LengthOf outside Gate when the page has not reported one; 0 or less
    /// reads as nothing playing.
    /// </summary>
    public static string DescribeRemaining()
    {
        string path; double position, duration;
        lock (Gate)
        {
            path = _currentPath; position = _positionSeconds; duration = _durationSeconds;
        }
        duration = LengthOf(path, duration);
        if (path.Length == 0 || duration <= 0) return "Nothing is playing";
        return AudioPlayer.SpokenTime(Math.Max(0, duration - position)) + " left";
    }

    public static string DescribeTotal()
    {
        string path;
        double duration;
        lock (Gate) { path = _currentPath; duration = _durationSeconds; }
        duration = LengthOf(path, duration);
        if (path.Length == 0 || duration <= 0) return "Nothing is playing";
        return AudioPlayer.SpokenTime(duration) + " in all";
    }

    /// <summary>
    /// Called when the page reports the song ended with nothing after it: plays
    /// it again for Repeat one, or what the list, a station or autoplay has next.
    /// </summary>
    private static void PlayNext()
    {
        // Runs after the page reports an end for the current generation, or after an unavailable
        // song is skipped. Repeat one restarts the same song only if it actually began, so a song
        // that never played does not loop. Otherwise NextFor decides; a station fetches more, an
        // empty result tries autoplay, and a found song starts as played on.
        string finished;
        lock (Gate) { finished = _currentPath; }
        if (finished.Length == 0) return;

        string? next, nextId, nextName;
        if (Repeat == RepeatMode.One && Volatile.Read(ref _startedGen) == Volatile.Read(ref _generation))
        {
            try { Start(finished, AppleMusic.CatalogIdForPlaying(finished), AppleMusic.SpokenName(finished) ?? System.IO.Path.GetFileName(finished), -1, 0, retried: false, StartKind.Restarted); }
            catch (AppleMusicException ex) { EndOfList(); Say?.Invoke("applemusic.failed", ex.Message); }
            return;
        }
        (next, nextId, nextName) = NextFor(finished);
        string place = ListPlace(finished);
        // A station has no end: more songs are asked for.
        if (next == null && AppleMusic.InStation(place)) { PlayNextFromStation(place); return; }
        if (next == null) { PlayAutoplay(finished); return; }

        StartPath(next);
    }

    /// <summary>Autoplay: at the end of a list, plays the first song the catalogue
    /// suggests after the one that finished. <paramref name="fromSkip"/> says the
    /// Next key asked: then nothing is stopped when no song is found.</summary>
    private static async void PlayAutoplay(string finished, bool fromSkip = false)
    {
        // The generation is taken first; any start or stop while the catalogue is asked makes the
        // answer unused. The first suggested song whose catalog id differs from the finished one
        // plays, with the list cleared so later songs follow from it. Any exception, a 30 second
        // timeout included, ends the list as if nothing were suggested. From a skip, the current
        // song keeps playing and only the last-song line is said.
        int mine = Volatile.Read(ref _generation);
        if (AppleMusic.Autoplay)
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                var rows = await AppleMusic.StartAutoplayAsync(finished, cts.Token).ConfigureAwait(true);
                if (Volatile.Read(ref _generation) != mine) return;        // a key while it worked is obeyed, not taken back
                foreach (var row in rows)
                    if (!row.IsFolder && !System.String.Equals(AppleMusic.CatalogIdOrNull(row.Path), AppleMusic.CatalogIdOrNull(finished), System.StringComparison.Ordinal))
                    {
                        lock (Gate) { _listQueue = null; _listFolder = null; _history.Clear(); }  // from this song now, not the album it started in
                        StartPath(row.Path);
                        return;
                    }
            }
            catch (Exception) { }                                          // offline, or no suggestions: the list ends as below
        }
        if (Volatile.Read(ref _generation) != mine) return;
        if (fromSkip) { Say?.Invoke("applemusic.endoflist", "That's the last song in the list"); return; }
        EndOfList();
        Say?.Invoke("applemusic.endoflist", "End of the list");
    }

    /// <summary>
    /// Clears song and queue state and sets _ended, without raising the generation and without
    /// sending a stop to the page, then schedules the idle close.
    /// </summary>
    private static void EndOfList()
    {
        lock (Gate)
        {
            _currentPath = ""; _currentName = "";
            _playing = false;
            _wantPlaying = false;
            _ended = true;
            _queuedPath = null;
            _queuedId = null;
            _displacedPath = null; _displacedId = null;
            _upNext.Clear();
            _anchor = null; _listQueue = null; _listFolder = null;
            _history.Clear();
        }
        CloseWhenIdle();
    }

    /// <summary>
    /// Asks the station's folder for more songs within 30 seconds, appends them to any list queue,
    /// and starts the first that is not a folder. A generation change while waiting discards the
    /// answer; an empty answer or any exception ends the list with a spoken line.
    /// </summary>
    private static async void PlayNextFromStation(string finished)
    {
        int mine = Volatile.Read(ref _generation);
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var more = await AppleMusic.MoreFromStationAsync(System.IO.Path.GetDirectoryName(finished)!, cts.Token).ConfigureAwait(true);
            if (Volatile.Read(ref _generation) != mine) return;            // a key while it worked is obeyed, not taken back
            // The list queue, when there is one, keeps the new songs, so Up next shows them and
            // later songs are taken from it.
            lock (Gate) { _listQueue?.AddRange(more.Where(r => !r.IsFolder).Select(r => r.Path)); }
            foreach (var row in more)
                if (!row.IsFolder) { StartPath(row.Path); return; }
            EndOfList(); Say?.Invoke("applemusic.endoflist", "The station has no more songs");
        }
        catch (Exception)
        {
            if (Volatile.Read(ref _generation) != mine) return;
            EndOfList(); Say?.Invoke("applemusic.endoflist", "The station has no more songs");
        }
    }

    /// <summary>Plays one song from its row. False when it can't be played; the
    /// failure is said.</summary>
    public static bool PlayRow(string path, int volumePercent = -1)
    {
        // Looks the song up and plays it as a chosen song; a lookup failure is spoken under the
        // applemusic.failed key.
        try
        {
            string id = AppleMusic.CatalogIdForPlaying(path);
            string name = AppleMusic.SpokenName(path) ?? System.IO.Path.GetFileName(path);
            Play(path, id, name, volumePercent);
            return true;
        }
        catch (AppleMusicException ex)
        {
            Say?.Invoke("applemusic.failed", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Starts a song the list, a station or autoplay went on to, and speaks its name. A lookup
    /// failure ends the list and says why.
    /// </summary>
    private static void StartPath(string path)
    {
        try
        {
            string id = AppleMusic.CatalogIdForPlaying(path);
            string name = AppleMusic.SpokenName(path) ?? System.IO.Path.GetFileName(path);
            Start(path, id, name, -1, 0, retried: false, StartKind.PlayedOn);
            // Marked as played on, so an unavailable one is skipped rather than failed.
            Volatile.Write(ref _autoGen, Volatile.Read(ref _generation));
            Say?.Invoke("audio.play", name);
        }
        catch (AppleMusicException ex)
        {
            EndOfList();
            Say?.Invoke("applemusic.failed", ex.Message);
        }
    }

    /// <summary>
    /// Post queues the action, so even a call made on the UI thread runs later, after the caller
    /// returns, in order with other posted actions.
    /// </summary>
    private static void OnUi(Action action)
    {
        var ui = _ui;
        if (ui == null) { action(); return; }       // not bound (not expected), run where we are
        ui.Post(_ => action(), null);
    }

    /// <summary>
    /// Returns the task of the browser already being made, or starts one.
    /// RunContinuationsAsynchronously keeps the message handler that completes it from running the
    /// waiters inline.
    /// </summary>
    private static Task<bool> EnsureReadyAsync()
    {
        if (_ready != null) return _ready.Task;
        _ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // not awaited: the page completes _ready when it is configured
        _ = StartHostAsync();
        return _ready.Task;
    }

    /// <summary>
    /// False after StartTimeoutMs, with the pending task left in _ready for the caller to reset. A
    /// failure set on the task is rethrown here as its AppleMusicException.
    /// </summary>
    private static async Task<bool> ReadyAsync()
    {
        var ready = EnsureReadyAsync();
        if (await Task.WhenAny(ready, Task.Delay(StartTimeoutMs)).ConfigureAwait(true) != ready) return false;
        return await ready.ConfigureAwait(true);
    }

    /// <summary>Closes the browser and wipes its profile once its process has exited.
    /// The next song makes a new one.</summary>
    private static void Reset()
    {
        // The process id and folder are captured before CloseBrowser zeroes the id. Completing the
        // old task with false ends any wait on it and lets StartHostAsync see that it was
        // replaced. The profile is deleted on a pool thread once the process has exited, after a
        // wait of at most 3 seconds.
        Log("reset");
        int pid = _browserProcessId;
        string? folder = _dataFolder;
        CloseBrowser();
        var ready = _ready;
        _ready = null;
        // A page that finishes loading after this is left unconfigured.
        _pendingConfig = null;
        ready?.TrySetResult(false);
        Task.Run(() =>
        {
            WaitForExit(pid);
            WipeFolder(folder);
        });
    }

    private static void WaitForExit(int pid)
    {
        // 0 means no browser was recorded. A process that is already gone throws, which is taken
        // as exited.
        if (pid <= 0) return;
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(pid);
            process.WaitForExit(3000);
        }
        catch (ArgumentException) { }             // already gone
        catch (InvalidOperationException) { }
    }

    /// <summary>A browser or page process died: the browser is made again and the
    /// song goes on from where it was, unless it keeps happening.</summary>
    private static void OnProcessFailed(CoreWebView2ProcessFailedKind kind)
    {
        // Only exits and an unresponsive renderer count; other failure kinds are only logged. On
        // the UI thread, a crash less than 60 seconds after the previous one adds to the count,
        // and the third fails the song. Otherwise the browser is reset and the song restarts from
        // its last position, paused if pause was asked for. Example: crashes at 0, 30 and 50
        // seconds count 1, 2, 3.
        Log("process failed: " + kind);
        bool fatal = kind is CoreWebView2ProcessFailedKind.BrowserProcessExited
            or CoreWebView2ProcessFailedKind.RenderProcessExited
            or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive
            or CoreWebView2ProcessFailedKind.FrameRenderProcessExited;
        if (!fatal) return;
        OnUi(() =>
        {
            string path, name;
            double position;
            bool wanted;
            int gen;
            lock (Gate)
            {
                path = _currentPath;
                name = _currentName;
                position = _positionSeconds;
                wanted = _wantPlaying;
                gen = _generation;
            }
            long now = Environment.TickCount64;
            // _crashes and _lastCrashAt are only touched here, on the UI thread.
            _crashes = now - _lastCrashAt < 60000 ? _crashes + 1 : 1;
            _lastCrashAt = now;
            Reset();
            if (path.Length == 0) return;
            if (_crashes > 2)
            {
                Fail(gen, path, "Apple Music's player keeps stopping. Press Enter on the song to try again.");
                return;
            }
            try { Start(path, AppleMusic.CatalogIdForPlaying(path), name, -1, position, retried: false, StartKind.Restarted, paused: !wanted); }
            catch (AppleMusicException ex) { Fail(gen, path, ex.Message); }
        });
    }

    /// <summary>Closes the browser when the app quits, and wipes its profile.</summary>
    public static void Shutdown()
    {
        // Does nothing when no browser was ever made. Raises the generation so late messages are
        // ignored, then closes the browser, waits up to 3 seconds for it to exit, and deletes the
        // profile on the calling thread.
        if (_controller == null && _dataFolder == null) return;
        lock (Gate)
        {
            _currentPath = "";
            _playing = false;
            _generation++;
        }
        int pid = _browserProcessId;
        CloseBrowser();
        WaitForExit(pid);
        Wipe();
    }

    /// <summary>
    /// The fields are cleared before closing, so code running during Close finds no controller.
    /// Errors from closing or disposing are ignored.
    /// </summary>
    private static void CloseBrowser()
    {
        var controller = _controller;
        var host = _host;
        _controller = null;
        _host = null;      // a new browser is made with a new window again
        _browserProcessId = 0;
        try { controller?.Close(); } catch { }
        try { host?.Dispose(); } catch { }
    }

    private static async Task StartHostAsync()
    {
        // Builds the browser for the _ready task it captures; after each await, a different _ready
        // means Reset ran, and the half-made browser and window are disposed. The window sits far
        // off screen. The page is written into the throwaway profile, served under Apple's host,
        // and configured with the developer and user tokens once navigation succeeds; its ready
        // message then completes the task. Failures complete it with an AppleMusicException.
        var ready = _ready;
        _host = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.Manual,
            Location = new System.Drawing.Point(-4000, -4000),
            Size = new System.Drawing.Size(320, 240),
        };
        // Reading Handle creates the window handle the controller is attached to.
        nint handle = _host.Handle;
        string folder = NewThrowawayProfile();
        try
        {
            // Lets the page start playback without a user gesture, since nothing is ever clicked
            // in it.
            var options = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required", null, null, false, null);
            var host = _host;
            var environment = await CoreWebView2Environment.CreateAsync(null, folder, options).ConfigureAwait(true);
            // Reset while starting: a window it no longer holds is disposed here.
            if (!ReferenceEquals(_ready, ready)) { if (!ReferenceEquals(_host, host)) host.Dispose(); return; }
            var controller = await environment.CreateCoreWebView2ControllerAsync(handle).ConfigureAwait(true);
            if (!ReferenceEquals(_ready, ready))
            {
                try { controller.Close(); } catch { }
                if (!ReferenceEquals(_host, host)) host.Dispose();
                return;
            }
            _controller = controller;
            // Fills the off-screen form.
            _controller.Bounds = new System.Drawing.Rectangle(0, 0, 320, 240);
            _controller.IsVisible = true;
            var core = _controller.CoreWebView2;
            // Recorded so Reset and Shutdown can wait for this process before deleting the
            // profile.
            _browserProcessId = (int)core.BrowserProcessId;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // Page messages go to OnWebMessage, which also checks that they come from this
            // browser.
            core.WebMessageReceived += OnWebMessage;
            core.ProcessFailed += (_, e) => OnProcessFailed(e.ProcessFailedKind);
            // Each runtime permission request from the page is denied here; the microphone is
            // granted separately, on the profile.
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;

            // The microphone permission lets the page see output devices by name;
            // the page itself never opens a microphone.
            try { await core.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Microphone, "https://music.apple.com", CoreWebView2PermissionState.Allow).ConfigureAwait(true); }
            catch (Exception ex) { Log("no device choice: " + ex.Message); }

            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(System.IO.Path.Combine(folder, PageName), PlayerHtml, new System.Text.UTF8Encoding(false));
            // Requests to the host are answered from the profile folder, so the address navigated
            // to below resolves to the file just written.
            core.SetVirtualHostNameToFolderMapping(PageHost, folder, CoreWebView2HostResourceAccessKind.Allow);

            // The token fetch cannot be cancelled; a Reset during it is noticed on the next line.
            string developerToken = await AppleMusic.DeveloperTokenAsync(CancellationToken.None).ConfigureAwait(true);
            if (!ReferenceEquals(_ready, ready)) return;     // stopped while loading
            string userToken = AppleMusic.UserToken;
            // Both tokens are read only here, at start-up, so a sign-in change needs a new
            // browser.
            _pendingConfig = JsonSerializer.Serialize(new { developerToken, userToken });
            core.NavigationCompleted += (_, e) =>
            {
                Log("page loaded " + e.IsSuccess);
                if (!e.IsSuccess)
                {
                    ready?.TrySetException(new AppleMusicException("Apple Music's player couldn't load.", false));
                    return;
                }
                // _pendingConfig is read when the event fires, so a load finishing after Reset
                // cleared it configures nothing.
                if (_pendingConfig != null) _ = core.ExecuteScriptAsync("window.amConfigure(" + _pendingConfig + ")");
            };
            core.Navigate("https://music.apple.com/" + PageName);
        }
        catch (AppleMusicException ex) { ready?.TrySetException(ex); }
        catch (WebView2RuntimeNotFoundException) { ready?.TrySetException(new AppleMusicException("Songs can't play because Microsoft WebView2 isn't installed. Go back into Apple Music to install it.", false)); }
        catch (Exception ex) { ready?.TrySetException(new AppleMusicException("Apple Music's player couldn't start: " + ex.Message, false)); }
    }

    private static string NewThrowawayProfile()
    {
        // Each folder under the shared temp root is deleted first, skipping any still locked; then
        // a new folder named by a fresh GUID is made and recorded in _dataFolder for Wipe.
        string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ExplorerNative-AppleMusic");
        try
        {
            // A previous run's own folders, in case it did not get to clean itself up.
            if (System.IO.Directory.Exists(root))
                foreach (string dir in System.IO.Directory.GetDirectories(root))
                {
                    try { System.IO.Directory.Delete(dir, recursive: true); }
                    catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { }
                }
        }
        catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { }
        string folder = System.IO.Path.Combine(root, Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(folder);
        _dataFolder = folder;
        // The exit handler wipes whichever folder _dataFolder names when the process exits.
        if (!_wipeOnExit) { _wipeOnExit = true; AppDomain.CurrentDomain.ProcessExit += (_, _) => Wipe(); }
        return folder;
    }

    /// <summary>The profile folder, removed. Best effort: files the browser still
    /// holds are left for the next launch.</summary>
    private static void Wipe() => WipeFolder(_dataFolder);

    /// <summary>Deletes a browser profile folder. Best effort: one still in use is
    /// left for the next launch to clean up.</summary>
    private static void WipeFolder(string? folder)
    {
        // Null means there is no profile to delete.
        if (folder == null) return;
        try { if (System.IO.Directory.Exists(folder)) System.IO.Directory.Delete(folder, recursive: true); }
        catch (System.IO.IOException) { }      // the browser is still closing: the next launch picks it up
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Sends one command as JSON to the page's amCommand. Nothing is sent until the browser is
    /// ready and a controller exists, so earlier commands are dropped, and Start therefore sends
    /// effects, volume and device after readiness. Field names match what the page reads: command,
    /// arg, gen, next, at and paused. Failures from a closing browser are only logged.
    /// </summary>
    private static async Task CallAsync(string command, string? arg = null, int generation = 0, string? next = null, double at = 0, bool paused = false)
    {
        if (_ready == null || !_ready.Task.IsCompletedSuccessfully) return;
        var core = _controller?.CoreWebView2;
        if (core == null) return;
        string payload = JsonSerializer.Serialize(new { command, arg, gen = generation, next, at, paused });
        Log($"send {command} {arg}" + (next != null ? $" then {next}" : "") + (at > 0 ? $" at {at}" : ""));
        try { await core.ExecuteScriptAsync("window.amCommand(" + payload + ")").ConfigureAwait(true); }
        catch (Exception ex) when (ex is InvalidOperationException or COMException) { Log("send failed: " + ex.Message); }
    }

    /// <summary>
    /// Handles the page's JSON messages, which WebView2 raises on the thread the controller was
    /// made on. Messages from a replaced browser, unreadable text and malformed JSON are ignored. A
    /// missing or non-integer gen reads as 0.
    /// </summary>
    private static void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Only the page this browser was made for.
        if (!ReferenceEquals(sender, _controller?.CoreWebView2)) return;
        string json;
        try { json = e.TryGetWebMessageAsString(); }
        catch { return; }
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string kind = root.TryGetProperty("kind", out var kindValue) ? kindValue.GetString() ?? "" : "";
            int gen = root.TryGetProperty("gen", out var genValue) && genValue.TryGetInt32(out int g) ? g : 0;
            switch (kind)
            {
                case "ready":
                    Log("ready " + json);
                    // Completes start-up; the code waiting in ReadyAsync carries on.
                    _ready?.TrySetResult(true);
                    break;
                case "state":
                    lock (Gate)
                    {
                        // A state tagged with another generation belongs to an earlier song; gen 0
                        // is taken as current. The break leaves the switch once the lock is
                        // released.
                        if (gen != 0 && gen != _generation) break;
                        _playing = root.TryGetProperty("playing", out var p) && p.ValueKind == JsonValueKind.True;
                        // The first playing report marks the song as begun, which stops WatchStart
                        // and lets Repeat one restart it, and ends a run of skips.
                        if (_playing && gen != 0) { _startedGen = gen; _skips = 0; }
                        // What the page says of its own state, once what was asked for is not on its way.
                        if (gen != 0 && root.TryGetProperty("state", out var ps) && ps.TryGetInt32(out int state)
                            && AppleMusicPlayState.WishFromPage(state, _startedGen == gen, Environment.TickCount64 - _toggledAt) is { } want)
                            _wantPlaying = want;
                        // During the seek settle window the page's older position would undo the
                        // target just set, so it is not taken.
                        if (!(_seekTarget >= 0 && Environment.TickCount64 - _seekAt < SeekSettleMs)
                            && root.TryGetProperty("position", out var pos) && pos.TryGetDouble(out double position))
                            _positionSeconds = position;
                        // Only a positive duration is taken; 0 keeps the last one.
                        if (root.TryGetProperty("duration", out var dur) && dur.TryGetDouble(out double duration) && duration > 0)
                            _durationSeconds = duration;
                    }
                    // LogPath is checked first so the line is not built for nothing on a message
                    // that comes about once a second.
                    if (LogPath != null) Log("state " + json);   // only when wanted: this comes every second
                    break;
                case "ended":
                    Log("ended #" + gen);
                    if (gen != Volatile.Read(ref _generation)) break;       // or a newer song already started
                    PlayNext();
                    break;
                case "advanced":
                    // A missing id reads as empty.
                    OnAdvanced(gen, root.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "");
                    break;
                case "log":
                    Log("page: " + (root.TryGetProperty("message", out var lm) ? lm.GetString() : null));
                    break;
                case "error":
                    string message = root.TryGetProperty("message", out var msg) ? msg.GetString() ?? "" : "";
                    string code = root.TryGetProperty("code", out var codeValue) ? codeValue.GetString() ?? "" : "";
                    Log($"error #{gen} {code} {message}");
                    // An error before ready fails the start-up rather than a song.
                    if (_ready != null && !_ready.Task.IsCompleted)
                    {
                        _ready.TrySetException(new AppleMusicException(message.Length > 0 ? "Apple Music's player couldn't start: " + message : "Apple Music's player couldn't start.", false));
                        break;
                    }
                    string current, name;
                    lock (Gate) { current = _currentPath; name = _currentName; }
                    // An error with nothing loaded is no song's failure.
                    if (!AppleMusicPlayState.ErrorMatters(current)) { Log("error with nothing loaded ignored"); break; }
                    // Untagged errors are charged to the current generation.
                    int generation = gen == 0 ? Volatile.Read(ref _generation) : gen;
                    string said = Sentence(code, message);
                    // Only an unavailable song for the current generation is skipped, and only
                    // while _skips is below MostSkips; other errors, and the one after ten skips
                    // in a row, fall through to Fail.
                    if (generation == Volatile.Read(ref _generation)
                        && said == Unavailable && _skips < MostSkips && current.Length > 0)
                    {
                        // _autoGen is set only when the list, a skip or Up next started the song.
                        // A song the user chose directly fails and is spoken, instead of being
                        // skipped silently. One that began playing is not the one that failed:
                        // the error is for the song queued after it, below.
                        if (generation == _autoGen && Volatile.Read(ref _startedGen) != generation)
                        {
                            // A song the list went on to: skipped, and said.
                            _skips++;
                            Log($"skipping unavailable #{generation}");
                            Say?.Invoke("applemusic.failed", name + " isn't available, so it was skipped");
                            PlayNext();
                            break;
                        }
                        // The page went on to the queued song by itself and that one
                        // can't be played: it becomes the current song and is skipped.
                        if (Volatile.Read(ref _startedGen) == generation)
                        {
                            bool playing; string? queuedPath, queuedName;
                            // One snapshot, taken before deciding whether the error belongs to the
                            // song playing.
                            lock (Gate) { playing = _playing; queuedPath = _queuedPath; queuedName = _queuedName; }
                            if (playing)
                            {
                                Log("a later song is unavailable; its turn will skip it");
                                break;
                            }
                            // The queued song is made current as OnAdvanced would do, so PlayNext
                            // goes on after it rather than after the song that played.
                            if (queuedPath != null)
                            {
                                lock (Gate)
                                {
                                    BecameCurrent(queuedPath);
                                    _currentPath = queuedPath;
                                    _currentName = queuedName ?? "";
                                    name = _currentName;
                                    _queuedPath = null; _queuedId = null; _queuedName = null;
                                }
                            }
                            _skips++;
                            Log($"skipping unavailable (played on) #{generation}");
                            Say?.Invoke("applemusic.failed", name + " isn't available, so it was skipped");
                            PlayNext();
                            break;
                        }
                    }
                    // Fail ignores a stale generation and stops only when the path is still
                    // current.
                    Fail(generation, current, said);
                    break;
            }
        }
        catch (JsonException) { }
    }

    /// <summary>The page moved on by itself to the song queued after the one
    /// playing: it becomes the current song, and the one after it is queued.</summary>
    private static void OnAdvanced(int gen, string id)
    {
        // The page keeps its play number when MusicKit moves on by itself, so gen must equal the
        // current generation. Either the displaced song, when the page advanced to the song a Play
        // next replaced, or the queued song becomes current. In the queued case, the song after it
        // is worked out outside Gate and sent with append, which the page adds without clearing
        // anything; the displaced case returns without queuing a next.
        string name, path;
        lock (Gate)
        {
            if (gen != _generation) { Log("advance ignored " + id); return; }
            // id != _queuedId: when the displaced and queued songs share an id, the queued case
            // below takes it.
            if (_displacedPath != null && id == _displacedId && id != _queuedId)
            {
                BecameCurrent(_displacedPath);
                _currentPath = _displacedPath;
                _currentName = AppleMusic.SpokenName(_displacedPath) ?? System.IO.Path.GetFileName(_displacedPath);
                _displacedPath = null;
                _displacedId = null;
                _positionSeconds = 0;
                _durationSeconds = 0;
                _seekTarget = -1;
                _startedGen = gen;
                name = _currentName;
                Log("advanced to the displaced " + id);
                Say?.Invoke("audio.play", name);
                return;
            }
            if (_queuedPath == null || id != _queuedId)
            { Log("advance ignored " + id); return; }
            BecameCurrent(_queuedPath);
            _currentPath = _queuedPath;
            _currentName = _queuedName ?? "";
            _queuedPath = null;
            _queuedId = null; _queuedName = null;
            _displacedPath = null;
            _displacedId = null;
            _positionSeconds = 0;
            _durationSeconds = 0;
            _seekTarget = -1;
            _startedGen = gen;
            name = _currentName;
            path = _currentPath;
        }
        Log("advanced to " + id);
        Say?.Invoke("audio.play", name);
        // What comes after the song that just started is queued, to follow by itself.
        if (Repeat == RepeatMode.One) return;
        var (next, nextId, nextName) = NextFor(path);
        if (next == null) return;
        lock (Gate)
        {
            // A start during the lookup leaves the queue to the newer play.
            if (gen != _generation) return;
            _queuedPath = next;
            _queuedId = nextId;
            _queuedName = nextName;
        }
        _ = CallAsync("append", nextId, gen);
    }

    /// <summary>An error MusicKit gave for a song, made into a sentence a screen
    /// reader can read.</summary>
    internal static string Sentence(string code, string message)
    {
        // Upper-cases code and message together and checks keywords in a fixed order, the first
        // match winning. Example: code CONTENT_UNAVAILABLE gives Unavailable, the text the error
        // handler compares with to decide on skipping; a message naming both a network problem and
        // a token gets the sign-in sentence, since that is checked first.
        string c = (code + " " + message).ToUpperInvariant();
        if (c.Contains("SUBSCRIPTION", System.StringComparison.Ordinal))
            return "Apple Music says there is no active subscription on this account.";
        if (c.Contains("AUTHORIZ", System.StringComparison.Ordinal) || c.Contains("UNAUTHENTICATED", System.StringComparison.Ordinal) || c.Contains("TOKEN", System.StringComparison.Ordinal))
            return "Apple Music didn't accept your sign-in. Load a new cookies.txt in Preferences, Apple Music.";
        if (c.Contains("CONTENT_UNAVAILABLE", System.StringComparison.Ordinal) || c.Contains("CONTENT_RESTRICTED", System.StringComparison.Ordinal) || c.Contains("NOT_FOUND", System.StringComparison.Ordinal))
            return Unavailable;
        if (c.Contains("NETWORK", System.StringComparison.Ordinal) || c.Contains("FAILED TO FETCH", System.StringComparison.Ordinal))
            return "Apple Music couldn't be reached. Check the internet connection.";
        if (c.Contains("KEY", System.StringComparison.Ordinal) || c.Contains("DRM", System.StringComparison.Ordinal) || c.Contains("LICENSE", System.StringComparison.Ordinal) || c.Contains("MEDIA_", System.StringComparison.Ordinal))
            return "Windows couldn't play Apple Music's protected audio on this PC.";
        return "Apple Music couldn't play that song.";
    }

    /// <summary>
    /// Ignores a generation already replaced. When the failing song is still current, its state is
    /// cleared, the generation raised and a stop sent. A failure for a song no longer current under
    /// the same generation only speaks; the message is said in both cases.
    /// </summary>
    private static void Fail(int generation, string path, string message)
    {
        bool stopped = false;
        lock (Gate)
        {
            // An error for a song already replaced is no business of the newer one.
            if (generation != _generation) { Log("stale error ignored"); return; }
            if (String.Equals(_currentPath, path, StringComparison.OrdinalIgnoreCase))
            {
                _currentPath = "";
                _currentName = "";
                _playing = false;
                _wantPlaying = false;
                _queuedPath = null;
                _queuedId = null;
                _displacedPath = null;
                _displacedId = null;
                ++_generation;
                stopped = true;
            }
        }
        if (stopped)
        {
            OnUi(() => { _ = CallAsync("stop"); });
            CloseWhenIdle();      // as every other stop does
        }
        Say?.Invoke("applemusic.failed", message);
    }

    /// <summary>
    /// A file to trace to, named by EXPLORERNATIVE_APPLEMUSICLOG; nothing is
    /// written without it.
    /// </summary>
    private static readonly string? LogPath = Environment.GetEnvironmentVariable("EXPLORERNATIVE_APPLEMUSICLOG");

    /// <summary>
    /// Appends one time-stamped line when EXPLORERNATIVE_APPLEMUSICLOG names a file; write errors
    /// are swallowed, so tracing never interrupts playback.
    /// </summary>
    internal static void Log(string line)
    {
        string? file = LogPath;
        if (string.IsNullOrEmpty(file)) return;
        try { File.AppendAllText(file, DateTime.Now.ToString("HH:mm:ss.fff") + " " + line + Environment.NewLine); }
        catch { }
    }

    /// <summary>
    /// All refills the list when it runs out; One restarts the song at its end once it has begun,
    /// and no next song is queued on the page.
    /// </summary>
    public enum RepeatMode
    {
        Off,
        All,
        One,
    }

    /// <summary>
    /// How Start treats the queue: Chosen rebuilds it from the song's folder, PlayedOn moves it on
    /// through BecameCurrent, and Restarted and Back leave it untouched.
    /// </summary>
    private enum StartKind
    {
        /// <summary>
        /// A song picked directly; Play and PlayFrom use it.
        /// </summary>
        Chosen,
        /// <summary>
        /// The list, a skip, a station or autoplay moved on to this song.
        /// </summary>
        PlayedOn,
        /// <summary>
        /// The same song again: a retry after silence, a crash restart or Repeat one.
        /// </summary>
        Restarted,
        /// <summary>
        /// The caller has already arranged the queue: PlayList, PlayUpNext and a step back.
        /// </summary>
        Back,
    }

    // The page the browser loads: MusicKit, the effects worklet, and the
    // commands the app sends.
    private const string PlayerHtml = """
<!doctype html>
<html>
<head><meta charset="utf-8"><title>Apple Music</title>
<!-- The hosts every first play talks to, connected while the page waits, so the first song does not pay for them. -->
<link rel="preconnect" href="https://api.music.apple.com" crossorigin>
<link rel="preconnect" href="https://play.itunes.apple.com" crossorigin>
<link rel="preconnect" href="https://aod-ssl.itunes.apple.com" crossorigin>
<link rel="preconnect" href="https://universal-activity-service.itunes.apple.com" crossorigin>
</head>
<body>
<!-- The effects, as an audio worklet (loaded by makeFx below). The limiter and
     the equaliser are AudioPlayer's own arithmetic (WasapiRenderer.ApplyGainAndMeasure,
     Equaliser), and pitch is TimeStretch followed by Resampler, as it is for a file:
     the same numbers in the same order, so a setting sounds the same in both players. -->
<script type="text/plain" id="fxsrc">
const CH = 2, HOP = 1024, OVER = 1024, SEARCH = 640, MAXHOP = HOP * 16, COARSE = 8, STRIDE = 4;
const BANDS = 20, COLD = 1e-5;
const FREQ = [32, 45, 63, 90, 125, 180, 250, 355, 500, 710, 1000, 1400, 2000, 2800, 4000, 5600, 8000, 11200, 16000, 20000];
const WIN = new Float32Array(OVER);
for (let i = 0; i < OVER; i++) WIN[i] = 0.5 - 0.5 * Math.cos(Math.PI * i / (OVER - 1));
function coef(seconds) {
  const samples = seconds * sampleRate;
  return seconds <= 0 || samples < 1 ? 1 : 1 - Math.exp(-1 / samples);
}
// Changes the length without the pitch (TimeStretch.cs, the stretching half).
class Stretch {
  constructor() {
    this.inb = new Float32Array((2 * SEARCH + HOP + OVER + MAXHOP + 256) * CH);
    this.out = new Float32Array(HOP * CH);
    this.tail = new Float32Array(OVER * CH);
    this.tailMono = new Float32Array(OVER);
    this.inMono = new Float32Array(2 * SEARCH + OVER + 1);
    this.rate = 1;
    this.reset();
  }
  reset() { this.inN = 0; this.haveTail = false; this.plain = true; this.debt = 0; }
  push(src, frames) {
    const n = Math.min(frames, this.inb.length / CH - this.inN);
    if (n <= 0) return;
    this.inb.set(src.subarray(0, n * CH), this.inN * CH);
    this.inN += n;
  }
  consume(frames) {
    if (frames >= this.inN) { this.inN = 0; return; }
    this.inb.copyWithin(0, frames * CH, this.inN * CH);
    this.inN -= frames;
  }
  // One hop of output in this.out, or 0 when there is not enough to make it from yet.
  produce() {
    const want = HOP * this.rate + this.debt;
    let step = Math.floor(want);
    const debt = want - step;
    step = Math.min(Math.max(step, 1), MAXHOP);
    if (this.inN < Math.max(2 * SEARCH + HOP + OVER, step)) return 0;
    this.debt = debt;
    const inb = this.inb, out = this.out, tail = this.tail;
    let at = SEARCH;
    if (this.plain) {
      this.plain = false;
      at = 0;
      out.set(inb.subarray(0, OVER * CH));
    } else if (this.haveTail) {
      at = SEARCH + this.bestOffset();
      for (let i = 0; i < OVER; i++) {
        const w = WIN[i], back = 1 - w, from = (at + i) * CH, to = i * CH;
        out[to] = tail[to] * back + inb[from] * w;
        out[to + 1] = tail[to + 1] * back + inb[from + 1] * w;
      }
    } else out.set(inb.subarray(at * CH, (at + OVER) * CH));
    tail.set(inb.subarray((at + HOP) * CH, (at + HOP + OVER) * CH));
    this.haveTail = true;
    for (let i = 0; i < OVER; i++) this.tailMono[i] = tail[i * CH] + tail[i * CH + 1];
    this.consume(step);
    return HOP;
  }
  bestOffset() {
    const m = this.inMono, inb = this.inb, span = Math.min(m.length, this.inN);
    for (let i = 0; i < span; i++) m[i] = inb[i * CH] + inb[i * CH + 1];
    for (let i = span; i < m.length; i++) m[i] = 0;
    let best = 0, top = -Infinity;
    for (let off = -SEARCH; off <= SEARCH; off += COARSE) {
      const s = this.score(SEARCH + off, STRIDE);
      if (s > top) { top = s; best = off; }
    }
    const from = Math.max(-SEARCH, best - COARSE), to = Math.min(SEARCH, best + COARSE);
    let refined = best;
    top = -Infinity;
    for (let off = from; off <= to; off++) {
      const s = this.score(SEARCH + off, 1);
      if (s > top) { top = s; refined = off; }
    }
    return refined;
  }
  score(at, stride) {
    const t = this.tailMono, m = this.inMono;
    let dot = 0, energy = 0;
    for (let i = 0; i < OVER; i += stride) { const b = m[at + i]; dot += t[i] * b; energy += b * b; }
    return energy > 1e-12 ? dot / Math.sqrt(energy) : 0;
  }
}
// Changes the pitch and the length together (Resampler.cs).
class Resamp {
  constructor() {
    this.buf = new Float32Array(16384 * CH);
    this.have = 0; this.pos = 0; this.ratio = 1;
    this.lp = new Float64Array(CH * 4); this.sec = new Float64Array(10);
    this.filtering = false; this.designed = NaN;
  }
  reset() { this.have = 0; this.pos = 0; this.lp.fill(0); }
  design(ratio) {
    if (!(ratio > 1.0001)) {
      if (this.filtering) { this.filtering = false; this.lp.fill(0); }
      this.designed = NaN;
      return;
    }
    if (this.filtering && Math.abs(ratio - this.designed) < 1e-9) return;
    this.designed = ratio; this.filtering = true;
    let cutoff = 0.45 * sampleRate / ratio;
    if (cutoff > sampleRate * 0.49) cutoff = sampleRate * 0.49;
    const w0 = 2 * Math.PI * cutoff / sampleRate, cos = Math.cos(w0), sin = Math.sin(w0), qs = [0.54119610, 1.30656296];
    for (let n = 0; n < 2; n++) {
      const alpha = sin / (2 * qs[n]), a0 = 1 + alpha;
      this.sec[n * 5] = (1 - cos) / 2 / a0;
      this.sec[n * 5 + 1] = (1 - cos) / a0;
      this.sec[n * 5 + 2] = (1 - cos) / 2 / a0;
      this.sec[n * 5 + 3] = -2 * cos / a0;
      this.sec[n * 5 + 4] = (1 - alpha) / a0;
    }
  }
  filter(block, frames) {
    for (let n = 0; n < 2; n++) {
      const b0 = this.sec[n * 5], b1 = this.sec[n * 5 + 1], b2 = this.sec[n * 5 + 2], a1 = this.sec[n * 5 + 3], a2 = this.sec[n * 5 + 4];
      for (let c = 0; c < CH; c++) {
        const state = (c * 2 + n) * 2;
        let s1 = this.lp[state], s2 = this.lp[state + 1];
        for (let f = 0; f < frames; f++) {
          const i = f * CH + c, x = block[i], y = b0 * x + s1;
          s1 = b1 * x - a1 * y + s2;
          s2 = b2 * x - a2 * y;
          block[i] = y;
        }
        this.lp[state] = isFinite(s1) && Math.abs(s1) >= 1e-20 ? s1 : 0;
        this.lp[state + 1] = isFinite(s2) && Math.abs(s2) >= 1e-20 ? s2 : 0;
      }
    }
  }
  feed(block, frames) {
    const keepFrom = Math.floor(this.pos) - 1;
    if (keepFrom > 1) {
      const keep = this.have - keepFrom;
      if (keep > 0) this.buf.copyWithin(0, keepFrom * CH, this.have * CH);
      this.have = keep < 0 ? 0 : keep;
      this.pos -= keepFrom;
    }
    if (this.filtering) this.filter(block, frames);
    if (this.buf.length < (this.have + frames) * CH) {
      const bigger = new Float32Array((this.have + frames) * 2 * CH);
      bigger.set(this.buf.subarray(0, this.have * CH));
      this.buf = bigger;
    }
    this.buf.set(block.subarray(0, frames * CH), this.have * CH);
    this.have += frames;
  }
  available() { return Math.max(0, Math.floor((this.have - 3 - this.pos) / this.ratio)); }
  read(dest, frames) {
    const buf = this.buf, ratio = this.ratio;
    let made = 0;
    while (made < frames) {
      const at = Math.floor(this.pos);
      if (at + 2 >= this.have) break;
      const t = this.pos - at;
      for (let c = 0; c < CH; c++) {
        const p0 = buf[(at - 1 < 0 ? 0 : at - 1) * CH + c], p1 = buf[at * CH + c], p2 = buf[(at + 1) * CH + c], p3 = buf[(at + 2) * CH + c];
        const a = 0.5 * (-p0 + 3 * p1 - 3 * p2 + p3), b = 0.5 * (2 * p0 - 5 * p1 + 4 * p2 - p3), d = 0.5 * (-p0 + p2);
        dest[made * CH + c] = ((a * t + b) * t + d) * t + p1;
      }
      this.pos += ratio;
      made++;
    }
    return made;
  }
}
class Fx extends AudioWorkletProcessor {
  constructor() {
    super();
    this.p = { gain: 1, pitch: 1, tempo: 1, eqOn: false, eq: [], limOn: false, limWhole: false, limCeil: 0.9,
               limAttack: 0.0005, limRelease: 0.25, silOn: false, silThresh: -48, silMin: 400, silLeave: 150, silOut: 20, silIn: 20 };
    this.io = new Float32Array(128 * CH);
    this.st = new Stretch(); this.rs = new Resamp();
    this.pitchOn = false; this.started = false; this.wait = -1;
    this.env = 0; this.boost = 1;
    this.eqCur = new Float64Array(BANDS); this.eqCo = new Float64Array(BANDS * 5);
    this.eqState = new Float64Array(BANDS * CH * 2); this.eqStale = true;
    for (let b = 0; b < BANDS; b++) this.eqCo[b * 5] = 1;
    this.fade = 1; this.fadeTo = 1; this.fadeStep = 0;
    this.gate = 1; this.gateTo = 1; this.gateStep = 0;
    this.skipping = false; this.silentMs = 0;
    this.port.onmessage = e => this.take(e.data);
  }
  take(d) {
    if (d.set) Object.assign(this.p, d.set);
    if (d.fade) {
      this.fadeTo = d.fade.to;
      if (!(d.fade.ms > 0)) { this.fade = this.fadeTo; this.fadeStep = 0; }
      else this.fadeStep = Math.abs(this.fadeTo - this.fade) / (d.fade.ms / 1000 * sampleRate);
    }
    if (d.calm) { this.skipping = false; this.silentMs = 0; this.gate = this.gateTo = 1; this.gateStep = 0; }
  }
  setGate(to, ms) {
    this.gateTo = to;
    if (!(ms > 0)) { this.gate = to; this.gateStep = 0; }
    else this.gateStep = Math.abs(to - this.gate) / (ms / 1000 * sampleRate);
  }
  process(inputs, outputs) {
    const inp = inputs[0], out = outputs[0], n = out[0].length, p = this.p;
    if (this.io.length < n * CH) this.io = new Float32Array(n * CH);
    const io = this.io, live = !!inp && inp.length > 0;
    if (live) {
      const L = inp[0], R = inp[1] || inp[0];
      for (let i = 0; i < n; i++) {
        const l = L[i], r = R[i];
        // A sample that is not a number is silence.
        io[i * CH] = isFinite(l) ? l : 0;
        io[i * CH + 1] = isFinite(r) ? r : 0;
      }
    } else io.fill(0, 0, n * CH);

    // MusicKit's own volume (up to 1) has already been applied to what arrives.
    const gain = p.gain, base = gain < 1 ? gain : 1, over = gain > 1 ? gain : 1, undo = base > 0 ? 1 / base : 0;

    // Silence shortening: after a silence has lasted long enough, the page
    // runs the song fast until sound comes back, and nothing is let out meanwhile.
    if (p.silOn && live && base > 0) {
      let peak = 0;
      for (let i = 0; i < n * CH; i++) { const m = io[i] < 0 ? -io[i] : io[i]; if (m > peak) peak = m; }
      if (peak * undo < Math.pow(10, p.silThresh / 20)) {
        if (!this.skipping) {
          this.silentMs += n / sampleRate * 1000 * p.tempo;
          if (this.silentMs >= Math.max(p.silMin, p.silLeave)) {
            this.skipping = true;
            this.setGate(0, p.silOut);
            this.port.postMessage({ skip: true });
          }
        }
      } else {
        this.silentMs = 0;
        if (this.skipping) { this.skipping = false; this.setGate(1, p.silIn); this.port.postMessage({ skip: false }); }
      }
    } else {
      this.silentMs = 0;
      if (this.skipping) { this.skipping = false; this.setGate(1, 0); this.port.postMessage({ skip: false }); }
    }

    // Pitch: stretched by one over the ratio, then resampled by the ratio, so the length comes out unchanged.
    const ratio = p.pitch > 0 ? p.pitch : 1;
    if (ratio !== 1) {
      if (!this.pitchOn) { this.pitchOn = true; this.st.reset(); this.rs.reset(); this.started = false; this.wait = -1; }
      this.st.rate = 1 / ratio; this.rs.ratio = ratio; this.rs.design(ratio);
      this.st.push(io, n);
      let made;
      while ((made = this.st.produce()) > 0) this.rs.feed(this.st.out, made);
      // The stretcher makes its sound a block at a time; a few blocks of head start keep the output from running dry between them.
      if (!this.started && this.rs.available() > 0) {
        if (this.wait < 0) this.wait = 4;
        else if (--this.wait <= 0) this.started = true;
      }
      let got = 0;
      if (this.started) {
        got = this.rs.read(io, n);
        if (got < n) { this.started = false; this.wait = -1; }
      }
      io.fill(0, got * CH, n * CH);
    } else this.pitchOn = false;

    // The volume above 1 and the limiter (WasapiRenderer.ApplyGainAndMeasure).
    const limit = p.limOn && (p.limWhole || gain > 1) && base > 0;
    const most = p.limWhole ? 512 : 8 * over * over;
    const attack = coef(p.limAttack), release = coef(p.limRelease), settle = coef(0.005), aim = p.limCeil;
    let env = limit && isFinite(this.env) ? this.env : 0, boost = isFinite(this.boost) ? this.boost : 1;
    for (let f = 0; f < n; f++) {
      const at = f * CH;
      if (limit) {
        const a = io[at] < 0 ? -io[at] : io[at], b = io[at + 1] < 0 ? -io[at + 1] : io[at + 1];
        const loudest = (a > b ? a : b) * undo * over;
        if (env < COLD) env = loudest;
        else env += (loudest - env) * (loudest > env ? attack : release);
        let wanted = env >= COLD ? aim / env : boost;
        if (wanted < 1) wanted = 1;
        if (wanted > most) wanted = most;
        boost = wanted < boost ? wanted : boost + (wanted - boost) * release;
      } else if (boost !== 1) {
        boost += (1 - boost) * settle;
        if (boost > 0.9999 && boost < 1.0001) boost = 1;
      }
      const m = over * boost;
      io[at] *= m; io[at + 1] *= m;
    }
    this.env = env; this.boost = boost;

    this.equalise(io, n);

    // Fades, and the gate that closes over a silence being run through.
    for (let f = 0; f < n; f++) {
      if (this.fade !== this.fadeTo) {
        if (this.fadeStep <= 0 || Math.abs(this.fade - this.fadeTo) <= this.fadeStep) this.fade = this.fadeTo;
        else this.fade += this.fade < this.fadeTo ? this.fadeStep : -this.fadeStep;
      }
      if (this.gate !== this.gateTo) {
        if (this.gateStep <= 0 || Math.abs(this.gate - this.gateTo) <= this.gateStep) this.gate = this.gateTo;
        else this.gate += this.gate < this.gateTo ? this.gateStep : -this.gateStep;
      }
      const m = this.fade * this.gate;
      if (m !== 1) { io[f * CH] *= m; io[f * CH + 1] *= m; }
    }

    const oL = out[0], oR = out.length > 1 ? out[1] : null;
    for (let i = 0; i < n; i++) { oL[i] = io[i * CH]; if (oR) oR[i] = io[i * CH + 1]; }
    return true;
  }
  // The twenty tone controls, after the gain and the limiter (Equaliser.cs).
  equalise(io, n) {
    const p = this.p, cur = this.eqCur, co = this.eqCo, st = this.eqState;
    if (!p.eqOn) { st.fill(0); return; }
    let flat = true;
    for (let b = 0; b < BANDS; b++) if ((p.eq[b] || 0) !== 0 || cur[b] !== 0) { flat = false; break; }
    if (flat) return;
    // Each band glides to where it was asked to be, over about twenty milliseconds.
    let step = 1 - Math.exp(-n / (0.02 * sampleRate));
    if (step > 1) step = 1;
    for (let b = 0; b < BANDS; b++) {
      const target = Math.max(-24, Math.min(24, p.eq[b] || 0)), now = cur[b];
      if (now === target) continue;
      let next = now + (target - now) * step;
      if (Math.abs(target - next) < 0.001) next = target;
      cur[b] = next;
      this.eqStale = true;
    }
    if (this.eqStale) this.design();
    for (let b = 0; b < BANDS; b++) {
      const c0 = b * 5, b0 = co[c0], b1 = co[c0 + 1], b2 = co[c0 + 2], a1 = co[c0 + 3], a2 = co[c0 + 4];
      if (b0 === 1 && b1 === 0 && b2 === 0 && a1 === 0 && a2 === 0) continue;
      for (let c = 0; c < CH; c++) {
        const s = (b * CH + c) * 2;
        let s1 = st[s], s2 = st[s + 1];
        for (let f = 0; f < n; f++) {
          const i = f * CH + c, x = io[i], y = b0 * x + s1;
          s1 = b1 * x - a1 * y + s2;
          s2 = b2 * x - a2 * y;
          io[i] = y;
        }
        st[s] = isFinite(s1) && Math.abs(s1) >= 1e-20 ? s1 : 0;
        st[s + 1] = isFinite(s2) && Math.abs(s2) >= 1e-20 ? s2 : 0;
      }
    }
  }
  design() {
    this.eqStale = false;
    const co = this.eqCo, st = this.eqState, limit = sampleRate * 0.45;
    for (let b = 0; b < BANDS; b++) {
      const at = b * 5, db = this.eqCur[b], low = b === 0, high = b === BANDS - 1;
      let frequency = FREQ[b];
      // A shelf's corner goes between the two bands, not on the band.
      if (low) frequency = Math.sqrt(frequency * FREQ[1]);
      if (high) frequency = Math.min(Math.sqrt(frequency * FREQ[BANDS - 2]), limit);
      if (db === 0 || (!low && !high && frequency >= limit)) {
        co[at] = 1; co[at + 1] = 0; co[at + 2] = 0; co[at + 3] = 0; co[at + 4] = 0;
        for (let c = 0; c < CH; c++) { st[(b * CH + c) * 2] = 0; st[(b * CH + c) * 2 + 1] = 0; }
        continue;
      }
      const a = Math.pow(10, db / 40), w0 = 2 * Math.PI * frequency / sampleRate, cos = Math.cos(w0), sin = Math.sin(w0);
      let b0, b1, b2, a0, a1, a2;
      if (low || high) {
        const alpha = sin / 2 * Math.sqrt(2), beta = 2 * Math.sqrt(a) * alpha;
        if (low) {
          b0 = a * ((a + 1) - (a - 1) * cos + beta);
          b1 = 2 * a * ((a - 1) - (a + 1) * cos);
          b2 = a * ((a + 1) - (a - 1) * cos - beta);
          a0 = (a + 1) + (a - 1) * cos + beta;
          a1 = -2 * ((a - 1) + (a + 1) * cos);
          a2 = (a + 1) + (a - 1) * cos - beta;
        } else {
          b0 = a * ((a + 1) + (a - 1) * cos + beta);
          b1 = -2 * a * ((a - 1) + (a + 1) * cos);
          b2 = a * ((a + 1) + (a - 1) * cos - beta);
          a0 = (a + 1) - (a - 1) * cos + beta;
          a1 = 2 * ((a - 1) - (a + 1) * cos);
          a2 = (a + 1) - (a - 1) * cos - beta;
        }
      } else {
        const alpha = sin / (2 * 2.0);
        b0 = 1 + alpha * a; b1 = -2 * cos; b2 = 1 - alpha * a;
        a0 = 1 + alpha / a; a1 = -2 * cos; a2 = 1 - alpha / a;
      }
      co[at] = b0 / a0; co[at + 1] = b1 / a0; co[at + 2] = b2 / a0; co[at + 3] = a1 / a0; co[at + 4] = a2 / a0;
    }
  }
}
registerProcessor("fx", Fx);
</script>
<script>
// The page may name speakers (that needs the microphone permission), but it
// never listens: nothing here may open a microphone.
try {
  if (navigator.mediaDevices) navigator.mediaDevices.getUserMedia = () => Promise.reject(new DOMException("Not allowed", "NotAllowedError"));
  navigator.getUserMedia = navigator.webkitGetUserMedia = undefined;
} catch (e) {}
// MusicKit's own seek throws away everything before the place it goes to
// (sourceBuffer.remove(0, target), seen live in 6.2.0), though the whole song
// had been downloaded. After one such seek (a song resumed part-way, or a skip
// past what had arrived on a slow connection) every skip backward had to be
// MusicKit's again: a third of a second of silence each, where a skip inside
// what is downloaded has none. So the song is kept: that removal is turned
// into one of nothing. A removal to the end (a song being cleared out) is real.
try {
  const realRemove = SourceBuffer.prototype.remove;
  SourceBuffer.prototype.remove = function (from, to) {
    try {
      const n = this.buffered.length, end = n ? this.buffered.end(n - 1) : 0;
      if (from === 0 && isFinite(to) && to < end - 1) return realRemove.call(this, end, end + 0.001);
    } catch (e) {}
    return realRemove.call(this, from, to);
  };
} catch (e) {}
let music = null, current = 0, switching = false, endedFor = -1, wantVolume = null, wantSink = null;
let queuedNext = null, lastState = "", seekWant = null, seeking = false, advances = 0;
let holdPaused = false, pendingRequeue = null, pendingClear = false, resumeAt = 0;
// unstarted: loaded paused and never played, so a seek only moves resumeAt.
// pendingSeek: a seek that came while a song was being put in.
let unstarted = false, pendingSeek = null;
// stepping: a promise while a step to the queue's next or previous song is
// landing. replacing: how many plays are putting in a new queue right now.
let stepping = null, replacing = 0;
// MusicKit can reset the volume when it builds the audio for a new song (it
// started at 0, silent), so the level asked for is kept and put back.
// wantVolume is a multiplier and may be above 1 (the app's volume goes to ten
// times, as it does for files). MusicKit's own volume stops at 1, so the rest
// is done by the effects below, on the sound's way out.
//
// The effects: the built-in player's own limiter, equaliser, pitch, silence
// shortening and fades, done to this page's sound by the code in "fxsrc"
// (an audio worklet). The sound only goes through it once something needs it
// (a volume above 1 or an effect switched on); until then the audio element
// plays straight out, untouched. Speed is the audio element's own.
// "interactive", not "playback": 6.1.1's boost asked for "playback", which
// buffers a tenth of a second or more, and every skip, pause and volume step
// was heard that much late by anyone listening above 100 percent.
let eff = { speed: 1, pitch: 1, pitchTempo: false, eqOn: false, eq: [], limOn: false, limWhole: false,
            limCeil: 0.9, limAttack: 0.0005, limRelease: 0.25, silOn: false, silThresh: -48, silMin: 400,
            silLeave: 150, silOut: 20, silIn: 20, fadeIn: 0, fadeOut: 0 };
let fxContext = null, fxNode = null, fxMaking = null, skipping = false, settling = false;
const wired = new WeakSet(), rated = new WeakSet();
// How fast a silence is run through. Chromium plays no sound above 4 times,
// and the end of the silence has to be heard to stop at it.
const SKIP_RATE = 4;
function post(obj) { try { window.chrome.webview.postMessage(JSON.stringify(obj)); } catch (e) {} }
function audio() { return document.querySelector("audio"); }
const sleep = ms => new Promise(r => setTimeout(r, ms));
// The pitch the worklet has to make. Pitch that takes the tempo with it at
// normal speed is the audio element simply playing faster or slower.
function fxPitch() { return eff.pitchTempo && eff.speed === 1 ? 1 : eff.pitch; }
function tempo() { return Math.min(16, Math.max(0.0625, eff.speed * (eff.pitchTempo ? eff.pitch : 1))); }
function fxWanted() {
  return (wantVolume !== null && wantVolume > 1) || eff.eqOn || eff.limOn || eff.silOn ||
         eff.fadeIn > 0 || eff.fadeOut > 0 || fxPitch() !== 1;
}
async function makeFx() {
  const ctx = new AudioContext({ latencyHint: "interactive" });
  const url = URL.createObjectURL(new Blob([document.getElementById("fxsrc").textContent], { type: "application/javascript" }));
  await ctx.audioWorklet.addModule(url);
  const node = new AudioWorkletNode(ctx, "fx", { numberOfInputs: 1, numberOfOutputs: 1, outputChannelCount: [2],
    channelCount: 2, channelCountMode: "explicit", channelInterpretation: "speakers" });
  node.connect(ctx.destination);
  node.port.onmessage = e => onFx(e.data);
  fxContext = ctx; fxNode = node;
  post({ kind: "log", message: "effects ready at " + ctx.sampleRate + ", latency " + Math.round((ctx.baseLatency || 0) * 1000) + "ms" });
}
function wireFx() {
  try {
    if (!fxContext) {
      if (!fxMaking) fxMaking = makeFx().then(() => { pushFx(); wireFx(); applySink(); })
        .catch(e => post({ kind: "log", message: "effects: " + e }));
      return;
    }
    document.querySelectorAll("audio").forEach(a => {
      if (wired.has(a)) return;
      wired.add(a);
      fxContext.createMediaElementSource(a).connect(fxNode);
    });
    if (fxContext.state !== "running") fxContext.resume().catch(() => {});
  } catch (e) { post({ kind: "log", message: "effects: " + e }); }
}
function pushFx() {
  if (!fxNode) return;
  fxNode.port.postMessage({ set: { gain: wantVolume === null ? 1 : wantVolume, pitch: fxPitch(), tempo: tempo(),
    eqOn: eff.eqOn, eq: eff.eq, limOn: eff.limOn, limWhole: eff.limWhole, limCeil: eff.limCeil,
    limAttack: eff.limAttack, limRelease: eff.limRelease, silOn: eff.silOn, silThresh: eff.silThresh,
    silMin: eff.silMin, silLeave: eff.silLeave, silOut: eff.silOut, silIn: eff.silIn } });
}
function fxFade(to, ms) { if (fxNode) fxNode.port.postMessage({ fade: { to, ms } }); }
function fxCalm() { skipping = false; if (fxNode) fxNode.port.postMessage({ calm: true }); }
// The worklet heard a silence long enough to shorten, or the end of one.
function onFx(d) {
  if (d.skip === undefined) return;
  if (d.skip && (!music || !music.isPlaying || holdPaused || switching || !eff.silOn)) { fxCalm(); applyRate(); return; }
  skipping = !!d.skip;
  applyRate();
}
// Speed, and pitch that moves the tempo, are the audio element's own rate.
function applyRate() {
  const a = audio();
  if (!a) return;
  if (!rated.has(a)) {
    rated.add(a);
    // MusicKit sets the rate back when it readies a song.
    a.addEventListener("ratechange", () => { if (a === audio()) applyRate(); });
  }
  const keep = !(eff.pitchTempo && eff.speed === 1);
  const rate = skipping ? Math.max(SKIP_RATE, tempo()) : tempo();
  try {
    if (a.preservesPitch !== keep) a.preservesPitch = keep;
    if (Math.abs(a.playbackRate - rate) > 1e-6) a.playbackRate = rate;
  } catch (e) { post({ kind: "log", message: "rate: " + e }); }
}
function applyVolume() {
  if (!music || wantVolume === null) return;
  // Up to 1 is MusicKit's own volume, so the level is right even on an audio
  // element the effects have not been joined to yet; the rest is the worklet's.
  const base = Math.min(1, wantVolume);
  if (fxWanted() || fxContext) wireFx();   // once made, every new audio element goes through it
  pushFx();
  if (music.volume !== base) music.volume = base;
}
// Pause and play, one at a time, ending on whatever was asked for last. Sent
// one after another (a held Play/Pause key is thirty a second), MusicKit
// dropped a pause that came while a play was starting, and the song went on
// playing with the app saying "Paused".
async function settle() {
  if (settling) return;
  settling = true;
  try {
    // By the clock, not by a count: a pause MusicKit drops answers at once,
    // and sixty of them were over before the play it was waiting on had begun.
    const until = performance.now() + 5000;
    for (let i = 0; performance.now() < until && !switching; i++) {
      if (i > 0) await sleep(25);
      if (holdPaused) {
        if (!music.isPlaying) break;
        if (fxNode && eff.fadeOut > 0) {
          fxFade(0, eff.fadeOut);
          await sleep(eff.fadeOut);
          if (!holdPaused) { fxFade(1, eff.fadeIn); continue; }
        }
        await music.pause();
        // After a burst of presses MusicKit says it is playing and ignores
        // every pause for seconds (seen live: forty in a row, each answered
        // at once). The audio element's own pause always takes, and MusicKit
        // follows it.
        if (music.isPlaying) { const a = audio(); if (a && !a.paused) a.pause(); }
        fxFade(1, 0);
        fxCalm(); applyRate();
      } else {
        if (music.isPlaying) break;
        // Never played yet: it starts where it was loaded for, or where it was moved to since.
        const t = unstarted ? resumeAt : 0;
        unstarted = false; resumeAt = 0;
        if (fxNode && eff.fadeIn > 0) fxFade(0, 0);
        await music.play();
        applyVolume(); applyRate();
        if (t > 0) await music.seekToTime(t);
        // play() answers before the song is going; looking again at once started it twice.
        for (let k = 0; k < 50 && !holdPaused && !switching && !music.isPlaying; k++) await sleep(20);
        if (fxNode && eff.fadeIn > 0) fxFade(1, eff.fadeIn);
      }
    }
  } catch (e) {
    post({ kind: "log", message: "pause or play failed: " + codeOf(e) + " " + String(e && e.message || e) });
  } finally { settling = false; fxFade(1, eff.fadeIn > 0 && !holdPaused ? eff.fadeIn : 0); }
}
function sendState() {
  // Not while a new song is being put in: what MusicKit says then is the old one's.
  if (!music || switching) return;
  const position = music.currentPlaybackTime || 0, duration = music.currentPlaybackDuration || 0;
  // Only what the app can use: a change of state, or of the whole second.
  // MusicKit reports the time several times a second, and every report
  // crossing to the app cost both processes for nothing.
  const key = music.isPlaying + "|" + music.playbackState + "|" + Math.floor(position) + "|" + Math.floor(duration);
  if (key === lastState) return;
  lastState = key;
  post({ kind: "state", gen: current, playing: music.isPlaying, state: music.playbackState, position, duration });
}
// A song as MusicKit's queue takes it. Given whole, MusicKit does not look the
// song up in Apple's catalogue first, which cost 0.4 of a second per song.
function item(id) {
  const library = String(id).startsWith("i.");
  return { id: String(id), type: library ? "library-songs" : "songs",
           attributes: { playParams: library ? { id: String(id), kind: "song", isLibrary: true } : { id: String(id), kind: "song" } } };
}
// The output device the app has chosen, by its Windows name. Empty is the
// system default, which Chromium follows by itself.
async function applySink() {
  const a = audio();
  if (!a || wantSink === null || !a.setSinkId) return;
  let id = "";
  if (wantSink) {
    try {
      const all = await navigator.mediaDevices.enumerateDevices();
      const d = all.find(x => x.kind === "audiooutput" && x.deviceId !== "default" && x.deviceId !== "communications" && x.label === wantSink);
      if (d) id = d.deviceId;
      else post({ kind: "log", message: "no output named " + wantSink + "; using the default" });
    } catch (e) { post({ kind: "log", message: "devices: " + e }); }
  }
  if (a.sinkId !== id) {
    try { await a.setSinkId(id); post({ kind: "log", message: "sink " + (id ? wantSink : "default") }); }
    catch (e) { post({ kind: "log", message: "setSinkId: " + e }); }
  }
  // Sound that goes through the effects comes out where they do.
  if (fxContext && fxContext.setSinkId && fxContext.sinkId !== id) {
    try { await fxContext.setSinkId(id); }
    catch (e) { post({ kind: "log", message: "effects setSinkId: " + e }); }
  }
}
function inBuffer(a, t) {
  for (let i = 0; i < a.buffered.length; i++)
    if (t >= a.buffered.start(i) && t < a.buffered.end(i) - 0.5) return true;
  return false;
}
// A skip inside what is already downloaded moves the audio itself, at once.
// Anything further goes through MusicKit, one at a time, newest target only:
// each of its seeks downloads again, and a held key used to queue dozens.
function ranges(a) {
  let s = "";
  for (let i = 0; i < a.buffered.length; i++) s += a.buffered.start(i).toFixed(1) + "-" + a.buffered.end(i).toFixed(1) + " ";
  return s.trim();
}
async function seekTo(t) {
  const a = audio();
  if (a && inBuffer(a, t)) { seekWant = null; a.currentTime = t; return; }
  seekWant = t;
  if (seeking) return;
  seeking = true;
  try {
    while (seekWant !== null) {
      const target = seekWant; seekWant = null;
      const b = audio();
      if (b && inBuffer(b, target)) b.currentTime = target;
      else {
        const t0 = performance.now(), had = b ? ranges(b) : "none";
        await music.seekToTime(target);
        post({ kind: "log", message: "seek " + target + " by MusicKit " + Math.round(performance.now() - t0) + "ms, had " + had + ", elements " + document.querySelectorAll("audio").length });
      }
    }
  } finally { seeking = false; }
}
function failedToLoad() { post({ kind: "error", message: "MusicKit could not be loaded from Apple." }); }
function codeOf(e) { return String((e && (e.errorCode || e.code || e.name)) || ""); }
function warmDecryption() {
  // The protected-audio module loads on first use, which the first song waited for.
  try {
    navigator.requestMediaKeySystemAccess("com.widevine.alpha", [{ initDataTypes: ["cenc"],
      audioCapabilities: [{ contentType: 'audio/mp4; codecs="mp4a.40.2"' }] }])
      .then(a => a.createMediaKeys()).catch(() => {});
  } catch (e) {}
}
window.amConfigure = async function (cfg) {
  try {
    warmDecryption();
    await new Promise(res => {
      if (window.MusicKit && window.MusicKit.configure) return res();
      document.addEventListener("musickitloaded", res, { once: true });
    });
    music = await window.MusicKit.configure({
      developerToken: cfg.developerToken,
      app: { name: "Explorer Native", build: "1.0" },
    });
    // Seed the music user token (same value as the media-user-token cookie),
    // so playback is authorised without a second interactive sign-in.
    if (cfg.userToken) { try { music.musicUserToken = cfg.userToken; } catch (e) {} }
    const E = window.MusicKit.Events;
    music.addEventListener(E.playbackStateDidChange, sendState);
    music.addEventListener(E.playbackTimeDidChange, sendState);
    music.addEventListener(E.playbackDurationDidChange, sendState);
    // A pause that MusicKit dropped while a play was starting is made again.
    music.addEventListener(E.playbackStateDidChange, function () {
      if (holdPaused && music.isPlaying && !switching && !unstarted) settle();
    });
    music.addEventListener(E.nowPlayingItemDidChange, function () {
      fxCalm(); applyVolume(); applyRate(); applySink();
      // MusicKit moved on to the song queued after this one by itself: the app
      // takes it as the one playing and queues the next.
      const now = music.nowPlayingItem;
      if (!switching && queuedNext !== null && now && String(now.id) === queuedNext) {
        queuedNext = null; advances++;
        post({ kind: "advanced", gen: current, id: String(now.id) });
      }
      sendState();
    });
    music.addEventListener(E.mediaPlaybackError, function (e) {
      if (switching) return;
      post({ kind: "error", gen: current, code: codeOf(e), message: (e && (e.description || e.message)) || "Playback error" });
    });
    music.addEventListener(E.playbackStateDidChange, function () {
      // 5 is "ended", 10 is "completed" in MusicKit's playback states. With a
      // song queued after, MusicKit says "ended" and then goes on to it by
      // itself, so the end is only told if it has not moved on shortly after
      // (the queued song would not play); taken at once, the app started that
      // song again from nothing.
      const s = music.playbackState;
      if ((s !== 5 && s !== 10) || switching || endedFor === current) return;
      const mine = current, moves = advances;
      const tell = () => {
        if (mine !== current || moves !== advances || endedFor === current || music.isPlaying) return;
        endedFor = current;
        post({ kind: "ended", gen: current });
      };
      if (queuedNext !== null) setTimeout(tell, 2500); else tell();
    });
    post({ kind: "ready", authorized: !!music.isAuthorized });
  } catch (e) { post({ kind: "error", message: String(e && e.message || e) }); }
};
window.amCommand = async function (c) {
  if (!music) { post({ kind: "error", gen: c.gen || current, message: "The player isn't ready." }); return; }
  if (c.command === "play") {
    const mine = c.gen;
    current = mine; switching = true; queuedNext = null; seekWant = null;
    holdPaused = !!c.paused; pendingRequeue = null; pendingClear = false; resumeAt = 0;
    unstarted = false; pendingSeek = null;
    let counted = false;
    const began = performance.now();
    try {
      // Next track and Previous track: the song wanted is usually the one
      // MusicKit already holds beside the one playing, and stepping to it
      // takes 0.3 to 0.4 of a second where a new queue took 0.55 to 1.4
      // (measured live, 6.1.1: a new queue asks Apple where the song is all
      // over again). Only while playing, and only if MusicKit lands on it.
      // One step at a time, and never beside a queue being replaced: a
      // second press that came while a step was still landing replaced the
      // queue under it, and the page played one song while the app named
      // another. A newer press waits for the step, and only the newest goes on.
      let stepped = false;
      if (stepping) { await stepping; if (mine !== current) return; }
      if (replacing === 0 && !holdPaused && !(c.at > 1) && music.isPlaying) {
        let landed; stepping = new Promise(r => landed = r);
        try {
          const q = music.queue, at = q.position, want = String(c.arg);
          const idAt = i => (i >= 0 && i < q.items.length) ? String(q.items[i].id) : null;
          if (idAt(at + 1) === want) await music.skipToNextItem();
          else if (idAt(at - 1) === want) await music.skipToPreviousItem();
          if (mine !== current) return;
          const now = music.nowPlayingItem;
          stepped = !!now && String(now.id) === want;
          if (stepped) {
            // What comes after it is the app's to say, not what the queue happened to hold.
            const after = idAt(q.position + 1);
            if (after !== (c.next ? String(c.next) : null)) {
              if (after !== null) q.clearAfterCurrent();
              if (c.next) await music.playLater({ items: [item(c.next)] });
            }
            if (mine !== current) return;
            queuedNext = c.next ? String(c.next) : null;
          }
        } catch (e) {
          if (mine !== current) return;
          post({ kind: "log", message: "step: " + e });
          stepped = false;
        } finally { stepping = null; landed(); }
      }
      const items = [item(c.arg)];
      if (c.next) items.push(item(c.next));
      if (!stepped) {
        replacing++; counted = true;   // until this play is through, in the finally below
        try { await music.setQueue({ items }); }
        catch (e) { if (mine !== current) return; await music.setQueue({ song: c.arg }); items.length = 1; }
        if (mine !== current) return;
        if (items.length > 1) queuedNext = String(c.next);
      }
      // Up next changed while this song was being put in: nothing after it now.
      if (pendingClear) { music.queue.clearAfterCurrent(); queuedNext = null; pendingClear = false; }
      // A Play next chosen while this song was being put in.
      if (pendingRequeue !== null) {
        music.queue.clearAfterCurrent();
        await music.playLater({ items: [item(pendingRequeue)] });
        queuedNext = pendingRequeue; pendingRequeue = null;
      }
      applyVolume();
      await applySink();
      // A seek made while the song was being put in wins over where it was asked to start.
      const startAt = pendingSeek !== null ? pendingSeek : (c.at > 1 ? c.at : 0);
      pendingSeek = null;
      if (holdPaused && !(stepped && music.isPlaying)) {
        // Paused before it started (Space right after Enter, or a crash while
        // paused): loaded, silent, and going on from the right place on resume.
        // (A song stepped to is already sounding, so that one is paused below.)
        resumeAt = startAt; unstarted = true;
      } else {
        unstarted = false;
        const fadeUp = fxNode && eff.fadeIn > 0 && !(stepped && music.isPlaying);
        fxFade(fadeUp ? 0 : 1, 0);
        fxCalm();
        if (!stepped || !music.isPlaying) await music.play();
        applyRate();
        if (fadeUp) fxFade(1, eff.fadeIn);
        // After quick presses MusicKit answers play() before the song is going
        // (measured: 15ms, sound 0.45s later), and the page then reported
        // "stopped" for a song that was starting. Normally this waits for nothing.
        for (let i = 0; i < 100 && mine === current && !holdPaused && !music.isPlaying; i++)
          await new Promise(r => setTimeout(r, 20));
        if (mine !== current) return;
        post({ kind: "log", message: (stepped ? "stepped" : "queued") + " in " + Math.round(performance.now() - began) + "ms" });
        applyVolume();
        if (startAt > 0 && mine === current) await music.seekToTime(startAt);
        if (holdPaused && mine === current) await music.pause();   // paused while play() was starting
      }
    } catch (e) {
      if (mine === current) post({ kind: "error", gen: mine, code: codeOf(e), message: String(e && e.message || e) });
    } finally {
      if (counted) replacing--;
      if (mine === current) { switching = false; lastState = ""; sendState(); }
    }
    return;
  }
  // While a song is being put in, a pause, a resume or a Play next waits for it.
  if (switching && c.gen === current) {
    if (c.command === "pause") { holdPaused = true; return; }
    if (c.command === "resume") { holdPaused = false; return; }
    if (c.command === "requeue") { pendingRequeue = String(c.arg); pendingClear = false; return; }
    if (c.command === "clearnext") { pendingRequeue = null; pendingClear = true; return; }
  }
  // Seeks carry no play number; one made while a song is being put in is kept for it.
  if (switching && c.command === "seekto") { pendingSeek = Math.max(0, parseFloat(c.arg || "0") || 0); return; }
  try {
    switch (c.command) {
      case "pause": holdPaused = true; await settle(); break;
      case "resume": holdPaused = false; await settle(); break;
      case "effects":
        try { Object.assign(eff, JSON.parse(c.arg || "{}")); } catch (e) { post({ kind: "log", message: "effects: " + e }); }
        if (!eff.silOn && skipping) fxCalm();
        applyVolume(); applyRate();
        break;
      case "stop":
        current++; switching = false; queuedNext = null; seekWant = null;
        unstarted = false; resumeAt = 0; pendingSeek = null;
        // A step still landing would start its song after the stop.
        if (stepping) await stepping;
        await music.stop(); break;
      case "seekto":
        // Not playing yet: MusicKit ignores a seek then, so the place is kept for resume.
        if (unstarted) { resumeAt = Math.max(0, parseFloat(c.arg || "0") || 0); break; }
        await seekTo(parseFloat(c.arg || "0")); break;
      case "volume": wantVolume = parseFloat(c.arg || "1"); applyVolume(); break;
      case "device": wantSink = c.arg || ""; await applySink(); break;
      case "append":
        if (c.gen !== current) break;
        await music.playLater({ items: [item(c.arg)] });
        queuedNext = String(c.arg);
        break;
      case "requeue":
        // Play next: whatever was queued after this song gives way to the new choice.
        if (c.gen !== current) break;
        music.queue.clearAfterCurrent();
        await music.playLater({ items: [item(c.arg)] });
        queuedNext = String(c.arg);
        break;
      case "clearnext":
        // Nothing comes next (Up next cleared, repeat one): the song's end is told as an end.
        if (c.gen !== current) break;
        music.queue.clearAfterCurrent();
        queuedNext = null;
        break;
    }
    sendState();
  } catch (e) {
    // Only a song failing to play is a failure (MusicKit's playback error and
    // "play" above). A pause, a skip or a queue change that went wrong is
    // logged: told as a failure, it emptied the app's player while the music
    // went on, out of reach of every key.
    post({ kind: "log", message: c.command + " failed: " + codeOf(e) + " " + String(e && e.message || e) });
  }
};
</script>
<!-- Just the player API, no web-component UI: nothing here is ever shown. -->
<script src="https://js-cdn.music.apple.com/musickit/v3/musickit.js" async onerror="failedToLoad()"></script>
</body>
</html>
""";
}
