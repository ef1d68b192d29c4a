using System.Drawing.Imaging;
using System.Net.Http;
using System.Text.Json;

namespace ExplorerNative;

// ---- One tag editor row (name, value) ----
public sealed record SongProperty(string Name, string Value);
