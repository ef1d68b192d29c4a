/*
 * Shows one check box plus one number box per band, and a Flat button, all editing Result's
 * equaliser settings.
 */
namespace ExplorerNative;

/// <summary>Audio › Equaliser: twenty tone controls, each up to 24 decibels up or down.</summary>
internal sealed class AudioEqualiserForm : AudioDialog
{
    /// <summary>
    /// Kept so that Flat can reach every band's box.
    /// </summary>
    private readonly NumericUpDown[] _bands = new NumericUpDown[Equaliser.Bands];

    public AudioEqualiserForm(Settings settings) : base("Equaliser", settings)
    {
        // A missing band array reads as every band at 0 decibels.
        var levels = Result.AudioEqualiserBands ?? new int[Equaliser.Bands];
        AddCheck("&Use the equaliser", Result.AudioEqualiser, v => Result.AudioEqualiser = v);
        for (int b = 0; b < Equaliser.Bands; b++)
        {
            // A copy per pass, so each lambda keeps its own band index.
            int band = b;
            int hertz = Equaliser.Frequencies[b];
            // 1500 gives "1.5 kilohertz", 1000 gives "1 kilohertz", and 250 gives "250 hertz".
            string name = hertz >= 1000 ? $"{hertz / 1000.0:0.#} kilohertz" : $"{hertz} hertz";
            _bands[b] = AddNumber(name + ", in decibels:", levels[b], -24, 24, v => Level(band, v));
        }
        // Each box set to 0 raises ValueChanged and so calls Level; a box already at 0 raises
        // nothing.
        AddButton("&Flat", () => { foreach (var box in _bands) box.Value = 0; });
    }

    private void Level(int band, int value)
    {
        var levels = Result.AudioEqualiserBands ?? new int[Equaliser.Bands];
        // Builds a new array and stores it back, so whoever held the old array sees no change.
        levels = [.. levels];
        levels[band] = value;
        Result.AudioEqualiserBands = levels;
    }

    public override string Said => Result.AudioEqualiser ? "Equaliser on" : "Equaliser off";
}
