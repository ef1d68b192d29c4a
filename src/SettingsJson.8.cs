using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ExplorerNative;

[JsonSerializable(typeof(Settings))]
[JsonSerializable(typeof(List<DriveSyncPair>))]
internal sealed partial class SettingsJson : JsonSerializerContext
{
}
