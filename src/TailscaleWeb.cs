using System.Diagnostics;
using System.Text.Json;

namespace ExplorerNative;

// Tailscale's own program, run with a timeout, and what it says about this machine.

internal static class TailscaleWeb
{
	// This machine as Tailscale knows it.
	internal sealed record Machine(string? DnsName);

	// Where Preferences says tailscale.exe is (Settings.TailscaleExePath); empty for where
	// Tailscale installs itself, or the PATH.
	internal static string ExePath { get; set; } = "";

	// Where tailscale.exe is, or null when it is not installed.
	public static string? FindExe()
	{
		var chosen = (ExePath ?? "").Trim();
		if (chosen.Length > 0) return File.Exists(chosen) ? chosen : null;
		var installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tailscale", "tailscale.exe");
		if (File.Exists(installed)) return installed;
		foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
		{
			try
			{
				var candidate = Path.Combine(folder.Trim('"'), "tailscale.exe");
				if (File.Exists(candidate)) return candidate;
			}
			catch (ArgumentException) { }
		}
		return null;
	}

	// Runs Tailscale with these arguments and gives its exit code and what it printed. A run that
	// goes past the timeout is stopped and counts as failed.
	public static (int Code, string Output) Run(string exe, string args, TimeSpan timeout)
	{
		var start = new ProcessStartInfo(exe, args)
		{
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
		};
		Process? process;
		try { process = Process.Start(start); }
		catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or InvalidOperationException) { return (-1, ""); }
		if (process is null) return (-1, "");
		using (process)
		{
			// Both streams are read as they come, so a full pipe can't keep Tailscale from ending.
			var output = process.StandardOutput.ReadToEndAsync();
			var errors = process.StandardError.ReadToEndAsync();
			if (!process.WaitForExit(timeout))
			{
				try { process.Kill(entireProcessTree: true); } catch { }
				return (-1, "");
			}
			process.WaitForExit();
			// What it printed is its answer; its complaints on the error stream are read only to
			// keep that pipe moving.
			try { errors.Wait(); } catch { }
			return (process.ExitCode, output.Result);
		}
	}

	// What Tailscale says about this machine. Throws when it can't be read.
	public static Machine Read()
	{
		var exe = FindExe() ?? throw new InvalidOperationException("Tailscale is not installed.");
		var (code, output) = Run(exe, "status --json", TimeSpan.FromSeconds(6));
		if (code != 0) throw new InvalidOperationException("Tailscale did not say how this PC is known.");
		using var doc = JsonDocument.Parse(output);
		string? name = null;
		if (doc.RootElement.ValueKind == JsonValueKind.Object &&
		    doc.RootElement.TryGetProperty("Self", out var self) && self.ValueKind == JsonValueKind.Object &&
		    self.TryGetProperty("DNSName", out var dns) && dns.ValueKind == JsonValueKind.String)
			name = dns.GetString();
		return new Machine(string.IsNullOrWhiteSpace(name) ? null : name);
	}
}
