/*
 * Supplies the System.Text.Json contract for Settings within the SettingsJson serializer context.
 * Create_Settings first lets a converter registered in the supplied options take over. Otherwise
 * it assembles object metadata from a parameterless-constructor factory and a property initializer
 * bound to the same options. On both paths it stamps this context as the originating resolver
 * before returning the contract.
 */
#pragma warning disable CS1591, CS0618, CS0169, CS0649, CS8019, CS1573, CS1572, CS1587, CS8632, CS8633
namespace ExplorerNative
{
    #nullable disable annotations // Nullable annotations are created as required

    /// <summary>
    /// Source-generated JSON type info resolver used by the assembly.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(ExplorerNative.Settings))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<DriveSyncPair>))]
    internal sealed partial class SettingsJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>Defines the source-generated JSON serialization contract for the <see cref="global::ExplorerNative.Settings" /> type.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ExplorerNative.Settings> Settings { get; }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ExplorerNative.Settings> Create_Settings(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When the options supply a converter for Settings, that converter wins, none of the
            // object metadata below is built, and only the resolver stamp applies.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ExplorerNative.Settings>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ExplorerNative.Settings> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ExplorerNative.Settings> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ExplorerNative.Settings>
                {
                    // Instances come from the parameterless constructor; the lambda is static, so
                    // it captures no state.
                    ObjectCreator = static () => new global::ExplorerNative.Settings(),
                    PropertyMetadataInitializer = _ => SettingsPropInit(options),
                    ConstructorAttributeProviderFactory = static () => typeof(global::ExplorerNative.Settings).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                };

                // The options given here are the same ones the property initializer captures, so
                // property metadata follows identical settings.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ExplorerNative.Settings>(options, objectInfo);
                // Null sets no type-level number handling, leaving the options' own setting in
                // effect.
                jsonTypeInfo.NumberHandling = null;
            }

            // This is set on both paths so the contract records which resolver produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS1591, CS0618, CS0169, CS0649, CS8019, CS1573, CS1572, CS1587, CS8632, CS8633
