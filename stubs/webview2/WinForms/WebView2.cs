// Stand-in for the WebView2 package's Windows Forms namespace, which the program imports but
// takes nothing from: the namespace exists, with no control in it.

namespace Microsoft.Web.WebView2.WinForms;

internal static class WebView2
{
}
