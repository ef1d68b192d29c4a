namespace ExplorerNative;

/// <summary>What gets announced while something is being copied or moved, and while
/// it is getting there, which are not the same moment: the dialog asks before anything
/// has been read, and without this the answer was silence until the first percentage.</summary>
internal static class TransferText
{
    public const string NothingRunning = "Nothing is being copied or moved right now.";

    /// <summary>The percentage and time left are only added when the total is known;
    /// adding them to an <b>unknown</b> total would be a guess dressed as a fact.</summary>
    public static string Line(string title, TransferProgress? p, bool paused)
    {
        string s = WithCount(title, p);

        if (p is not null && p.TotalKnown)
        {
            s += $", {p.Percent:0} percent";
            // When paused, the time left is left out.
            if (paused) s += ", paused";
            else if (p.Remaining is { } left)
                s += ", " + Left(left);
        }
        else if (paused)
        {
            s += ", paused";
        }
        else if (p is null)
        {
            // Kept distinct, since silence between announcements reads as a frozen dialog.
            s += ", starting";
        }

        return s;
    }

    /// <summary>A batch knows how many it will do before the first one lands, so
    /// this puts the count into a "Copying" or "Moving" title and the very first
    /// report can already say "Copying 12 files".</summary>
    private static string WithCount(string title, TransferProgress? p)
    {
        if (p is null || p.ItemsTotal <= 0) return title;
        foreach (var verb in new[] { "Copying", "Moving" })
        {
            if (title == verb) return verb + " " + NameRules.Items(p.ItemsTotal, "file");
            if (title.StartsWith(verb + " to ", System.StringComparison.Ordinal))
                return verb + " " + NameRules.Items(p.ItemsTotal, "file") + title[verb.Length..];
        }
        return title;
    }

    /// <summary>Time left in words: in minutes under an hour, in hours and minutes above.</summary>
    public static string Left(System.TimeSpan left)
    {
        if (left.TotalSeconds < 60) return "less than a minute left";
        // Rounding can reach 60 here. 59.6 minutes gives 60 minutes rather than 1 hour.
        if (left.TotalMinutes < 60) return "about " + NameRules.Items((int)System.Math.Round(left.TotalMinutes), "minute") + " left";
        // Hours are truncated, not rounded: 90 minutes gives 1 hour and 30 minutes.
        int hours = (int)left.TotalHours;
        int minutes = left.Minutes;
        return minutes == 0
            ? "about " + NameRules.Items(hours, "hour") + " left"
            : $"about {NameRules.Items(hours, "hour")} and {NameRules.Items(minutes, "minute")} left";
    }

    /// <summary>One line for everything running: how far all of it has got together and,
    /// when nothing is paused and every transfer knows its pace, how long until the last
    /// one is done. A single transfer gets its own line instead.</summary>
    public static string Overall(System.Collections.Generic.IReadOnlyList<(string Title, TransferProgress? Progress, bool Paused)> running)
    {
        if (running.Count == 0) return NothingRunning;
        if (running.Count == 1)
        {
            var (title, progress, isPaused) = running[0];
            return Line(title, progress, isPaused) + ".";
        }

        long done = 0, total = 0;
        // Starts at zero and becomes the largest time left among the transfers. It turns null as
        // soon as any transfer lacks a total, is paused, or has no estimate.
        System.TimeSpan? slowest = System.TimeSpan.Zero;
        int paused = 0;
        foreach (var (_, p, isPaused) in running)
        {
            if (isPaused) paused++;
            // A transfer without a byte total adds nothing to the overall percentage.
            if (p is null || p.BytesTotal <= 0) { slowest = null; continue; }
            done += p.BytesDone;
            total += p.BytesTotal;
            if (isPaused || p.Remaining is not { } left) { slowest = null; continue; }
            if (slowest is { } current && left > current) slowest = left;
        }

        string s = $"{running.Count} transfers are running";
        // Clamped in case the bytes done run past the total.
        if (total > 0) s += $", {System.Math.Clamp(done * 100.0 / total, 0, 100):0} percent done in all";
        if (paused == running.Count) s += ", all paused";
        else if (paused > 0) s += $", {paused} paused";
        else if (slowest is { } left && left > System.TimeSpan.Zero) s += ", " + Left(left);
        return s + ".";
    }
}
