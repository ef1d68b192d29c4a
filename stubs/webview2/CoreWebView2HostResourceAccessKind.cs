// Stand-in for the WebView2 package's access kinds for a folder mapped to a host name.

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2HostResourceAccessKind
{
    Deny,
    Allow,
    DenyCors,
}
