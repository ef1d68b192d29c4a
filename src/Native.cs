using System.Runtime.InteropServices;

namespace ExplorerNative;

/// <summary>Questions asked of Windows directly.</summary>
internal static class Native
{
    private const uint SPI_GETSCREENREADER = 0x0046;

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SystemParametersInfo(uint action, uint param, [MarshalAs(UnmanagedType.Bool)] out bool value, uint winIni);

    /// <summary>Whether a screen reader has told Windows it is running.</summary>
    public static bool ScreenReaderRunning()
    {
        try
        {
            return SystemParametersInfo(SPI_GETSCREENREADER, 0, out bool running, 0) && running;
        }
        catch (Exception)
        {
            // No user32 to ask: nobody has said a screen reader runs.
            return false;
        }
    }
}
