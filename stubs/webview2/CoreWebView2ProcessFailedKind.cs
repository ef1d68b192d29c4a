// Stand-in for the WebView2 package's kinds of process failure, the ones the program names.

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2ProcessFailedKind
{
    BrowserProcessExited,
    RenderProcessExited,
    RenderProcessUnresponsive,
    FrameRenderProcessExited,
}
