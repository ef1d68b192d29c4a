namespace ExplorerNative;

/// <summary>Paths typed in the forms Drive gives them, turned into paths on the letter.</summary>
internal static class DrivePaths
{
    /// <summary>The letter Google Drive shows on, such as "G:"; null while it has none.</summary>
    internal static string? Letter { get; set; }

    /// <summary>
    /// A typed path in a form Drive gives it becomes the path on the letter; anything else comes
    /// back as it was typed.
    /// </summary>
    /// <remarks>Drive names a place "My Drive/Folder/File" (as a synced pair keeps it, with slashes
    /// or backslashes), and Google's own desktop program shows it as "X:\My Drive\Folder\File";
    /// both become "G:\Folder\File" on the letter.</remarks>
    public static string Normalise(string typed)
    {
        if (Letter is not { Length: > 0 } letter || string.IsNullOrWhiteSpace(typed)) return typed;
        string text = typed.Trim().Trim('"');
        const string MyDrive = "My Drive";
        // "X:\My Drive..." from the desktop program: the letter it used is dropped, unless that
        // is a folder on this PC.
        if (text.Length > 3 && char.IsAsciiLetter(text[0]) && text[1] == ':' && text[2] is '\\' or '/')
        {
            if (Directory.Exists(text)) return typed;
            text = text[3..];
        }
        if (!text.StartsWith(MyDrive, StringComparison.OrdinalIgnoreCase)) return typed;
        string rest = text[MyDrive.Length..];
        if (rest.Length > 0 && rest[0] is not ('\\' or '/')) return typed;
        rest = rest.Replace('/', '\\').Trim('\\');
        return letter.TrimEnd('\\') + "\\" + rest;
    }
}
