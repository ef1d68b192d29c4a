using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace ExplorerNative;

/// <summary>Checks the release feed for a newer version, downloads it and starts its installer.</summary>
/// <remarks>
/// The feed is GitHub's "latest release" answer for the project (Settings.UpdateFeed): the tag names
/// the version, the body is the release notes, and the installer is the release's .exe asset, the
/// one naming this PC's processor when there are several. The installer runs silently, is told
/// where to write its log, and closes and starts Explorer Native again itself.
/// </remarks>
internal static class Updater
{
    public sealed record Release(string Version, string Notes, string DownloadUrl);

    /// <summary>This build's version, as people read it.</summary>
    public static string CurrentText { get; } =
        (Assembly.GetEntryAssembly() ?? typeof(Updater).Assembly).GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";

    /// <summary>The installer's log, locked to this account; `--read-log` prints it.</summary>
    public static string LogPath => Path.Combine(Settings.AppDataDir, "install.log");

    // The shared handler, so the feed and the download go through the same connections as the
    // rest of the program's web traffic.
    private static readonly HttpClient Http = new(GoogleNet.Handler, false) { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>The newest release when it is newer than this build; null when this one is the newest.</summary>
    public static async Task<Release?> CheckAsync()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Program.Current.UpdateFeed);
        // GitHub turns away requests that don't say who is asking.
        request.Headers.UserAgent.ParseAdd("ExplorerNative/" + CurrentText);
        request.Headers.Accept.ParseAdd("application/vnd.github+json");
        using var response = await Http.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var feed = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        return Newer(feed.RootElement, CurrentText, RuntimeInformation.ProcessArchitecture);
    }

    /// <summary>
    /// The release a feed answer tells of, when its version is above the current one. Throws
    /// <see cref="InvalidDataException"/> for an answer that is not a release with an installer.
    /// </summary>
    internal static Release? Newer(JsonElement feed, string current, Architecture architecture)
    {
        if (feed.ValueKind != JsonValueKind.Object
            || !feed.TryGetProperty("tag_name", out var tag) || tag.ValueKind != JsonValueKind.String
            || Changelog.ParseOrNull(tag.GetString()!) is not { } version)
            throw new InvalidDataException("The release feed names no version.");
        // v1.2 and 1.2.0 are the same version, so only a higher one counts as new.
        if (Changelog.ParseOrNull(current) is { } mine && version <= mine) return null;

        var installers = new List<(string Name, string Url)>();
        if (feed.TryGetProperty("assets", out var assets) && assets.ValueKind == JsonValueKind.Array)
            foreach (var asset in assets.EnumerateArray())
                if (asset.ValueKind == JsonValueKind.Object
                    && asset.TryGetProperty("name", out var name) && name.GetString() is { } n
                    && n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    && asset.TryGetProperty("browser_download_url", out var url) && url.GetString() is { Length: > 0 } u)
                    installers.Add((n, u));
        if (installers.Count == 0) throw new InvalidDataException("The newest release has no installer.");
        // With an installer for each processor, the one naming this one; otherwise the only one.
        string arch = architecture.ToString();
        var chosen = installers.FirstOrDefault(i => i.Name.Contains(arch, StringComparison.OrdinalIgnoreCase));
        if (chosen.Url is null) chosen = installers[0];

        string notes = feed.TryGetProperty("body", out var body) && body.ValueKind == JsonValueKind.String ? body.GetString()! : "";
        string shown = version.Revision > 0 ? version.ToString(4) : version.ToString(3);
        return new Release(shown, notes.Trim(), chosen.Url);
    }

    /// <summary>Downloads the release's installer into the temporary folder and returns its path.</summary>
    public static async Task<string> DownloadAsync(Release release)
    {
        var uri = new Uri(release.DownloadUrl);
        string name = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));
        if (name.Length == 0) name = $"ExplorerNative-{release.Version}.exe";
        string folder = Path.Combine(Path.GetTempPath(), "ExplorerNative-update");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, name);

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.UserAgent.ParseAdd("ExplorerNative/" + CurrentText);
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        long got;
        // Written beside the final name first, so a broken download never passes for an installer.
        string part = path + ".part";
        await using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
        await using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true))
        {
            await source.CopyToAsync(file).ConfigureAwait(false);
            got = file.Length;
        }
        if (got == 0 || response.Content.Headers.ContentLength is { } length && length != got)
        {
            File.Delete(part);
            throw new InvalidDataException("The update server sent an incomplete file.");
        }
        File.Move(part, path, overwrite: true);
        return path;
    }

    /// <summary>
    /// Starts the downloaded installer, silently. What it did goes into the log at
    /// <see cref="LogPath"/> when it ends, with the installer's own log inside.
    /// </summary>
    public static Process StartInstall(string installer, Release release)
    {
        string ownLog = Path.ChangeExtension(installer, ".log");
        File.Delete(ownLog);
        var info = new ProcessStartInfo(installer) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(installer)! };
        foreach (var argument in new[] { "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/CLOSEAPPLICATIONS", "/RESTARTAPPLICATIONS", "/LOG=" + ownLog })
            info.ArgumentList.Add(argument);
        var log = new StringBuilder()
            .AppendLine($"{DateTime.Now:u} Updating Explorer Native from {CurrentText} to {release.Version}.")
            .AppendLine($"{DateTime.Now:u} Installer: {installer}");
        var process = new Process { StartInfo = info, EnableRaisingEvents = true };
        process.Exited += (_, _) =>
        {
            int code;
            try { code = process.ExitCode; }
            catch (InvalidOperationException) { return; }
            log.AppendLine($"{DateTime.Now:u} The installer ended with code {code}.");
            try
            {
                if (File.Exists(ownLog))
                {
                    log.AppendLine("The installer's own log:").AppendLine(File.ReadAllText(ownLog));
                    File.Delete(ownLog);
                }
            }
            catch (IOException e) { log.AppendLine("Its own log could not be read: " + e.Message); }
            WriteLog(log.ToString());
        };
        try
        {
            process.Start();
        }
        catch (Exception e)
        {
            process.Dispose();
            WriteLog(log.AppendLine($"{DateTime.Now:u} The installer could not be started: {e.Message}").ToString());
            throw;
        }
        return process;
    }

    private static void WriteLog(string text)
    {
        try
        {
            Directory.CreateDirectory(Settings.AppDataDir);
            ProtectedFile.WriteAllBytes(LogPath, Encoding.UTF8.GetBytes(text));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException) { }
    }
}
