namespace ExplorerNative;

/// <summary>
/// A song's properties, one row to a line (as SongProperty), with a way to its tags when
/// offerTags is given.
/// </summary>
internal sealed class SongPropertiesForm : Form
{
    public SongPropertiesForm(string path, Func<IWin32Window, Task<bool>>? offerTags) =>
        throw new NotImplementedException("Audio editor, conversion, tags and song properties");
}
