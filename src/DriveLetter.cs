using System.Runtime.InteropServices;

namespace ExplorerNative;

/// <summary>Drive letters and what they point at.</summary>
internal static class DriveLetter
{
    /// <summary>
    /// The targets of a device name such as "G:", each ending in a null, the current one first.
    /// Returns the characters written, or zero.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern uint QueryDosDeviceW(string deviceName, char[] targetPath, uint max);
}
