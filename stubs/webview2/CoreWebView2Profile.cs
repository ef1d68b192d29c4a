// Stand-in for the WebView2 package's browser profile: the permissions granted ahead, by origin.

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Profile
{
    private readonly Dictionary<(CoreWebView2PermissionKind, string), CoreWebView2PermissionState> _permissions = [];

    public Task SetPermissionStateAsync(CoreWebView2PermissionKind permissionKind, string origin, CoreWebView2PermissionState state)
    {
        _permissions[(permissionKind, origin)] = state;
        return Task.CompletedTask;
    }
}
