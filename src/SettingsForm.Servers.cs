namespace ExplorerNative;

// The File servers page's own lines: what each server is doing now, the SFTP server's host key
// fingerprint, and the Windows Firewall rule that lets other devices reach them.
internal sealed partial class SettingsForm
{
    partial void AddFileServerControls(FlowLayoutPanel page)
    {
        int width = Math.Max(420, page.ClientSize.Width - page.Padding.Horizontal - 12);
        TextBox Line(string name) => new()
        {
            ReadOnly = true,
            TabStop = true,
            Multiline = true,
            WordWrap = true,
            BorderStyle = BorderStyle.None,
            Width = width,
            Height = 48,
            AccessibleName = name,
        };

        var statuses = FileServers.All.ToDictionary(kind => kind, kind => Line(FileServers.NameOf(kind) + " server status"));
        var fingerprint = Line("SFTP host key fingerprint");
        void Show()
        {
            foreach (var (kind, box) in statuses)
                box.Text = Program.Servers?.StatusOf(kind) ?? $"The {FileServers.NameOf(kind)} server is off.";
            var print = FileServers.FingerprintOf(Result);
            fingerprint.Text = print.Length > 0
                ? "The SFTP server's host key fingerprint is " + print + ". A client asked to trust this PC should show the same."
                : "The SFTP server has no host key yet. It gets one when it is switched on and Preferences are saved.";
        }
        Show();
        foreach (var box in statuses.Values) page.Controls.Add(box);
        page.Controls.Add(fingerprint);

        // A server that starts, stops or finds its folder again while the page is open is shown as it is.
        void Changed()
        {
            if (IsHandleCreated && !IsDisposed)
                try { BeginInvoke(Show); } catch (InvalidOperationException) { }
        }
        Program.ServersChanged += Changed;
        Disposed += (_, _) => Program.ServersChanged -= Changed;

        var answer = Line("Windows Firewall");
        answer.Text = "Other devices reach the servers only when Windows Firewall lets them.";
        var allow = new Button { Text = "&Allow through Windows Firewall", AutoSize = true };
        var remove = new Button { Text = "Remove the &firewall rule", AutoSize = true };
        // netsh can take its time, and may ask the administrator question, so it runs off this page's thread.
        async void Firewall(Func<string?> change, string done)
        {
            allow.Enabled = remove.Enabled = false;
            answer.Text = "Asking Windows Firewall…";
            var why = await Task.Run(change);
            if (IsDisposed) return;
            answer.Text = why ?? done;
            allow.Enabled = remove.Enabled = true;
        }
        allow.Click += (_, _) => Firewall(FileServers.AllowThroughFirewall, "Windows Firewall lets other devices reach the file servers.");
        remove.Click += (_, _) => Firewall(FileServers.RemoveFromFirewall, "The file servers' Windows Firewall rule is gone.");
        page.Controls.Add(allow);
        page.Controls.Add(remove);
        page.Controls.Add(answer);
    }
}
