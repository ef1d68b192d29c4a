#pragma warning disable 1591

namespace ExplorerNative
{
    /// <summary>
    /// Customizes the behavior of <see cref="global::System.Text.Json.Serialization.JsonSerializer"/>
    /// based on type information that is known statically at compile time.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault, WriteIndented = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ExplorerNative.Settings))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::ExplorerNative.DriveSyncPair>))]
    internal sealed partial class SettingsJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
#pragma warning restore 1591
