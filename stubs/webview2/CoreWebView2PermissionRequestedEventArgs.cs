// Stand-in for the WebView2 package's permission request from the page, whose state the host sets.

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    public CoreWebView2PermissionState State { get; set; }
}
