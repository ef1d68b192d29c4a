// Stand-in for the WebView2 package's view: navigation to a file in a folder mapped to a host
// name, scripts run on the page, and the page's messages. The only page it runs is the Apple
// Music player's (PlayerPage); its events are raised on the thread the view was made on, later,
// as the browser raises them.

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2
{
    private readonly SynchronizationContext? _ui;
    private readonly Dictionary<string, string> _hosts = new(StringComparer.OrdinalIgnoreCase);
    private readonly PlayerPage _page;
    private bool _closed;

    internal CoreWebView2(SynchronizationContext? ui)
    {
        _ui = ui;
        _page = new PlayerPage(this);
    }

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    // No browser process runs to fail, and the page asks for no permission: these are never raised.
#pragma warning disable CS0067
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
#pragma warning restore CS0067

    /// <summary>The stand-in has no browser process apart from the program's: none to wait for.</summary>
    public uint BrowserProcessId => 0;

    public CoreWebView2Settings Settings { get; } = new();

    public CoreWebView2Profile Profile { get; } = new();

    public string Source { get; private set; } = "about:blank";

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
    {
        if (accessKind == CoreWebView2HostResourceAccessKind.Deny) _hosts.Remove(hostName);
        else _hosts[hostName] = folderPath;
    }

    /// <summary>Loads a page from a mapped folder: it succeeds when the file is there.</summary>
    public void Navigate(string uri)
    {
        Source = uri;
        bool found = Uri.TryCreate(uri, UriKind.Absolute, out var address)
            && _hosts.TryGetValue(address.Host, out var folder)
            && File.Exists(Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
        Later(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(found)));
    }

    /// <summary>
    /// Runs one of the player's calls on the page: window.amConfigure(…) or window.amCommand(…),
    /// each given one JSON object. Both are asynchronous on the page, so the answer comes at once.
    /// </summary>
    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        if (_closed) throw new InvalidOperationException("The view is closed.");
        string script = javaScript.Trim().TrimEnd(';');
        if (Call(script, "window.amConfigure") is { } settings) _page.Configure(settings);
        else if (Call(script, "window.amCommand") is { } command) _page.Command(command);
        else return Task.FromResult("null");
        return Task.FromResult("{}");
    }

    private static string? Call(string script, string function) =>
        script.StartsWith(function + "(", StringComparison.Ordinal) && script.EndsWith(')')
            ? script[(function.Length + 1)..^1]
            : null;

    internal void Close()
    {
        _closed = true;
        _page.Close();
    }

    /// <summary>A message from the page to the host, as chrome.webview.postMessage sends it.</summary>
    internal void PostWebMessage(string json) =>
        Later(() => { if (!_closed) WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json)); });

    internal SynchronizationContext? Ui => _ui;

    private void Later(Action raise)
    {
        if (_ui is not null) _ui.Post(_ => raise(), null);
        else ThreadPool.QueueUserWorkItem(_ => raise());
    }
}
