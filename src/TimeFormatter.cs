using System.Globalization;

namespace ExplorerNative;

/// <summary>
/// A modified time as the list shows and speaks it. Today and yesterday are named, so the text
/// depends on the day it was made (the list drops its cached rows at midnight for this).
/// </summary>
internal static class TimeFormatter
{
    /// <summary>
    /// Brief: "Today, 3:45 PM", "Yesterday, 9:12 AM", a weekday and time within the last week,
    /// otherwise the short date. Verbose: the time is always there, with the long date (weekday
    /// included) for anything before yesterday.
    /// </summary>
    public static string Format(DateTime when, bool verbose)
    {
        var culture = CultureInfo.CurrentCulture;
        DateTime today = DateTime.Today;
        DateTime day = when.Date;
        string time = when.ToString("t", culture);
        if (day == today) return "Today, " + time;
        if (day == today.AddDays(-1)) return "Yesterday, " + time;
        if (verbose) return when.ToString("D", culture) + ", " + time;
        // A day of this week is said by its name; a time from the future is a date like any other.
        if (day < today && day > today.AddDays(-7))
            return culture.DateTimeFormat.GetDayName(when.DayOfWeek) + ", " + time;
        return when.ToString("d", culture);
    }
}
