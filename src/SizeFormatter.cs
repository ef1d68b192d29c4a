using System.Globalization;

namespace ExplorerNative;

/// <summary>A byte count as the list shows and speaks it: "1.5 megabytes", or "1.5 MB" abbreviated.</summary>
internal static class SizeFormatter
{
    private static readonly string[] Words = { "byte", "kilobyte", "megabyte", "gigabyte", "terabyte", "petabyte", "exabyte" };
    private static readonly string[] Short = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB" };

    /// <summary>
    /// Units of 1,024, as Windows counts them. Below ten of a unit one decimal is kept ("1.5 MB"),
    /// from ten on none ("15 MB"); a whole value drops its ".0". A negative size is not known and
    /// gives an empty string.
    /// </summary>
    public static string Format(long bytes, SizeUnitStyle style)
    {
        if (bytes < 0) return "";
        var culture = CultureInfo.CurrentCulture;
        if (bytes < 1024)
        {
            string count = bytes.ToString("N0", culture);
            return style == SizeUnitStyle.Abbreviated
                ? count + (bytes == 1 ? " byte" : " bytes")
                : count + " " + (bytes == 1 ? Words[0] : Words[0] + "s");
        }

        int unit = 0;
        double value = bytes;
        while (value >= 1024 && unit < Words.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        double shown = value < 10 ? Math.Round(value, 1, MidpointRounding.AwayFromZero) : Math.Round(value, MidpointRounding.AwayFromZero);
        // Rounding can reach the next unit: 1,023.6 KB is said as 1 MB, not 1,024 KB.
        if (shown >= 1024 && unit < Words.Length - 1)
        {
            unit++;
            shown = 1;
        }
        string number = shown.ToString(shown < 10 ? "0.#" : "N0", culture);
        if (style == SizeUnitStyle.Abbreviated) return number + " " + Short[unit];
        return number + " " + Words[unit] + (shown == 1 ? "" : "s");
    }
}
