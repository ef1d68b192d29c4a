// Stand-in for the page Explorer Native's Apple Music player loads: what its MusicKit page does
// with the player's calls, done without a browser. window.amConfigure checks the sign-in with
// Apple Music's web service and says "ready"; window.amCommand plays, pauses, resumes, stops,
// seeks and queues the song after. While a song plays the page says where it is about once a
// second, from the song's length the web service gives; at its end it goes on to the queued song
// ("advanced") or says "ended"; a song the service gives no playParams for (one that can't be
// played) is an error, as MusicKit's is. No sound is made.
//
// The web service is the one named by the environment variable WEBVIEW2_STANDIN_MUSIC_API (the
// stand-in in stubs/applemusic), asked with the tokens amConfigure was given.

using System.Globalization;
using System.Net;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

internal sealed class PlayerPage
{
    public const string ApiVariable = "WEBVIEW2_STANDIN_MUSIC_API";
    // MusicKit's playback states, as the page reports them.
    private const int Playing = 2, Paused = 3, Stopped = 4, Completed = 10;
    private const int TickMs = 250;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly CoreWebView2 _view;
    private string _api = "", _developerToken = "", _userToken = "", _storefront = "us";
    private bool _configured, _closed, _clock;
    // The player's number for the song put in last, and what that song is doing.
    private int _current;
    private string? _song, _queuedNext;
    private double _position, _duration, _speed = 1;
    private bool _playing, _ended, _moving;
    // While a song is being put in: what came for it meanwhile.
    private bool _switching, _holdPaused, _pendingClear;
    private string? _pendingRequeue;
    private double? _pendingSeek;
    private string _lastState = "";

    public PlayerPage(CoreWebView2 view) => _view = view;

    public void Close() => _closed = true;

    // ---------------------------------------------------------------- window.amConfigure

    public async void Configure(string json)
    {
        try
        {
            using (var doc = JsonDocument.Parse(json))
            {
                _developerToken = Text(doc.RootElement, "developerToken") ?? "";
                _userToken = Text(doc.RootElement, "userToken") ?? "";
            }
            _api = (Environment.GetEnvironmentVariable(ApiVariable) ?? "").Trim().TrimEnd('/');
            if (_api.Length == 0)
            {
                Post(new { kind = "error", message = "MusicKit could not be loaded: " + ApiVariable + " does not name Apple Music's web service." });
                return;
            }
            using var reply = await SendAsync("/v1/me/account?meta=subscription");
            bool authorized = reply.IsSuccessStatusCode;
            if (authorized)
            {
                using var doc = JsonDocument.Parse(await reply.Content.ReadAsStringAsync());
                if (doc.RootElement.TryGetProperty("meta", out var meta) && meta.TryGetProperty("subscription", out var subscription)
                    && Text(subscription, "storefront") is { Length: > 0 } storefront)
                    _storefront = storefront;
            }
            else if (reply.StatusCode is not (HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden))
            {
                Post(new { kind = "error", message = "MusicKit could not be loaded from Apple." });
                return;
            }
            _configured = true;
            RunClock();
            Post(new { kind = "ready", authorized });
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            Post(new { kind = "error", message = "MusicKit could not be loaded from Apple." });
        }
    }

    // ---------------------------------------------------------------- window.amCommand

