/*
 * Adds the Google Drive sign-in controls: client ID and secret boxes, sign-in and sign-out
 * buttons, a WinFsp installer button and a status label. The client boxes are filled from
 * credentials saved in GoogleDrive.CredentialsDirectory, not from Result. Sign in first saves the
 * client with GoogleAuth.SaveClient and then runs the browser sign-in. The local Tell writes each
 * outcome to the label and speaks it.
 */
namespace ExplorerNative;

/// <summary>The Google Drive page's own controls: the Google client, signing in and out, and WinFsp.</summary>
internal sealed partial class SettingsForm
{
    partial void AddGoogleDriveControls(FlowLayoutPanel page)
    {
        string dir = GoogleDrive.CredentialsDirectory;
        // When saved is null, both boxes start empty.
        var saved = GoogleAuth.Credentials(dir);
        var id = new TextBox { Width = 420, Text = saved?.Id ?? "", AccessibleName = "Google client ID" };
        var secret = new TextBox { Width = 420, Text = saved?.Secret ?? "", UseSystemPasswordChar = true, AccessibleName = "Google client secret" };
        var status = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            Text = GoogleDrive.HasSavedSignIn ? "Signed in to Google Drive." : "Not signed in to Google Drive.",
        };
        var signIn = new Button { Text = "&Sign in to Google Drive", AutoSize = true };
        var signOut = new Button { Text = "Sign &out of Google Drive", AutoSize = true, Enabled = GoogleDrive.HasSavedSignIn };
        // The button is shown only while WinFsp is not installed.
        var winFsp = new Button { Text = "Install &WinFsp, so Drive can have a letter", AutoSize = true, Visible = !WinFsp.Installed };

        void Tell(string text)
        {
            status.Text = text;
            Speech.Speak(text);
        }

        signIn.Click += async (_, _) =>
        {
            // SaveClient returns a message when it refuses the ID and secret, and focus then goes
            // back to the ID box. Its out parameter reports whether the saved client differs from
            // the one just given.
            if (GoogleAuth.SaveClient(id.Text, secret.Text, dir, out bool changed) is { } refused)
            {
                Tell(refused);
                id.Focus();
                return;
            }
            // When the client changes, any saved sign-in is forgotten before the new sign-in
            // starts.
            if (changed && GoogleDrive.HasSavedSignIn) GoogleDrive.ForgetSignIn();
            signIn.Enabled = false;
            Tell("Sign in to Google in your browser.");
            try
            {
                // The token passed here sets no deadline. If the sign-in is cancelled, the message
                // says the browser did not come back in time.
                await GoogleAuth.SignInAsync(Result.GoogleDriveServer, dir, CancellationToken.None);
                Tell(Result.GoogleDriveEnabled ? "Signed in to Google Drive."
                    : "Signed in to Google Drive. Switch Google Drive on to see it as a drive.");
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // The trailing period is trimmed and one is added back. For example, "Access
                // denied." becomes "Not signed in: Access denied."
                Tell("Not signed in: " + (e is OperationCanceledException ? "the browser did not come back in time" : e.Message.TrimEnd('.')) + ".");
            }
            finally
            {
                // The finally block runs even after the form has closed, so the buttons are
                // touched only while it is open. The sign-out button follows whatever sign-in is
                // saved at that point.
                if (!IsDisposed)
                {
                    signIn.Enabled = true;
                    signOut.Enabled = GoogleDrive.HasSavedSignIn;
                }
            }
        };
        signOut.Click += async (_, _) =>
        {
            signOut.Enabled = false;
            // The sign-out button is not re-enabled here; the sign-in handler's finally block
            // enables it again from HasSavedSignIn.
            await GoogleAuth.SignOutAsync(Result.GoogleDriveServer, dir);
            Tell("Signed out of Google Drive.");
        };
        winFsp.Click += async (_, _) =>
        {
            winFsp.Enabled = false;
            Tell("Installing WinFsp.");
            string? problem = await WinFspSetup.InstallAsync(GoogleDrive.Trace, CancellationToken.None);
            Tell(problem is null ? "WinFsp is installed. Google Drive shows as a drive the next time it starts." : "WinFsp was not installed: " + problem + ".");
            // On success the button is hidden. On failure it stays visible and enabled so the
            // install can be tried again.
            if (!IsDisposed) { winFsp.Enabled = problem is not null; winFsp.Visible = problem is not null; }
        };

        page.Controls.Add(new Label { Text = "Google client &ID:", AutoSize = true });
        page.Controls.Add(id);
        page.Controls.Add(new Label { Text = "Google client s&ecret:", AutoSize = true });
        page.Controls.Add(secret);
        page.Controls.Add(signIn);
        page.Controls.Add(signOut);
        page.Controls.Add(winFsp);
        page.Controls.Add(status);
    }
}
