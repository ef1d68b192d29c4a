/*
 * Lists the Windows default first, then the WASAPI devices, and stores the chosen device's id.
 */
namespace ExplorerNative;

/// <summary>Audio › Output device: which of the computer's sound devices the player plays on.</summary>
internal sealed class AudioDeviceForm : AudioDialog
{
    private readonly List<(string Id, string Name)> _devices;

    public AudioDeviceForm(Settings settings) : base("Output device", settings)
    {
        // The empty id stands for the Windows default.
        _devices = [("", "The Windows default device"), .. WasapiPlayback.Devices()];
        // An unknown saved id gives −1, which becomes the default row.
        int chosen = Math.Max(0, _devices.FindIndex(d => d.Id == Result.AudioOutputDeviceId));
        AddChoice("&Play on:", _devices.Select(d => d.Name).ToList(), chosen, i => Result.AudioOutputDeviceId = _devices[i].Id);
    }

    /// <summary>
    /// An unmatched id yields a default tuple with a null Name, so the default row's name is shown.
    /// </summary>
    public override string Said => "Playing on " + (_devices.FirstOrDefault(d => d.Id == Result.AudioOutputDeviceId).Name ?? _devices[0].Name);
}
