// Stand-in for the WebView2 package's permission kinds, the one the program names.

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2PermissionKind
{
    UnknownPermission,
    Microphone,
}
