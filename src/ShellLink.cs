namespace ExplorerNative;

/// <summary>Windows shortcuts (.lnk files).</summary>
internal static class ShellLink
{
    /// <summary>The name a new shortcut to the target gets, before any number is added.</summary>
    public static string NameFor(string target) =>
        throw new NotImplementedException("File operations and transfers");

    /// <summary>Writes a shortcut to the target at linkPath.</summary>
    public static Task CreateAsync(string target, string linkPath) =>
        throw new NotImplementedException("File operations and transfers");
}
