using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ExplorerNative;

/// <summary>
/// Source-generated JSON type metadata for the settings root and its nested collection types.
/// This avoids reflection-based serialization on startup.
/// </summary>
[JsonSerializable(typeof(Settings))]
[JsonSerializable(typeof(List<DriveSyncPair>))]
internal sealed partial class SettingsJson : JsonSerializerContext;
