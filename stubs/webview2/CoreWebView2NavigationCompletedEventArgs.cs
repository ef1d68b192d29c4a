// Stand-in for the WebView2 package's end of a navigation: whether the page was found.

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;

    public bool IsSuccess { get; }
}
