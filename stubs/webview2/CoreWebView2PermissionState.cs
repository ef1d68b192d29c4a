// Stand-in for the WebView2 package's answers to a permission request.

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2PermissionState
{
    Default,
    Allow,
    Deny,
}
