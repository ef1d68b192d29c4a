// Stand-in for Tailscale's command-line program (tailscale.exe), which can't be had here. It answers
// the calls the file servers make: `serve status --json`, `serve --bg --tcp N tcp://HOST:PORT`,
// `serve --tcp=N off` and `status --json`. It keeps its forwards in a JSON file: the one
// TAILSCALE_STANDIN_STATE names, else tailscale-state.json beside this program. That file also
// holds the tailnet's name and whether Tailscale is running; set "Running" to false to see a
// Tailscale that is installed but not signed in.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

var statePath = Environment.GetEnvironmentVariable("TAILSCALE_STANDIN_STATE") is { Length: > 0 } named
    ? named
    : Path.Combine(AppContext.BaseDirectory, "tailscale-state.json");
var state = Load(statePath);
var running = state["Running"]?.GetValue<bool>() ?? true;
var forwards = state["Forwards"] as JsonObject ?? new JsonObject();
state["Forwards"] = forwards;

if (args is ["status", "--json"])
{
    if (!running) return Fail("Tailscale is stopped.");
    var host = Environment.MachineName.ToLowerInvariant();
    var tailnet = state["Tailnet"]?.GetValue<string>() ?? "tailnet.ts.net";
    Console.WriteLine(new JsonObject
    {
        ["BackendState"] = "Running",
        ["Self"] = new JsonObject { ["HostName"] = host, ["DNSName"] = host + "." + tailnet + "." },
    }.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    return 0;
}

if (args is ["serve", "status", "--json"])
{
    if (!running) return Fail("Tailscale is stopped.");
    var tcp = new JsonObject();
    foreach (var (listed, forwardTo) in forwards)
        tcp[listed] = new JsonObject { ["TCPForward"] = forwardTo!.GetValue<string>() };
    Console.WriteLine((forwards.Count == 0 ? new JsonObject() : new JsonObject { ["TCP"] = tcp })
        .ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    return 0;
}

if (args is ["serve", "--bg", "--tcp", var portText, var target] && Port(portText) is { } port)
{
    if (!running) return Fail("Tailscale is stopped.");
    if (!target.StartsWith("tcp://", StringComparison.Ordinal) || target.Length <= "tcp://".Length)
        return Fail("invalid TCP target " + target);
    forwards[port.ToString(CultureInfo.InvariantCulture)] = target["tcp://".Length..];
    Save(statePath, state);
    Console.WriteLine($"Available within your tailnet:\n\n|-- tcp://{Environment.MachineName.ToLowerInvariant()}:{port}\n|--> {target}\n\nServe started and running in the background.");
    return 0;
}

if (args is ["serve", var off, "off"] && off.StartsWith("--tcp=", StringComparison.Ordinal) && Port(off["--tcp=".Length..]) is { } stop)
{
    if (!running) return Fail("Tailscale is stopped.");
    if (!forwards.Remove(stop.ToString(CultureInfo.InvariantCulture))) return Fail("error: handler does not exist");
    Save(statePath, state);
    return 0;
}

return Fail("tailscale stand-in: unknown command: " + string.Join(" ", args));

static int? Port(string text) =>
    int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var port) && port is >= 1 and <= 65535 ? port : null;

static int Fail(string message)
{
    Console.Error.WriteLine(message);
    return 1;
}

static JsonObject Load(string path)
{
    try { if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject read) return read; }
    catch (JsonException) { }
    return new JsonObject { ["Tailnet"] = "tailnet.ts.net", ["Running"] = true, ["Forwards"] = new JsonObject() };
}

static void Save(string path, JsonObject state) =>
    File.WriteAllText(path, state.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
