using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ExplorerNative;

// How the media server is reached from a listener's own machines: `tailscale serve` forwards the
// port across the tailnet. Every call to Tailscale is bounded by a timeout.

internal static class TailscaleForward
{
	// What Tailscale reports a forward to this machine's port as.
	private static string Ours(int port) =>
		"127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture);

	// `tailscale serve status --json`, which is how Tailscale says what it is forwarding rather
	// than this code remembering what it was asked to. null is the call failing.
	private static string? Status(string exe)
	{
		var (code, output) = TailscaleWeb.Run(exe, "serve status --json", TimeSpan.FromSeconds(6));
		return code == 0 ? output : null;
	}

	// What one port is forwarded to, in Tailscale's own words: "127.0.0.1:7187" is this port's form,
	// another string is another forward the listener already had for it, and null is none (or an
	// answer in a shape this is not). This, and not IsOurs, is what a Start is checked against,
	// because it wants to refuse another forward rather than write over it.
	internal static string? ForwardOf(string json, int port)
	{
		try
		{
			using var doc = JsonDocument.Parse(json);
			if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
			if (!doc.RootElement.TryGetProperty("TCP", out var listed) ||
			    listed.ValueKind != JsonValueKind.Object)
				return null;
			if (!listed.TryGetProperty(port.ToString(CultureInfo.InvariantCulture), out var entry))
				return null;
			// An entry with no usable TCPForward string still counts as a forward, as "other", so
			// Start will refuse it rather than overwrite it.
			return entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty("TCPForward", out var f) &&
				f.ValueKind == JsonValueKind.String && f.GetString() is { Length: >0 } g
					? g
					: "other";
		}
		catch (JsonException) { return null; }
	}

	internal static bool IsOurs(string json, int port) => ForwardOf(json, port) == Ours(port);

	// Forwards the media server's port to this machine, and says whether it did: null when
	// Tailscale is not there at all. A forward that is already ours counts as done.
	public static bool? Start(int port)
	{
		var exe = TailscaleWeb.FindExe();
		if (exe is null) return null;
		var status = Status(exe);
		if (status is null) return false;
		var forwardTo = ForwardOf(status, port);
		// Already forwarding to this port counts as success, so Start can be called again safely.
		if (forwardTo == Ours(port)) return true;
		// Not this one: another forward this listener already had for the port. `--bg` would replace
		// it, so it is left alone.
		if (forwardTo is not null) return false;
		string text = port.ToString(CultureInfo.InvariantCulture);
		// --bg leaves the forward running after this command returns; the longer timeout allows
		// for Tailscale applying it.
		var (code, _) = TailscaleWeb.Run(exe, "serve --bg --tcp " + text + " tcp://127.0.0.1:" + text, TimeSpan.FromSeconds(12));
		return code == 0;
	}

	// Removes the forward again, only while it still points at this machine, so nothing a
	// listener had before is taken away.
	public static void Stop(int port)
	{
		var exe = TailscaleWeb.FindExe();
		if (exe is null) return;
		var status = Status(exe);
		// Status is read again rather than remembered, so a forward the listener changed since
		// Start is not removed.
		if (status is null || !IsOurs(status, port)) return;
		TailscaleWeb.Run(exe, "serve --tcp=" + port.ToString(CultureInfo.InvariantCulture) + " off", TimeSpan.FromSeconds(10));
	}

	// The name this machine is known by on the tailnet, or null when it cannot be read.
	public static string? Name()
	{
		// The DNS name ends in a trailing dot, which is trimmed for display.
		try { return TailscaleWeb.Read().DnsName?.TrimEnd('.'); }
		catch { return null; }
	}
}
