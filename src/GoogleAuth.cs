namespace ExplorerNative;

/// <summary>
/// Signing in to Google: the client the program signs in as, the browser sign-in answered on
/// this PC's loopback, and the tokens kept between starts.
/// </summary>
internal static class GoogleAuth
{
    /// <summary>The client id and secret saved in the folder; null when none is saved.</summary>
    public static (string Id, string Secret)? Credentials(string dir) =>
        throw new NotImplementedException("Google Drive");

    /// <summary>
    /// Saves the client id and secret in the folder. Null when saved, else why not; changed
    /// says whether it differs from the one saved before.
    /// </summary>
    public static string? SaveClient(string id, string secret, string dir, out bool changed) =>
        throw new NotImplementedException("Google Drive");
}
