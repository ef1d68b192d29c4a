/*
 * Edits a pitch shift of up to an octave (12 semitones) either way, and whether that shift also
 * changes the tempo.
 */
namespace ExplorerNative;

/// <summary>Audio › Pitch: how many semitones higher or lower the player plays.</summary>
internal sealed class AudioPitchForm : AudioDialog
{
    public AudioPitchForm(Settings settings) : base("Pitch", settings)
    {
        AddNumber("&Pitch, in semitones (0 is as recorded):", Result.AudioPitchSemitones, -12, 12, v => Result.AudioPitchSemitones = v);
        AddCheck("The pitch also changes the &speed, as a record played faster does", Result.AudioPitchMovesTempo, v => Result.AudioPitchMovesTempo = v);
    }

    /// <summary>
    /// -3 gives "Pitch down" and passes 3 to NameRules.Items; 0 gives "Pitch as recorded".
    /// </summary>
    public override string Said => Result.AudioPitchSemitones == 0 ? "Pitch as recorded"
        : $"Pitch {(Result.AudioPitchSemitones > 0 ? "up" : "down")} {NameRules.Items(Math.Abs(Result.AudioPitchSemitones), "semitone")}";
}
