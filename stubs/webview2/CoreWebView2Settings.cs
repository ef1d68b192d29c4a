// Stand-in for the WebView2 package's per-view settings the program switches off. The stand-in
// shows nothing, so they are only kept.

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;

    public bool AreDefaultContextMenusEnabled { get; set; } = true;

    public bool IsStatusBarEnabled { get; set; } = true;
}
