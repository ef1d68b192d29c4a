/*
 * Checks whether the WebView2 runtime is present and, if the user agrees, downloads Microsoft's
 * bootstrapper to the temp folder and runs it silently while a small window shows progress. Offer
 * creates that window and starts RunAsync without awaiting it. RunAsync then downloads through
 * DownloadAsync, switches the window to its installing state, runs the installer on a pool thread
 * and checks IsInstalled again. The static _window field is the shared state: it holds the open
 * window, so a second Offer only brings that window forward. Every outcome is reported through
 * announce, whose bool is true only after the runtime was confirmed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace ExplorerNative;

/// <summary>
/// Makes sure Microsoft's WebView2 Runtime is there before Apple Music tries to open. When it is
/// missing, this offers to download Microsoft's bootstrapper and run it silently, instead of only
/// failing with a dialog.
///
/// The runtime is Microsoft's, free, and goes where they put it, which is why none of it is bundled.
/// The bootstrapper comes from https://go.microsoft.com/fwlink/p/?LinkId=2124703
/// </summary>
internal static class WebView2Setup
{
    private const string BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
    /// <summary>
    /// Ten minutes in milliseconds (10 × 60000 = 600000), the limit RunInstaller passes to
    /// WaitForExit.
    /// </summary>
    private const int InstallMostMs = 10 * 60000;
    private static SetupWindow? _window;

    /// <summary>
    /// True from the moment Offer creates a window until that window's FormClosed handler clears
    /// the field.
    /// </summary>
    public static bool Installing => _window != null;

    /// <summary>Is the evergreen runtime here. Errors don't count as missing; the install then fails
    /// for real and says what happened, which is more useful than a second guess.</summary>
    public static bool IsInstalled()
    {
        // A null or empty version string also counts as missing.
        try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        catch (WebView2RuntimeNotFoundException) { return false; }
        catch (Exception) { return true; }
    }

    /// <summary>
    /// Asks, then gets on with it: the download runs in a small window of its own so the overlay
    /// stays usable while it works, and the notices in it say what's happening in words.
    /// </summary>
    public static void Offer(System.Windows.Forms.IWin32Window? owner, Action<string, bool> announce)
    {
        if (_window != null) { announce("WebView2 is still installing. Apple Music opens once it's done", false); _window.Activate(); return; }
        var choice = System.Windows.Forms.MessageBox.Show(owner,
            "Apple Music needs Microsoft WebView2, and it isn't installed on this PC. Do you want to download and install it now? It's free from Microsoft and takes about a minute.",
            "Install WebView2", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);
        // Declining returns before any window exists, so _window stays null and a later Offer asks
        // again.
        if (choice != System.Windows.Forms.DialogResult.Yes) { announce("Apple Music can't open until WebView2 is installed", false); return; }
        var window = new SetupWindow();
        _window = window;
        // The field is cleared only if it still points at this window, so a late close of an older
        // window can't drop a newer one.
        window.FormClosed += (_, _) => { if (ReferenceEquals(_window, window)) _window = null; };
        window.Show();
        // Not awaited, so Offer returns at once; RunAsync reports its own outcome through
        // announce.
        _ = RunAsync(window, owner, announce);
    }

    private static async Task RunAsync(SetupWindow window, System.Windows.Forms.IWin32Window? owner, Action<string, bool> announce)
    {
        bool installed = false;
        try
        {
            string path = Path.Combine(Path.GetTempPath(), "MusicExplorer-MicrosoftEdgeWebview2Setup.exe");
            // ConfigureAwait(true) resumes on the captured context, which the window updates here
            // and in DownloadAsync need when Offer was called on the UI thread.
            await DownloadAsync(path, window, window.Token).ConfigureAwait(true);
            window.InstallingNow();
            // WaitForExit blocks for up to ten minutes, so the installer is waited on off the UI
            // thread.
            int code = await Task.Run(() => RunInstaller(path)).ConfigureAwait(true);
            // A nonzero exit code becomes an exception so it takes the same reporting path as any
            // other failure.
            if (code != 0) throw new InvalidOperationException("The installer stopped with exit code " + code + ".");
            // An exit code of 0 is not trusted alone; the runtime must actually be found
            // afterwards.
            installed = IsInstalled();
            if (!installed) throw new InvalidOperationException("The installer finished without error, but WebView2 didn't appear.");
        }
        catch (OperationCanceledException)
        {
            // Reached when an awaited step stops with OperationCanceledException, such as after
            // Cancel during the download; no dialog follows.
            announce("WebView2 install canceled", false);
        }
        catch (Exception ex)
        {
            // The sentence is chosen by exception type, while the exception's own message appears
            // only in the dialog.
            string reason = ex is HttpRequestException || ex is TimeoutException || ex is TaskCanceledException
                ? "Couldn't download WebView2. Check the connection and try again."
                : "The WebView2 installer failed. Try again, or install it from Microsoft's website.";
            announce(reason, false);
            if (owner != null)
            {
                System.Windows.Forms.MessageBox.Show(owner, reason + "\n\n" + ex.Message, "Install WebView2",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }
        finally
        {
            // Runs on every path, so the window always closes before the final announcement below.
            window.Finish();
        }
        announce(installed ? "WebView2 installed. Opening Apple Music" : "Apple Music can't open until WebView2 is installed", installed);
    }

    private static async Task DownloadAsync(string path, SetupWindow window, System.Threading.CancellationToken cancel)
    {
        // The linked source fires on the window's token or after five minutes, whichever comes
        // first.
        var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        var token = timeout.Token;
        // Passing false keeps the shared handler alive when this client is disposed.
        using var http = new HttpClient(GoogleNet.Handler, false) { Timeout = TimeSpan.FromMinutes(5) };
        // Returning after the headers lets the body be streamed in chunks with progress, instead
        // of buffered whole.
        using var response = await http.GetAsync(BootstrapperUrl, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(true);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"Microsoft's site answered {(int)response.StatusCode} {response.ReasonPhrase}.");
        // Null when the server sends no length; then no progress is reported and the bar stays
        // put.
        long? total = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(true);
        // FileMode.Create overwrites a file left by an earlier attempt; the final true requests
        // asynchronous I/O.
        await using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true);
        var buffer = new byte[64 * 1024];
        long got = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(true)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(true);
            got += read;
            // The percentage is computed in long before the cast. For example, 1,572,864 bytes of
            // 2,000,000 gives 157,286,400 / 2,000,000 = 78.
            if (total is > 0) window.Downloading((int)(got * 100 / total!.Value));
        }
        // A successful status with no body still fails, rather than running an empty file.
        if (got == 0) throw new HttpRequestException("Microsoft's site sent an empty file.");
    }

    private static int RunInstaller(string setup)
    {
        var info = new ProcessStartInfo(setup, "/silent /install") { UseShellExecute = false, CreateNoWindow = true };
        // Process.Start can return null; that case becomes an exception so RunAsync reports it.
        using var process = Process.Start(info) ?? throw new InvalidOperationException("The installer didn't start.");
        // Exceeding InstallMostMs throws TimeoutException, which RunAsync reports as an installer
        // failure.
        if (!process.WaitForExit(InstallMostMs))
            throw new TimeoutException("The installer took more than ten minutes.");
        return process.ExitCode;
    }

    private sealed class SetupWindow : System.Windows.Forms.Form
    {
        private readonly System.Windows.Forms.Label _label;
        private readonly System.Windows.Forms.ProgressBar _bar;
        private readonly System.Windows.Forms.Button _cancel;
        /// <summary>
        /// Cancelled by CancelDownload; its Token is what RunAsync passes into the download.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource _cts = new();
        /// <summary>
        /// Set by Finish so OnFormClosing lets the programmatic close through.
        /// </summary>
        private bool _done;
        /// <summary>
        /// Starts at -1 so the first Downloading call, even with 0, updates the bar and label.
        /// </summary>
        private int _shown = -1;

        public System.Threading.CancellationToken Token => _cts.Token;

        public SetupWindow()
        {
            Text = "Installing WebView2";
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            Padding = new System.Windows.Forms.Padding(12);

            var panel = new System.Windows.Forms.TableLayoutPanel
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                AutoSize = true,
                AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
            };
            _label = new System.Windows.Forms.Label
            {
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(420, 0),
                Text = "Starting",
                Margin = new System.Windows.Forms.Padding(0, 0, 0, 8),
            };
            _bar = new System.Windows.Forms.ProgressBar
            {
                Width = 420,
                Minimum = 0,
                Maximum = 100,
                Style = System.Windows.Forms.ProgressBarStyle.Continuous,
                // Focusable, so keyboard and screen reader users can reach the bar and its description.
                AccessibleName = "WebView2 progress",
                TabStop = true,
                Margin = new System.Windows.Forms.Padding(0, 0, 0, 8),
            };
            _cancel = new System.Windows.Forms.Button
            {
                Text = "Cancel",
                AutoSize = true,
                Anchor = System.Windows.Forms.AnchorStyles.Right,
            };
            _cancel.Click += (_, _) => CancelDownload();
            panel.Controls.Add(_label, 0, 0);
            panel.Controls.Add(_bar, 0, 1);
            panel.Controls.Add(_cancel, 0, 2);
            Controls.Add(panel);
            // Escape presses Cancel while the download runs.
            CancelButton = _cancel;
            AutoSize = true;
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Focus starts on the bar so screen reader users hear its name and description first.
            _bar.Focus();
        }

        public void Downloading(int percent)
        {
            percent = Math.Clamp(percent, 0, 100);
            // A 64 KB chunk often moves less than a whole percent, so unchanged values skip the
            // label and description update.
            if (percent == _shown) return;
            _shown = percent;
            _bar.Value = percent;
            _label.Text = $"Downloading WebView2 from Microsoft, {percent} percent";
            _bar.AccessibleDescription = _label.Text;
        }

        public void InstallingNow()
        {
            // Cancelling isn't offered once the installer runs: the button hides and Escape is
            // unbound, and CancelDownload and OnFormClosing both check Visible.
            _cancel.Visible = false;
            CancelButton = null;
            _bar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            _label.Text = "Installing WebView2. This takes about a minute";
            _bar.AccessibleDescription = _label.Text;
            _bar.Focus();
        }

        public void Finish()
        {
            _done = true;
            // Close raises OnFormClosing, which lets it through because _done is set, and then
            // FormClosed clears WebView2Setup._window.
            Close();
        }

        private void CancelDownload()
        {
            // Does nothing once InstallingNow has hidden the button.
            if (!_cancel.Visible) return;
            _label.Text = "Cancelling";
            _cts.Cancel();
        }

        protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
        {
            // A user close before Finish is refused. During the download it requests cancellation
            // instead, and the window then closes through Finish in RunAsync's finally. During the
            // install it does nothing.
            if (!_done && e.CloseReason == System.Windows.Forms.CloseReason.UserClosing)
            {
                e.Cancel = true;
                if (_cancel.Visible) CancelDownload();
            }
            base.OnFormClosing(e);
        }
    }
}
