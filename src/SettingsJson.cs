namespace ExplorerNative
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ExplorerNative.Settings))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::ExplorerNative.DriveSyncPair>))]
    internal sealed partial class SettingsJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