    public async void Command(string json)
    {
        string command, arg;
        string? next;
        int gen;
        double at;
        bool paused;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var c = doc.RootElement;
            command = Text(c, "command") ?? "";
            arg = Text(c, "arg") ?? "";
            next = Text(c, "next");
            gen = c.TryGetProperty("gen", out var g) && g.TryGetInt32(out int n) ? n : 0;
            at = c.TryGetProperty("at", out var a) && a.TryGetDouble(out double d) ? d : 0;
            paused = c.TryGetProperty("paused", out var p) && p.ValueKind == JsonValueKind.True;
        }
        catch (JsonException) { return; }
        if (!_configured) { Post(new { kind = "error", gen = gen != 0 ? gen : _current, message = "The player isn't ready." }); return; }
        if (command == "play") { await PlayAsync(arg, gen, next, at, paused); return; }
        // While a song is being put in, a pause, a resume or a change of what follows waits for it.
        if (_switching && gen == _current)
        {
            switch (command)
            {
                case "pause": _holdPaused = true; return;
                case "resume": _holdPaused = false; return;
                case "requeue": _pendingRequeue = arg; _pendingClear = false; return;
                case "clearnext": _pendingRequeue = null; _pendingClear = true; return;
            }
        }
        if (_switching && command == "seekto") { _pendingSeek = Seconds(arg); return; }
        switch (command)
        {
            case "pause": _playing = false; break;
            case "resume": if (_song is not null && !_ended) _playing = true; break;
            case "stop":
                _current++;
                _switching = false;
                _song = _queuedNext = null;
                _playing = _ended = false;
                _position = _duration = 0;
                break;
            case "seekto": if (_song is not null) _position = Math.Clamp(Seconds(arg), 0, Math.Max(0, _duration)); break;
            case "effects": _speed = SpeedIn(arg); break;
            case "append" or "requeue": if (gen == _current) _queuedNext = arg; break;
            case "clearnext": if (gen == _current) _queuedNext = null; break;
            // The volume and the output device change only what is heard, and nothing is heard.
            case "volume" or "device": break;
        }
        SendState();
    }

    private async Task PlayAsync(string id, int gen, string? next, double at, bool paused)
    {
        _current = gen;
        _switching = true;
        _playing = false;
        _queuedNext = _pendingRequeue = null;
        _holdPaused = paused;
        _pendingClear = false;
        _pendingSeek = null;
        try
        {
            var song = await LookUpAsync(id);
            if (gen != _current) return;
            if (song is not { Playable: true })
            {
                _song = null;
                Post(new { kind = "error", gen, code = "CONTENT_UNAVAILABLE", message = "The song isn't available in this storefront." });
                return;
            }
            _song = id;
            _duration = song.Value.Seconds;
            _position = Math.Clamp(_pendingSeek ?? (at > 1 ? at : 0), 0, _duration);
            _ended = false;
            _queuedNext = _pendingClear ? null : _pendingRequeue ?? next;
            _playing = !_holdPaused;
        }
        catch (PageError e)
        {
            if (gen == _current) Post(new { kind = "error", gen, code = e.Code, message = e.Message });
        }
        finally
        {
            if (gen == _current)
            {
                _switching = false;
                _lastState = "";
                SendState();
            }
        }
    }

    // ---------------------------------------------------------------- the clock

    /// <summary>Moves the song on as time passes, says where it is, and deals with its end.</summary>
    private async void RunClock()
    {
        if (_clock) return;
        _clock = true;
        long last = Environment.TickCount64;
        while (!_closed)
        {
            // Comes back on the view's thread, as the page's own timers do.
            await Task.Delay(TickMs);
            long now = Environment.TickCount64;
            double passed = (now - last) / 1000.0;
            last = now;
            if (!_playing || _switching || _moving || _song is null) continue;
            _position += passed * _speed;
            if (_duration > 0 && _position >= _duration)
            {
                _position = _duration;
                await EndOfSongAsync();
            }
            SendState();
        }
    }

    /// <summary>A song ran out: on to the queued song when there is one, else the end is told.</summary>
    private async Task EndOfSongAsync()
    {
        int gen = _current;
        string? next = _queuedNext;
        if (next is null)
        {
            _playing = false;
            _ended = true;
            SendState();
            Post(new { kind = "ended", gen });
            return;
        }
        _moving = true;
        try
        {
            (double Seconds, bool Playable)? song;
            try { song = await LookUpAsync(next); }
            catch (PageError e)
            {
                if (gen != _current) return;
                _playing = false;
                _ended = true;
                SendState();
                Post(new { kind = "error", gen, code = e.Code, message = e.Message });
                return;
            }
            if (gen != _current) return;
            if (song is not { Playable: true })
            {
                // MusicKit stops on a queued song it can't play and says why.
                _playing = false;
                _ended = true;
                _queuedNext = null;
                SendState();
                Post(new { kind = "error", gen, code = "CONTENT_UNAVAILABLE", message = "The song isn't available in this storefront." });
                return;
            }
            _song = next;
            _queuedNext = null;
            _position = 0;
            _duration = song.Value.Seconds;
            _ended = false;
            Post(new { kind = "advanced", gen, id = next });
        }
        finally { _moving = false; }
    }

    private void SendState()
    {
        if (_switching || _closed) return;
        int state = _playing ? Playing : _ended ? Completed : _song is null ? Stopped : Paused;
        // Only a change of state or of the whole second, as the page sends.
        string key = _playing + "|" + state + "|" + Math.Floor(_position) + "|" + Math.Floor(_duration);
        if (key == _lastState) return;
        _lastState = key;
        Post(new { kind = "state", gen = _current, playing = _playing, state, position = _position, duration = _duration });
    }

    // ---------------------------------------------------------------- the web service

    /// <summary>A song's length and whether it can be played; null when the service has no such song.</summary>
    private async Task<(double Seconds, bool Playable)?> LookUpAsync(string id)
    {
        bool library = id.StartsWith("i.", StringComparison.Ordinal);
        string path = library ? "/v1/me/library/songs/" + Uri.EscapeDataString(id)
            : "/v1/catalog/" + Uri.EscapeDataString(_storefront) + "/songs/" + Uri.EscapeDataString(id);
        JsonElement attributes;
        try
        {
            using var reply = await SendAsync(path);
            if (reply.StatusCode == HttpStatusCode.NotFound) return null;
            if (reply.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new PageError("AUTHORIZATION_ERROR", "The user is not authorized to play this song.");
            if (!reply.IsSuccessStatusCode) throw new PageError("MEDIA_PLAYBACK", "Apple Music answered " + (int)reply.StatusCode + ".");
            using var doc = JsonDocument.Parse(await reply.Content.ReadAsStringAsync());
            if (!doc.RootElement.TryGetProperty("data", out var data) || data.GetArrayLength() == 0
                || !data[0].TryGetProperty("attributes", out var found)) return null;
            attributes = found.Clone();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new PageError("NETWORK_ERROR", "Failed to fetch: " + e.Message);
        }
        catch (JsonException) { return null; }
        double seconds = attributes.TryGetProperty("durationInMillis", out var ms) && ms.TryGetDouble(out double millis) ? millis / 1000 : 0;
        if (!attributes.TryGetProperty("playParams", out var play)) return (seconds, false);
        // A library copy plays as the catalogue's song it stands for, when it stands for one.
        if (library && Text(play, "catalogId") is { Length: > 0 } catalogId)
            return await LookUpAsync(catalogId) is { } catalogue ? (seconds, catalogue.Playable) : (seconds, false);
        return (seconds, true);
    }

    private async Task<HttpResponseMessage> SendAsync(string path)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, _api + path);
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _developerToken);
        request.Headers.TryAddWithoutValidation("Music-User-Token", _userToken);
        request.Headers.TryAddWithoutValidation("media-user-token", _userToken);
        return await Http.SendAsync(request);
    }

    // ---------------------------------------------------------------- small things

    private void Post(object message)
    {
        if (!_closed) _view.PostWebMessage(JsonSerializer.Serialize(message));
    }

    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    private static double Seconds(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double at) && at > 0 ? at : 0;

    /// <summary>The playing speed the effects ask for (the audio element's rate on the page).</summary>
    private static double SpeedIn(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("speed", out var speed) && speed.TryGetDouble(out double rate) && rate > 0
                ? Math.Clamp(rate, 0.0625, 16) : 1;
        }
        catch (JsonException) { return 1; }
    }

    private sealed class PageError(string code, string message) : Exception(message)
    {
        public string Code { get; } = code;
    }
}
