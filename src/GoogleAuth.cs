using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ExplorerNative;

/// <summary>
/// Signing in to Google: the client the program signs in as, the browser sign-in answered on
/// this PC's loopback, and the tokens kept between starts.
/// </summary>
internal static class GoogleAuth
{
    /// <summary>Google's own API host, the default of <see cref="Settings.GoogleDriveServer"/>.</summary>
    public const string GoogleApiHost = "https://www.googleapis.com";

    private const string Scope = "https://www.googleapis.com/auth/drive";
    private const string ClientFileName = "client.bin";
    private const string SignInFileName = "signin.bin";

    private static readonly HttpClient Http = new(GoogleNet.Handler, false) { Timeout = TimeSpan.FromSeconds(60) };
    private static readonly SemaphoreSlim Renewing = new(1, 1);
    private static string? _access;
    private static long _accessUntil;

    /// <summary>How long the browser sign-in is waited for.</summary>
    internal static TimeSpan SignInWait { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The addresses the clients use, all from the one setting: Google's API host signs in at
    /// Google's sign-in hosts; any other address answers everything itself.
    /// </summary>
    public static (string Api, string Upload, string Auth, string Token, string Revoke) Addresses(string? server)
    {
        string root = string.IsNullOrWhiteSpace(server) ? GoogleApiHost : server.Trim().TrimEnd('/');
        bool google = string.Equals(root, GoogleApiHost, StringComparison.OrdinalIgnoreCase);
        return (root + "/drive/v3/", root + "/upload/drive/v3/",
            (google ? "https://accounts.google.com" : root) + "/o/oauth2/v2/auth",
            (google ? "https://oauth2.googleapis.com" : root) + "/token",
            (google ? "https://oauth2.googleapis.com" : root) + "/revoke");
    }

    /// <summary>The client id and secret saved in the folder; null when none is saved.</summary>
    public static (string Id, string Secret)? Credentials(string dir)
    {
        try
        {
            string path = Path.Combine(dir, ClientFileName);
            if (!File.Exists(path)) return null;
            using var json = JsonDocument.Parse(ProtectedFile.ReadAllBytes(path));
            string? id = json.RootElement.GetProperty("id").GetString();
            string? secret = json.RootElement.GetProperty("secret").GetString();
            return string.IsNullOrEmpty(id) || string.IsNullOrEmpty(secret) ? null : (id, secret);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException
            or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Saves the client id and secret in the folder. Null when saved, else why not; changed
    /// says whether it differs from the one saved before.
    /// </summary>
    public static string? SaveClient(string id, string secret, string dir, out bool changed)
    {
        changed = false;
        id = (id ?? "").Trim();
        secret = (secret ?? "").Trim();
        if (id.Length == 0) return "The client ID is blank.";
        if (secret.Length == 0) return "The client secret is blank.";
        if (id.Any(char.IsWhiteSpace) || !id.EndsWith(".apps.googleusercontent.com", StringComparison.OrdinalIgnoreCase))
            return "That is not a Google client ID: it ends in .apps.googleusercontent.com.";
        if (secret.Any(char.IsWhiteSpace)) return "A client secret has no spaces in it.";
        var before = Credentials(dir);
        try
        {
            Directory.CreateDirectory(dir);
            var bytes = Encoding.UTF8.GetBytes(new JsonObject { ["id"] = id, ["secret"] = secret }.ToJsonString());
            ProtectedFile.WriteAllBytes(Path.Combine(dir, ClientFileName), bytes);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return "It could not be written: " + e.Message;
        }
        // The first client saved changes nothing that was signed in with another.
        changed = before is var (oldId, oldSecret) && (oldId != id || oldSecret != secret);
        return null;
    }

    /// <summary>Whether a sign-in is saved in the folder.</summary>
    public static bool HasSignIn(string dir) => File.Exists(Path.Combine(dir, SignInFileName));

    /// <summary>Forgets the saved sign-in and the token in hand.</summary>
    public static void Forget(string dir)
    {
        lock (Renewing) { _access = null; _accessUntil = 0; }
        try { File.Delete(Path.Combine(dir, SignInFileName)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Signs in through the browser: Google's page sends the browser back to a listener on this
    /// PC's loopback with a code, which is traded for tokens (PKCE keeps the code useless to
    /// anyone else). The tokens are saved for later starts.
    /// </summary>
    public static async Task SignInAsync(string? server, string dir, CancellationToken token)
    {
        var client = Credentials(dir)
            ?? throw new InvalidOperationException("No Google client is set up. Add its ID and secret in Preferences, Google Drive.");
        var at = Addresses(server);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            string redirect = $"http://127.0.0.1:{port}/";
            string verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
            string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            string state = Base64Url(RandomNumberGenerator.GetBytes(16));
            string url = at.Auth + "?" + Query(
                ("client_id", client.Id), ("redirect_uri", redirect), ("response_type", "code"),
                ("scope", Scope), ("code_challenge", challenge), ("code_challenge_method", "S256"),
                ("state", state), ("access_type", "offline"), ("prompt", "consent"));
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();

            using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
            wait.CancelAfter(SignInWait);
            string? code = null;
            while (code is null)
            {
                using var browser = await listener.AcceptTcpClientAsync(wait.Token).ConfigureAwait(false);
                var answer = await ReadRedirect(browser, wait.Token).ConfigureAwait(false);
                // Anything else the browser asks for, such as an icon, is answered and waited past.
                if (answer is null) continue;
                if (answer.TryGetValue("error", out var refused))
                    throw new InvalidOperationException("Google did not sign you in: " + refused);
                if (!answer.TryGetValue("state", out var back) || back != state)
                    throw new InvalidOperationException("The sign-in answer was not the one asked for.");
                if (!answer.TryGetValue("code", out code)) throw new InvalidOperationException("Google sent no sign-in code.");
            }

            using var tokens = await PostForm(at.Token, token,
                ("code", code), ("client_id", client.Id), ("client_secret", client.Secret),
                ("redirect_uri", redirect), ("grant_type", "authorization_code"), ("code_verifier", verifier)).ConfigureAwait(false);
            var root = tokens.RootElement;
            string refresh = root.TryGetProperty("refresh_token", out var r) ? r.GetString() ?? "" : "";
            if (refresh.Length == 0) throw new InvalidOperationException("Google sent no lasting sign-in.");
            Directory.CreateDirectory(dir);
            ProtectedFile.WriteAllBytes(Path.Combine(dir, SignInFileName),
                Encoding.UTF8.GetBytes(new JsonObject { ["refresh"] = refresh }.ToJsonString()));
            Keep(root);
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// A token for Drive's calls: the one in hand while it lasts, else a new one from the saved
    /// sign-in. Throws <see cref="GoogleSignInRequiredException"/> when Google no longer takes it.
    /// </summary>
    public static async Task<string> AccessTokenAsync(string? server, string dir, bool renew, CancellationToken token)
    {
        await Renewing.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (!renew && _access is { } held && Environment.TickCount64 < _accessUntil) return held;
            string? refresh = SavedRefresh(dir);
            var client = Credentials(dir);
            if (refresh is null || client is null) throw new GoogleSignInRequiredException();
            JsonDocument answer;
            try
            {
                answer = await PostForm(Addresses(server).Token, token, ("client_id", client.Value.Id),
                    ("client_secret", client.Value.Secret), ("refresh_token", refresh), ("grant_type", "refresh_token")).ConfigureAwait(false);
            }
            catch (TokenRefusedException)
            {
                Forget(dir);
                throw new GoogleSignInRequiredException();
            }
            using (answer) return Keep(answer.RootElement);
        }
        finally
        {
            Renewing.Release();
        }
    }

    /// <summary>Tells Google to drop the sign-in, then forgets it here whatever Google said.</summary>
    public static async Task SignOutAsync(string? server, string dir)
    {
        string? refresh = SavedRefresh(dir);
        try
        {
            if (refresh is not null)
                (await PostForm(Addresses(server).Revoke, CancellationToken.None, ("token", refresh)).ConfigureAwait(false)).Dispose();
        }
        catch (Exception e) when (e is HttpRequestException or TokenRefusedException or TaskCanceledException or JsonException)
        {
            GoogleDrive.Trace("sign-out: Google was not told (" + e.Message + ")");
        }
        finally
        {
            Forget(dir);
        }
    }

    private static string? SavedRefresh(string dir)
    {
        try
        {
            string path = Path.Combine(dir, SignInFileName);
            if (!File.Exists(path)) return null;
            using var json = JsonDocument.Parse(ProtectedFile.ReadAllBytes(path));
            return json.RootElement.GetProperty("refresh").GetString();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException
            or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    private static string Keep(JsonElement answer)
    {
        string access = answer.GetProperty("access_token").GetString() ?? throw new InvalidOperationException("Google sent no token.");
        int lasts = answer.TryGetProperty("expires_in", out var e) && e.TryGetInt32(out var s) ? s : 3600;
        _access = access;
        // A minute is kept in hand so a token never runs out during a call.
        _accessUntil = Environment.TickCount64 + Math.Max(0, lasts - 60) * 1000L;
        return access;
    }

    /// <summary>The loopback request's query, or null for a request that is not the redirect.</summary>
    private static async Task<Dictionary<string, string>?> ReadRedirect(TcpClient browser, CancellationToken token)
    {
        using var stream = browser.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
        string? line = await reader.ReadLineAsync(token).ConfigureAwait(false);
        // The headers are read through so the browser sees its request taken.
        while (!string.IsNullOrEmpty(await reader.ReadLineAsync(token).ConfigureAwait(false))) { }
        var parts = (line ?? "").Split(' ');
        string target = parts.Length > 1 ? parts[1] : "/";
        int q = target.IndexOf('?');
        var found = new Dictionary<string, string>(StringComparer.Ordinal);
        if (q >= 0)
            foreach (var pair in target[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string key = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
                found[key] = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
            }
        bool redirect = found.ContainsKey("code") || found.ContainsKey("error");
        string page = redirect
            ? "<html><body><h1>Explorer Native</h1><p>You can close this window and go back to Explorer Native.</p></body></html>"
            : "";
        byte[] body = Encoding.UTF8.GetBytes(page);
        string head = (redirect ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found")
            + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head), token).ConfigureAwait(false);
        await stream.WriteAsync(body, token).ConfigureAwait(false);
        return redirect ? found : null;
    }

    private static async Task<JsonDocument> PostForm(string url, CancellationToken token, params (string, string)[] fields)
    {
        using var content = new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)));
        using var answer = await Http.PostAsync(url, content, token).ConfigureAwait(false);
        string text = await answer.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        if (answer.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized
            && text.Contains("invalid_grant", StringComparison.Ordinal))
            throw new TokenRefusedException();
        if (!answer.IsSuccessStatusCode)
            throw new HttpRequestException("Google's sign-in answered " + (int)answer.StatusCode, null, answer.StatusCode);
        return JsonDocument.Parse(text.Length == 0 ? "{}" : text);
    }

    private static string Query(params (string Key, string Value)[] pairs) =>
        string.Join("&", pairs.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Google refused the grant: the sign-in is gone.</summary>
    private sealed class TokenRefusedException : Exception;
}
