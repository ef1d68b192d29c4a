namespace ExplorerNative;

// Tailscale's own program, run with a timeout, and what it says about this machine.

internal static class TailscaleWeb
{
	// This machine as Tailscale knows it.
	internal sealed record Machine(string? DnsName);

	// Where tailscale.exe is, or null when it is not installed.
	public static string? FindExe() => throw new NotImplementedException("File servers");

	// Runs Tailscale with these arguments and gives its exit code and what it printed. A run that
	// goes past the timeout is stopped and counts as failed.
	public static (int Code, string Output) Run(string exe, string args, TimeSpan timeout) =>
		throw new NotImplementedException("File servers");

	// What Tailscale says about this machine. Throws when it can't be read.
	public static Machine Read() => throw new NotImplementedException("File servers");
}
