// Stand-in for the WebView2 package's message from the page: the text the page posted.

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    private readonly string _message;

    internal CoreWebView2WebMessageReceivedEventArgs(string message) => _message = message;

    public string TryGetWebMessageAsString() => _message;
}
