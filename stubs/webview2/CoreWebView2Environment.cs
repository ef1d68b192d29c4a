// Stand-in for the WebView2 package's environment. Wine has no WebView2 runtime, so this one is
// its own: it is always there, keeps its profile in the folder it is given, and makes views whose
// page is the stand-in's (PlayerPage).

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Environment
{
    /// <summary>What the stand-in calls itself in place of a browser version.</summary>
    public const string StandInVersion = "0.0.0.0 (stand-in)";

    private CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;

    public string UserDataFolder { get; }

    public string BrowserVersionString => StandInVersion;

    public static string GetAvailableBrowserVersionString(string? browserExecutableFolder = null) => StandInVersion;

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null,
        CoreWebView2EnvironmentOptions? options = null)
    {
        string folder = userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2StandIn");
        Directory.CreateDirectory(Path.Combine(folder, "EBWebView"));
        return Task.FromResult(new CoreWebView2Environment(folder));
    }

    /// <summary>A view for the window; its events come on the thread this is asked from.</summary>
    public Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr ParentWindow) =>
        Task.FromResult(new CoreWebView2Controller(ParentWindow, new CoreWebView2(SynchronizationContext.Current)));
}
