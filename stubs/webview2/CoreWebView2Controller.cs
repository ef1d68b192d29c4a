// Stand-in for the WebView2 package's controller: where the view sits in its window (nothing is
// drawn), and closing it, which ends its page.

using System.Drawing;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Controller
{
    internal CoreWebView2Controller(IntPtr parentWindow, CoreWebView2 view)
    {
        ParentWindow = parentWindow;
        CoreWebView2 = view;
    }

    public IntPtr ParentWindow { get; set; }

    public Rectangle Bounds { get; set; }

    public bool IsVisible { get; set; }

    public CoreWebView2 CoreWebView2 { get; }

    public void Close() => CoreWebView2.Close();
}
