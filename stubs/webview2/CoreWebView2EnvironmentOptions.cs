// Stand-in for the WebView2 package's environment options: what the program passes is kept.

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2EnvironmentOptions
{
    public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null, string? language = null,
        string? targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false,
        List<object>? customSchemeRegistrations = null)
    {
        AdditionalBrowserArguments = additionalBrowserArguments ?? "";
        Language = language ?? "";
    }

    public string AdditionalBrowserArguments { get; set; }

    public string Language { get; set; }
}
