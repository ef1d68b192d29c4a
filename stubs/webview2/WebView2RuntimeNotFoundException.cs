// Stand-in for the WebView2 package's exception for a missing runtime. The stand-in is its own
// runtime, so nothing here throws it; the program catches it.

namespace Microsoft.Web.WebView2.Core;

public class WebView2RuntimeNotFoundException : Exception
{
    public WebView2RuntimeNotFoundException() { }

    public WebView2RuntimeNotFoundException(string message) : base(message) { }
}
