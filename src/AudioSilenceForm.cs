/*
 * Edits how silences are shortened: the switch, the level counted as silence, the shortest silence
 * affected, how much of each silence is kept, and the fades around it.
 */
namespace ExplorerNative;

/// <summary>Audio › Shorten silences: long quiet stretches are passed over, leaving a little of each.</summary>
internal sealed class AudioSilenceForm : AudioDialog
{
    public AudioSilenceForm(Settings settings) : base("Shorten silences", settings)
    {
        AddCheck("&Shorten silences", Result.AudioSilenceReduction, v => Result.AudioSilenceReduction = v);
        // The threshold is stored as a negative number of decibels but is shown as a positive one.
        // A stored -40 shows as 40, and typing 50 stores -50, so the box's range of 6 to 90 covers
        // -6 to -90 decibels.
        AddNumber("Quieter than this many &decibels below full scale is silence:", -Result.AudioSilenceThresholdDecibels, 6, 90, v => Result.AudioSilenceThresholdDecibels = -v);
        AddNumber("Only silences longer than this many &milliseconds are shortened:", Result.AudioSilenceMinimumMilliseconds, 50, 10000, v => Result.AudioSilenceMinimumMilliseconds = v);
        // 0 leaves no silence at all; up to 5000 milliseconds of each silence can be kept.
        AddNumber("Milliseconds of each silence still &played:", Result.AudioSilenceLeaveMilliseconds, 0, 5000, v => Result.AudioSilenceLeaveMilliseconds = v);
        AddNumber("Fade &out into a silence, in milliseconds:", Result.AudioSilenceFadeOutMilliseconds, 0, 1000, v => Result.AudioSilenceFadeOutMilliseconds = v);
        AddNumber("Fade &in after it, in milliseconds:", Result.AudioSilenceFadeInMilliseconds, 0, 1000, v => Result.AudioSilenceFadeInMilliseconds = v);
    }

    public override string Said => Result.AudioSilenceReduction ? "Silences shortened" : "Silences played in full";
}
