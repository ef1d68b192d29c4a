namespace ExplorerNative;

/// <summary>Audio › Speed: how fast the player plays, without changing the pitch.</summary>
internal sealed class AudioSpeedForm : AudioDialog
{
    public AudioSpeedForm(Settings settings) : base("Speed", settings)
    {
        // The rate runs from 25 to 400 percent, a quarter to four times the recorded speed.
        AddNumber("&Speed, in percent (100 is as recorded):", Result.AudioPlaybackRatePercent, 25, 400, v => Result.AudioPlaybackRatePercent = v);
        AddNumber("Each press of &faster or slower moves it by this many percent:", Result.AudioSpeedStepPercent, 1, 100, v => Result.AudioSpeedStepPercent = v);
    }

    public override string Said => $"Speed {Result.AudioPlaybackRatePercent} percent";
}
