/*
 * Edits Result's limiter switch, its whole-range option, its ceiling and its attack and release
 * times.
 */
namespace ExplorerNative;

/// <summary>Audio › Peak limiter: keeps the loudest moments under a ceiling when the volume is above 100 percent.</summary>
internal sealed class AudioLimiterForm : AudioDialog
{
    public AudioLimiterForm(Settings settings) : base("Peak limiter", settings)
    {
        AddCheck("&Limit peaks", Result.AudioLimiter, v => Result.AudioLimiter = v);
        AddCheck("Limit at &every volume, not only above 100 percent (quiet passages are raised too)", Result.AudioLimiterWholeRange, v => Result.AudioLimiterWholeRange = v);
        // The ceiling runs from 10 to 100 percent.
        AddNumber("&Ceiling, in percent of full scale:", Result.AudioLimiterCeilingPercent, 10, 100, v => Result.AudioLimiterCeilingPercent = v);
        // Attack runs from 10 microseconds to 100,000, which is a tenth of a second; release runs
        // from 1 to 5000 milliseconds.
        AddNumber("&Attack, in microseconds:", Result.AudioLimiterAttackMicroseconds, 10, 100000, v => Result.AudioLimiterAttackMicroseconds = v);
        AddNumber("&Release, in milliseconds:", Result.AudioLimiterReleaseMilliseconds, 1, 5000, v => Result.AudioLimiterReleaseMilliseconds = v);
    }

    public override string Said => Result.AudioLimiter ? $"Peak limiter on, ceiling {Result.AudioLimiterCeilingPercent} percent" : "Peak limiter off";
}
