namespace ExplorerNative;

/// <summary>Paths typed in the forms Drive gives them, turned into paths on the letter.</summary>
internal static class DrivePaths
{
    /// <summary>
    /// A typed path in a form Drive gives it becomes the path on the letter; anything else comes
    /// back as it was typed.
    /// </summary>
    /// <remarks>No Drive form is recognised yet (issue "Google Drive"), so every path comes back
    /// as typed.</remarks>
    public static string Normalise(string typed) => typed;
}
