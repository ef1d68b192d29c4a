namespace ExplorerNative;

/// <summary>
/// The in-app player: its arithmetic for volume, and how a time is said.
/// </summary>
internal sealed class AudioPlayer
{
    /// <summary>
    /// A time in whole seconds, as words: "0 seconds", "1 minute 5 seconds", "2 hours 3 minutes".
    /// Parts that are zero are left out, except a lone "0 seconds".
    /// </summary>
    public static string SpokenTime(double seconds)
    {
        static string Plural(long n, string word) => n == 1 ? $"{n} {word}" : $"{n} {word}s";
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
            seconds = 0;
        // Rounded once before splitting, so 59.6 s is "1 minute", never "60 seconds".
        long whole = (long)Math.Round(seconds);
        long hours = whole / 3600, minutes = whole / 60 % 60, secs = whole % 60;
        var parts = new List<string>(3);
        if (hours > 0) parts.Add(Plural(hours, "hour"));
        if (minutes > 0) parts.Add(Plural(minutes, "minute"));
        if (secs > 0 || parts.Count == 0) parts.Add(Plural(secs, "second"));
        return string.Join(" ", parts);
    }

    /// <summary>How many times louder than the file the volume percentage plays it.</summary>
    public static double GainFor(int percent) =>
        throw new NotImplementedException("Audio playback");

    /// <summary>The multiplier for a volume percentage on the given curve.</summary>
    public static double DirectGain(int percent, VolumeCurve curve) =>
        throw new NotImplementedException("Audio playback");
}
