using System.Drawing;
using Microsoft.Win32;

namespace ExplorerNative;

/// <summary>Text size the user asked Windows for, beyond what the screen's DPI already scales.</summary>
internal static class AppFonts
{
    /// <summary>
    /// The factor a form is scaled by for Windows' "Make text bigger" setting (100 to 225
    /// percent); one both ways when it is not set.
    /// </summary>
    public static SizeF Scale
    {
        get
        {
            float factor = 1f;
            try
            {
                if (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Accessibility", "TextScaleFactor", null) is int percent
                    && percent is >= 100 and <= 225)
                    factor = percent / 100f;
            }
            catch (Exception)
            {
                // A registry that can't be read leaves the text as it is.
            }
            return new SizeF(factor, factor);
        }
    }
}
