namespace ExplorerNative;

/// <summary>Tells of a newer version and asks whether to install it.</summary>
internal sealed class UpdateForm : Form
{
    public UpdateForm(Updater.Release release) => throw new NotImplementedException("Preferences, settings export and import");
}
