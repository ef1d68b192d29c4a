/*
 * Supplies System.Text.Json contract metadata for the FolderSizeMode and PasteConflictPolicy
 * enums, the Settings type and the DriveSyncPair type, as one part of a partial
 * JsonSerializerContext that also resolves type metadata. Each public metadata property lazily
 * asks the context's Options for the JsonTypeInfo of its type and caches the result in a backing
 * field. For the two enums, the Create_ methods use a converter registered in the options at run
 * time if there is one, and otherwise the built-in enum converter; either way they stamp this
 * context as the originating resolver. DriveSyncPairPropInit describes DriveSyncPair's sixteen
 * properties for the general read and write path. DriveSyncPairSerializeHandler is a direct writer
 * that emits the same object straight to a Utf8JsonWriter, passing enum values to the context's
 * SyncMode and ConflictChoice metadata and the string list to ListStringSerializeHandler.
 */
namespace ExplorerNative;
internal sealed partial class SettingsJson : System.Text.Json.Serialization.JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ExplorerNative.FolderSizeMode> FolderSizeMode
    {
        // The ??= runs the lookup only while the field is null, so later reads return the cached
        // instance. The cast holds because the requested type is exactly FolderSizeMode. The
        // operator is not atomic, so two threads reading this for the first time together may both
        // call GetTypeInfo, and either result can end up stored.
        get => _FolderSizeMode ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ExplorerNative.FolderSizeMode>)Options.GetTypeInfo(typeof(global::ExplorerNative.FolderSizeMode));
    }

    /// <summary>
    /// Builds FolderSizeMode metadata bound to the given options. It is reached through
    /// option-based type resolution, not called directly by the property above.
    /// </summary>
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ExplorerNative.FolderSizeMode> Create_FolderSizeMode(System.Text.Json.JsonSerializerOptions options)
    {
        // A converter for this enum registered in options at run time takes precedence: when one
        // exists, the try method returns metadata built around it and the default branch is
        // skipped.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::ExplorerNative.FolderSizeMode>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ExplorerNative.FolderSizeMode> jsonTypeInfo))
        {
            // Fallback: value-style metadata (no properties) using the library's built-in enum
            // converter, which reads and writes the underlying number unless the options change
            // enum handling.
            jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::ExplorerNative.FolderSizeMode>(options, System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::ExplorerNative.FolderSizeMode>(options));
        }

        // Records this context as the resolver that produced the metadata, whichever branch built
        // it, so the serializer can link the info back to its source.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ExplorerNative.PasteConflictPolicy> PasteConflictPolicy
    {
        // Same lazy caching as FolderSizeMode, keyed on PasteConflictPolicy; the same non-atomic
        // first-read caveat applies.
        get => _PasteConflictPolicy ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ExplorerNative.PasteConflictPolicy>)Options.GetTypeInfo(typeof(global::ExplorerNative.PasteConflictPolicy));
    }

    /// <summary>
    /// Mirrors Create_FolderSizeMode step for step: a runtime custom converter wins, the built-in
    /// enum converter is the fallback, and the originating resolver is then set.
    /// </summary>
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ExplorerNative.PasteConflictPolicy> Create_PasteConflictPolicy(System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::ExplorerNative.PasteConflictPolicy>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ExplorerNative.PasteConflictPolicy> jsonTypeInfo))
        {
            jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::ExplorerNative.PasteConflictPolicy>(options, System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::ExplorerNative.PasteConflictPolicy>(options));
        }

        // Set after both branches so the runtime-converter case is stamped too.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ExplorerNative.Settings> Settings
    {
        // Lazily resolves and caches Settings metadata through Options, in the same way as the
        // enum properties above.
        get => _Settings ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ExplorerNative.Settings>)Options.GetTypeInfo(typeof(global::ExplorerNative.Settings));
    }

    /// <summary>
    /// Describes every DriveSyncPair property for the general metadata-driven path, one
    /// JsonPropertyInfoValues block per property in declaration order. It depends only on the
    /// options it is given and keeps no state.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] DriveSyncPairPropInit(System.Text.Json.JsonSerializerOptions options)
    {
        // The length must equal the number of blocks below, indexes 0 to 15; a new property needs
        // a larger array, or its assignment throws IndexOutOfRangeException.
        var properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[16];

        // Each getter and setter lambda casts the boxed object to DriveSyncPair, so they only work
        // on DriveSyncPair instances. With JsonPropertyName null, the JSON name comes from
        // PropertyName, with any naming policy in the options applied.
        var info0 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ExplorerNative.DriveSyncPair),
            Converter = null,
            Getter = static obj => ((global::ExplorerNative.DriveSyncPair)obj).Id,
            Setter = static (obj, value) => ((global::ExplorerNative.DriveSyncPair)obj).Id = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Id",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ExplorerNative.DriveSyncPair).GetProperty("Id", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<System.Type>(), null),
        };

        // Turns the descriptor into a live JsonPropertyInfo tied to these options; the string type
        // lets the default string converter handle it, since Converter is null.
        properties[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // These two flags mark Id as a non-nullable reference; they only matter when the options
        // enable nullable-annotation checks, in which case writing or reading a null Id raises a
        // JsonException.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        // Name follows the same pattern as Id: a public string read and written through typed
        // lambdas.
        var info1 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ExplorerNative.DriveSyncPair),
            Converter = null,
            Getter = static obj => ((global::ExplorerNative.DriveSyncPair)obj).Name,
            Setter = static (obj, value) => ((global::ExplorerNative.DriveSyncPair)obj).Name = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Name",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ExplorerNative.DriveSyncPair).GetProperty("Name", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<System.Type>(), null),
        };

        // Slot 1 holds Name, with the same non-nullable marking as Id.
        properties[1] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        // LocalFolder is another plain string property described the same way.
        var info2 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ExplorerNative.DriveSyncPair),
            Converter = null,
            Getter = static obj => ((global::ExplorerNative.DriveSyncPair)obj).LocalFolder,
            Setter = static (obj, value) => ((global::ExplorerNative.DriveSyncPair)obj).LocalFolder = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "LocalFolder",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ExplorerNative.DriveSyncPair).GetProperty("LocalFolder", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<System.Type>(), null),
        };

        // Slot 2: LocalFolder, also flagged non-nullable for get and set.
        properties[2] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;

        // DriveFolderId uses the same string pattern.
        var info3 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ExplorerNative.DriveSyncPair),
            Converter = null,
            Getter = static obj => ((global::ExplorerNative.DriveSyncPair)obj).DriveFolderId,
            Setter = static (obj, value) => ((global::ExplorerNative.DriveSyncPair)obj).DriveFolderId = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "DriveFolderId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ExplorerNative.DriveSyncPair).GetProperty("DriveFolderId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<System.Type>(), null),
        };

        // Slot 3 holds DriveFolderId, flagged non-nullable like the other strings.
        properties[3] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;

        // DriveFolderPath is the last of the five leading string properties.
        var info4 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ExplorerNative.DriveSyncPair),
            Converter = null,
            Getter = static obj => ((global::ExplorerNative.DriveSyncPair)obj).DriveFolderPath,
            Setter = static (obj, value) => ((global::ExplorerNative.DriveSyncPair)obj).DriveFolderPath = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "DriveFolderPath",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ExplorerNative.DriveSyncPair).GetProperty("DriveFolderPath", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<System.Type>(), null),
        };

        // Slot 4: DriveFolderPath, non-nullable marking as above.
        properties[4] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
        properties[4].IsGetNullable = false;
        properties[4].IsSetNullable = false;

        // Mode is typed as the SyncMode enum, so with Converter null its conversion comes from the
        // options' metadata for SyncMode.
        var info5 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::ExplorerNative.SyncMode>
        {
            // The descriptor fields match those of the string properties; only the type parameter
            // and the reflection lookup type differ.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ExplorerNative.DriveSyncPair),
            Converter = null,
            Getter = static obj => ((global::ExplorerNative.DriveSyncPair)obj).Mode,
            Setter = static (obj, value) => ((global::ExplorerNative.DriveSyncPair)obj).Mode = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Mode",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ExplorerNative.DriveSyncPair).GetProperty("Mode", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(global::ExplorerNative.SyncMode), System.Array.Empty<System.Type>(), null),
        };

        // No nullability flags follow for SyncMode or the bool and int slots below, because value
        // types cannot hold null.
        properties[5] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::ExplorerNative.SyncMode>(options, info5);
        // CopyDeletes is a bool read and written directly; the null-forgiving operator in its
        // setter has no effect on a value type.
        var info6 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ExplorerNative.DriveSyncPair),
            Converter = null,
            Getter = static obj => ((global::ExplorerNative.DriveSyncPair)obj).CopyDeletes,
            Setter = static (obj, value) => ((global::ExplorerNative.DriveSyncPair)obj).CopyDeletes = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "CopyDeletes",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ExplorerNative.DriveSyncPair).GetProperty("CopyDeletes", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<System.Type>(), null),
        };

        // Slot 6: CopyDeletes.
        properties[6] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info6);
        // DeleteAfterUpload follows the same bool pattern as CopyDeletes.
        var info7 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ExplorerNative.DriveSyncPair),
            Converter = null,
            Getter = static obj => ((global::ExplorerNative.DriveSyncPair)obj).DeleteAfterUpload,
            Setter = static (obj, value) => ((global::ExplorerNative.DriveSyncPair)obj).DeleteAfterUpload = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "DeleteAfterUpload",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ExplorerNative.DriveSyncPair).GetProperty("DeleteAfterUpload", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<System.Type>(), null),
        };

        // Slot 7: DeleteAfterUpload.
        properties[7] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info7);
        // FreesUpSpace has no getter or setter and IgnoreCondition Always, so the property is
        // neither written nor read. It is still described so the contract records the CLR
        // property, and the direct writer below leaves it out as well.
        var info8 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ExplorerNative.DriveSyncPair),
            Converter = null,
            Getter = null,
            Setter = null,
            IgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Always,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "FreesUpSpace",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ExplorerNative.DriveSyncPair).GetProperty("FreesUpSpace", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<System.Type>(), null),
        };

        // The ignored property still takes its slot (8), keeping the later indexes where the array
        // size expects them.
        properties[8] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info8);
        // Paused is a normal bool property, read and written.
        var info9 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ExplorerNative.DriveSyncPair),
            Converter = null,
            Getter = static obj => ((global::ExplorerNative.DriveSyncPair)obj).Paused,
            Setter = static (obj, value) => ((global::ExplorerNative.DriveSyncPair)obj).Paused = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Paused",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ExplorerNative.DriveSyncPair).GetProperty("Paused", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<System.Type>(), null),
        };

        // Slot 9: Paused.
        properties[9] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info9);
        // IncludeSubfolders follows the same bool pattern.
        var info10 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ExplorerNative.DriveSyncPair),
            Converter = null,
            Getter = static obj => ((global::ExplorerNative.DriveSyncPair)obj).IncludeSubfolders,
            Setter = static (obj, value) => ((global::ExplorerNative.DriveSyncPair)obj).IncludeSubfolders = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "IncludeSubfolders",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ExplorerNative.DriveSyncPair).GetProperty("IncludeSubfolders", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Array.Empty<System.Type>(), null),
        };

        // Slot 10: IncludeSubfolders.
        properties[10] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info10);
        // SkipExtensions is held as a single string rather than a list, so any splitting of its
        // contents happens outside serialization.
        var info11 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ExplorerNative.DriveSyncPair),
            Converter = null,
            Getter = static obj => ((global::ExplorerNative.DriveSyncPair)obj).SkipExtensions,
            Setter = static (obj, value) => ((global::ExplorerNative.DriveSyncPair)obj).SkipExtensions = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "SkipExtensions",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ExplorerNative.DriveSyncPair).GetProperty("SkipExtensions", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<System.Type>(), null),
        };

        // Slot 11: SkipExtensions, flagged non-nullable like the other strings.
        properties[11] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info11);
        properties[11].IsGetNullable = false;
        properties[11].IsSetNullable = false;

        // MaxFileMegabytes is an int. NumberHandling null means the options' number handling
        // applies, so a quoted number such as "50" is accepted only if the options allow reading
        // numbers from strings.
        var info12 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ExplorerNative.DriveSyncPair),
            Converter = null,
            Getter = static obj => ((global::ExplorerNative.DriveSyncPair)obj).MaxFileMegabytes,
            Setter = static (obj, value) => ((global::ExplorerNative.DriveSyncPair)obj).MaxFileMegabytes = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "MaxFileMegabytes",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ExplorerNative.DriveSyncPair).GetProperty("MaxFileMegabytes", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<System.Type>(), null),
        };

        // Slot 12: MaxFileMegabytes.
        properties[12] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info12);
        // WhenBothChanged is typed as the ConflictChoice enum and resolved through the options
        // like Mode.
        var info13 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::ExplorerNative.ConflictChoice>
        {
            // Apart from the enum type, the fields match those of Mode above.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ExplorerNative.DriveSyncPair),
            Converter = null,
            Getter = static obj => ((global::ExplorerNative.DriveSyncPair)obj).WhenBothChanged,
            Setter = static (obj, value) => ((global::ExplorerNative.DriveSyncPair)obj).WhenBothChanged = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "WhenBothChanged",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ExplorerNative.DriveSyncPair).GetProperty("WhenBothChanged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(global::ExplorerNative.ConflictChoice), System.Array.Empty<System.Type>(), null),
        };

        // Slot 13: WhenBothChanged.
        properties[13] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::ExplorerNative.ConflictChoice>(options, info13);
        // CheckMinutes is ignored in the same way as FreesUpSpace: no accessors, IgnoreCondition
        // Always, and it is absent from the direct writer's output.
        var info14 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ExplorerNative.DriveSyncPair),
            Converter = null,
            Getter = null,
            Setter = null,
            IgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Always,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "CheckMinutes",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ExplorerNative.DriveSyncPair).GetProperty("CheckMinutes", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<System.Type>(), null),
        };

        // Slot 14 is filled even though the property is ignored.
        properties[14] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info14);
        // DriveOnlyFolders is a List<string>. On read, the setter assigns the list the serializer
        // built, replacing the whole list rather than adding to an existing one.
        var info15 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<System.Collections.Generic.List<string>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ExplorerNative.DriveSyncPair),
            Converter = null,
            Getter = static obj => ((global::ExplorerNative.DriveSyncPair)obj).DriveOnlyFolders,
            Setter = static (obj, value) => ((global::ExplorerNative.DriveSyncPair)obj).DriveOnlyFolders = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "DriveOnlyFolders",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ExplorerNative.DriveSyncPair).GetProperty("DriveOnlyFolders", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.List<string>), System.Array.Empty<System.Type>(), null),
        };

        // Slot 15, the last index, matching the array length of 16.
        properties[15] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>>(options, info15);
        // The list is marked non-nullable for get and set under the same options-dependent
        // checking as the strings.
        properties[15].IsGetNullable = false;
        properties[15].IsSetNullable = false;

        // All sixteen slots are filled at this point, ignored ones included.
        return properties;
    }

    /// <summary>
    /// Direct writer for DriveSyncPair: it writes the object's JSON without going through the
    /// property array above. Property order in the output is exactly the order of these calls, and
    /// it covers the fourteen non-ignored properties.
    /// </summary>
    private void DriveSyncPairSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::ExplorerNative.DriveSyncPair? value)
    {
        // A null instance becomes the JSON literal null rather than an empty object, and nothing
        // else is written.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        // Opens the object; it must be paired with the WriteEndObject at the end, or the writer is
        // left inside an unclosed object.
        writer.WriteStartObject();
        // The name is a cached value from the context. If Id is null at run time despite its
        // annotation, Utf8JsonWriter.WriteString writes a JSON null for the value instead of
        // throwing.
        writer.WriteString(PropName_Id, value.Id);
        // Name, LocalFolder, DriveFolderId and DriveFolderPath are written the same way, with a
        // null string giving a JSON null value.
        writer.WriteString(PropName_Name, value.Name);
        writer.WriteString(PropName_LocalFolder, value.LocalFolder);
        writer.WriteString(PropName_DriveFolderId, value.DriveFolderId);
        writer.WriteString(PropName_DriveFolderPath, value.DriveFolderPath);

        // The name is written on its own first because JsonSerializer.Serialize below writes only
        // a value; without it the writer would reject a value in object context.
        writer.WritePropertyName(PropName_Mode);
        // The value goes through the context's SyncMode metadata, so a runtime custom converter
        // picked up in the options, such as one writing names instead of numbers, is honored here
        // too.
        System.Text.Json.JsonSerializer.Serialize(writer, value.Mode, this.SyncMode);
        // The four booleans are written inline as true or false literals.
        writer.WriteBoolean(PropName_CopyDeletes, value.CopyDeletes);
        writer.WriteBoolean(PropName_DeleteAfterUpload, value.DeleteAfterUpload);
        writer.WriteBoolean(PropName_Paused, value.Paused);
        writer.WriteBoolean(PropName_IncludeSubfolders, value.IncludeSubfolders);
        // SkipExtensions is written as a single string, or as null if it is null.
        writer.WriteString(PropName_SkipExtensions, value.SkipExtensions);
        // MaxFileMegabytes is written inline as a JSON number, so here it never becomes a quoted
        // string.
        writer.WriteNumber(PropName_MaxFileMegabytes, value.MaxFileMegabytes);

        // Same split as Mode: the property name is written first, then the value comes from
        // ConflictChoice metadata.
        writer.WritePropertyName(PropName_WhenBothChanged);
        System.Text.Json.JsonSerializer.Serialize(writer, value.WhenBothChanged, this.ConflictChoice);
        // The name is written before the list, because ListStringSerializeHandler writes only the
        // array value.
        writer.WritePropertyName(PropName_DriveOnlyFolders);
        // Hands the writer to the shared List<string> writer so the array is produced in this same
        // stream, between the object's start and end.
        ListStringSerializeHandler(writer, value.DriveOnlyFolders);
        // Closes the object opened above; FreesUpSpace and CheckMinutes never appear, in line with
        // their Always ignore condition.
        writer.WriteEndObject();
    }
}
