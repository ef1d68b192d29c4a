namespace ExplorerNative;

// What the clock should say about the track that is actually playing, kept out of the
// WebView callback so that the cases being decided here can be tested on their own,
// without a page, and so does the wording that goes with each answer.
internal static class AppleMusicPlayState
{
    // How long after Windows' own transport button was last used before what the page
    // reports is believed at all.
    internal const long OwnToggleSettleMs = 1500;

    // What the page's own report of its play state is taken to mean about whether music
    // is playing, or null where it must not be believed: before the player has been
    // started, or too soon after the button was last pressed.
    internal static bool? WishFromPage(int pageState, bool started, long msSinceOwnToggle)
    {
        // Until the player has been started, or within 1500 ms of the transport button, the page
        // may still report the state from before the press, so nothing is believed.
        if (!started || msSinceOwnToggle < OwnToggleSettleMs)
        {
            return null;
        }
        // Only 2 and 3 are taken as playing and paused; any other state leaves the wish unknown
        // rather than guessing.
        return pageState switch
        {
            2 => true,
            3 => false,
            _ => null,
        };
    }

    // Whether a problem the page reports about the track in progress ought to be
    // announced: only while there is a track in progress.
    internal static bool ErrorMatters(string currentPath) => currentPath.Length > 0;

    // What the controller should say about which track is in progress and how far into
    // it playback is.
    internal static string DescribeNow(string path, string name, double at, double length, bool playing)
    {
        // An empty path is how no track in progress is shown, so it is checked before any length
        // is looked up.
        if (path.Length == 0)
        {
            return "Nothing is playing";
        }
        length = LengthOf(path, length);
        // Without a known length the position is left out, since "1 minute of 0 seconds" would
        // mislead.
        var position = length > 0 ? ", " + AudioPlayer.SpokenTime(at) + " of " + AudioPlayer.SpokenTime(length) : "";
        return (playing ? "" : "Paused, ") + name + position;
    }

    // How long the track in progress is, in seconds: the reported length where there is
    // one, and otherwise the catalogue's figure.
    internal static double LengthOf(string path, double reported) =>
        reported > 0 || path.Length == 0 ? reported : (AppleMusic.ItemAt(path)?.DurationMs ?? 0) / 1000.0;
}
