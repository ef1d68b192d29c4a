namespace ExplorerNative.Tests;

/// <summary>
/// Puts this account's settings file back as it was when the test is done: jobs that save
/// settings write the same file every start of the program reads.
/// </summary>
internal sealed class KeptSettings : IDisposable
{
    private static readonly string File = Path.Combine(Settings.AppDataDir, "settings.json");
    private readonly byte[]? _bytes = System.IO.File.Exists(File) ? System.IO.File.ReadAllBytes(File) : null;

    public void Dispose()
    {
        if (_bytes is null) System.IO.File.Delete(File);
        else System.IO.File.WriteAllBytes(File, _bytes);
    }
}
