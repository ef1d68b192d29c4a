// Stand-in for the WebView2 package's process failure. The stand-in runs no browser process of
// its own, so it never raises one.

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) => ProcessFailedKind = kind;

    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
}
