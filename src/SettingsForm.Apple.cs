/*
 * Adds the Apple Music sign-in controls below the page's reflected fields. Paste and Load both
 * hand raw text to the local Take. Take pulls out the media-user-token with
 * AppleMusic.TokenFromCookiesText, stores it in Result.AppleMusicToken and mirrors it into the
 * token box. Check sends whatever token Result holds to AppleMusic.CheckSignInAsync and shows the
 * answer. Every outcome is written to one read-only status box. The constructor calls this after
 * AddFields, so the token box already exists to be found.
 */
namespace ExplorerNative;

/// <summary>
/// Preferences, Apple Music: the sign-in. The media-user-token can be typed or pasted into its box,
/// pasted from the clipboard as music.apple.com's cookies, or read out of a cookies.txt file; Check
/// asks Apple Music whether it takes it.
/// </summary>
internal sealed partial class SettingsForm
{
    partial void AddAppleMusicControls(FlowLayoutPanel page)
    {
        // FieldFor wraps each text box in a row panel, so the search looks at each page control
        // and, one level down, at that control's children (Prepend puts the row itself first). The
        // result is null when no AppleMusicToken field is on the page, and Take then updates only
        // Result.
        var box = page.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>().Prepend(c))
            .OfType<TextBox>().FirstOrDefault(c => c.Name == nameof(Settings.AppleMusicToken));
        // A read-only, borderless multiline text box is used rather than a label, with TabStop on,
        // so the keyboard can reach the status and its text can be selected.
        var state = new TextBox
        {
            ReadOnly = true,
            TabStop = true,
            Multiline = true,
            WordWrap = true,
            BorderStyle = BorderStyle.None,
            Width = Math.Max(420, page.ClientSize.Width - page.Padding.Horizontal - 12),
            Height = 48,
            AccessibleName = "Apple Music sign-in",
            Text = Result.AppleMusicToken.Trim().Length > 0
                ? "A sign-in is saved. Check it to hear whether Apple Music still takes it."
                : "Not signed in. Paste your media-user-token, or load music.apple.com's cookies from a cookies.txt file.",
        };

        // The token, however it came: the box shows it (hidden) and Result keeps it.
        void Take(string? text, string from)
        {
            // A null text (a clipboard that could not be read) skips parsing. Both a null and an
            // empty token leave Result and the box as they were.
            string? token = text is null ? null : AppleMusic.TokenFromCookiesText(text);
            if (string.IsNullOrEmpty(token))
            {
                state.Text = $"There is no media-user-token for music.apple.com in {from}.";
                return;
            }
            // Setting box.Text also fires the TextChanged handler that FieldFor attached, which
            // writes the same setting again, so the box and Result agree.
            Result.AppleMusicToken = token;
            if (box is not null) box.Text = token;
            state.Text = $"Took the sign-in from {from}. Check it, or press OK to use it.";
        }

        var paste = new Button { Text = "&Paste sign-in from the clipboard", AutoSize = true };
        paste.Click += (_, _) =>
        {
            string? text;
            // Clipboard.GetText throws ExternalException when the clipboard cannot be opened; that
            // is treated the same as text with no token in it.
            try { text = Clipboard.GetText(); }
            catch (System.Runtime.InteropServices.ExternalException) { text = null; }
            Take(text, "the clipboard");
        };

        var load = new Button { Text = "&Load cookies.txt…", AutoSize = true };
        load.Click += (_, _) =>
        {
            using var open = new OpenFileDialog
            {
                Title = "Load music.apple.com's cookies",
                Filter = "Cookie files (*.txt)|*.txt|All files (*.*)|*.*",
                CheckFileExists = true,
            };
            if (open.ShowDialog(this) != DialogResult.OK) return;
            string text;
            // Only read and permission failures are caught and reported in the status; any other
            // exception is not caught here.
            try { text = File.ReadAllText(open.FileName); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                state.Text = "That file could not be read: " + e.Message;
                return;
            }
            // Only the file's name, without its folder, goes into the status message.
            Take(text, Path.GetFileName(open.FileName));
        };

        var check = new Button { Text = "C&heck the sign-in", AutoSize = true };
        check.Click += async (_, _) =>
        {
            // The button is disabled while the request is out, so it cannot be started a second
            // time.
            check.Enabled = false;
            state.Text = "Asking Apple Music…";
            string said;
            try
            {
                // When the 30-second deadline passes, the cancellation surfaces as
                // OperationCanceledException and is reported as a slow answer. The token that is
                // checked is the one in Result, which the box updates as you type.
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                said = await AppleMusic.CheckSignInAsync(Result.AppleMusicToken, deadline.Token);
            }
            catch (AppleMusicException e) { said = e.Message; }
            catch (OperationCanceledException) { said = "Apple Music took too long to answer."; }
            // The form may have closed during the await; in that case its controls are left alone.
            if (IsDisposed) return;
            state.Text = said;
            // Read out with the button when the focus comes back to it.
            check.AccessibleDescription = said;
            check.Enabled = true;
            // Focus goes back to the button so that the AccessibleDescription just set is read out
            // with it.
            check.Focus();
        };

        // The page flows top-down, so the order of these calls is the on-screen order: the three
        // buttons, then the status.
        page.Controls.Add(paste);
        page.Controls.Add(load);
        page.Controls.Add(check);
        page.Controls.Add(state);
    }
}
