using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ExplorerNative;

/// <summary>
/// Compile-time source-generated JSON metadata for <see cref="Settings"/>
/// and the list of <see cref="DriveSyncPair"/> entries.
/// </summary>
[JsonSerializable(typeof(Settings))]
[JsonSerializable(typeof(List<DriveSyncPair>))]
internal sealed partial class SettingsJson : JsonSerializerContext
{
}
