/*
 * Supplies System.Text.Json contracts for the app's settings types, their enums, the collections
 * they use and several primitives. A caller asks for a contract through a typed property or
 * GetTypeInfo. Both go through Options, whose resolver reaches the explicit
 * IJsonTypeInfoResolver.GetTypeInfo, and that method maps each supported type to its Create_
 * method. Every Create_ method first looks in the options' Converters for a converter that accepts
 * the type and, if it finds one, uses it in place of its own contract. Otherwise it builds a
 * value, list, dictionary or array contract. Collection contracts carry write handlers that emit
 * JSON directly through a Utf8JsonWriter.
 */
#pragma warning disable // Trim analyzer warning is wrong in this case: https://github.com/dotnet/runtime/issues/95518
namespace ExplorerNative
{
    internal sealed partial class SettingsJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Template options shared by the class. GeneratedSerializerOptions returns this instance
        /// itself. Default receives a copy made with the JsonSerializerOptions copy constructor, so
        /// when the base constructor ties Default's options to that context, this template remains
        /// a separate object.
        /// </summary>
        private static readonly global::System.Text.Json.JsonSerializerOptions s_defaultOptions = new();

        /// <summary>
        /// The default <see cref="SettingsJson"/> instance.
        /// </summary>
        public static global::ExplorerNative.SettingsJson Default { get; } = new global::ExplorerNative.SettingsJson(new global::System.Text.Json.JsonSerializerOptions(s_defaultOptions));

        /// <summary>
        /// Property names escaped once with JsonEncodedText.Encode when the class is first
        /// initialized. A writer that is given one of these can emit the name without encoding it
        /// again on each write. The fourteen entries are spelled exactly as the JSON keys they
        /// produce.
        /// </summary>
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Id = global::System.Text.Json.JsonEncodedText.Encode("Id");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Name = global::System.Text.Json.JsonEncodedText.Encode("Name");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LocalFolder = global::System.Text.Json.JsonEncodedText.Encode("LocalFolder");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_DriveFolderId = global::System.Text.Json.JsonEncodedText.Encode("DriveFolderId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_DriveFolderPath = global::System.Text.Json.JsonEncodedText.Encode("DriveFolderPath");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Mode = global::System.Text.Json.JsonEncodedText.Encode("Mode");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_CopyDeletes = global::System.Text.Json.JsonEncodedText.Encode("CopyDeletes");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_DeleteAfterUpload = global::System.Text.Json.JsonEncodedText.Encode("DeleteAfterUpload");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Paused = global::System.Text.Json.JsonEncodedText.Encode("Paused");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_IncludeSubfolders = global::System.Text.Json.JsonEncodedText.Encode("IncludeSubfolders");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_SkipExtensions = global::System.Text.Json.JsonEncodedText.Encode("SkipExtensions");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MaxFileMegabytes = global::System.Text.Json.JsonEncodedText.Encode("MaxFileMegabytes");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_WhenBothChanged = global::System.Text.Json.JsonEncodedText.Encode("WhenBothChanged");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_DriveOnlyFolders = global::System.Text.Json.JsonEncodedText.Encode("DriveOnlyFolders");

        /// <summary>
        /// The source-generated options associated with this context.
        /// </summary>
        protected override global::System.Text.Json.JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsJson"/> class.
        /// </summary>
        public SettingsJson() : base(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsJson"/> class.
        /// </summary>
        public SettingsJson(global::System.Text.Json.JsonSerializerOptions options) : base(options)
        {
        }

        /// <summary>
        /// Lets a converter registered in options.Converters take priority over the contract a
        /// Create_ method would otherwise build. When one is found, the type gets a plain value
        /// contract that sends all reading and writing through that converter. For example, if the
        /// Converters list holds a JsonStringEnumConverter, Create_SortColumn gets true here, and
        /// SortColumn values are written as names instead of numbers. On false, jsonTypeInfo is
        /// null and the caller must assign its own contract.
        /// </summary>
        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(global::System.Text.Json.JsonSerializerOptions options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            // Any matching converter, whether a factory or not, comes back already reduced to one
            // concrete converter for this exact type.
            global::System.Text.Json.Serialization.JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                // CreateValueInfo treats the type as an opaque value, so the converter alone
                // decides its JSON shape, even for collection types such as List<string>.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            // Null together with false tells the calling Create_ method to fall back to its own
            // contract.
            jsonTypeInfo = null;
            return false;
        }

        /// <summary>
        /// Scans Converters in list order and returns the first converter whose CanConvert accepts
        /// the type. If two registered converters both accept a type, the earlier one wins. Null
        /// entries are skipped. Returns null when nothing matches, which includes an empty
        /// Converters list.
        /// </summary>
        private static global::System.Text.Json.Serialization.JsonConverter? GetRuntimeConverterForType(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                global::System.Text.Json.Serialization.JsonConverter? significantConverter = options.Converters[i];

                if (significantConverter != null && significantConverter.CanConvert(type))
                {
                    // CanConvert has just been checked on this converter, so ExpandConverter is
                    // told not to check it again and only resolves a factory into its concrete
                    // converter.
                    return ExpandConverter(type, significantConverter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        /// <summary>
        /// Turns a converter into one usable for type. A plain converter is returned unchanged, and
        /// a JsonConverterFactory is asked for the concrete converter for that type. Callers that
        /// have not checked compatibility keep validateCanConvert true so that an unsuitable
        /// converter raises the exception below.
        /// </summary>
        private static global::System.Text.Json.Serialization.JsonConverter ExpandConverter(global::System.Type type, global::System.Text.Json.Serialization.JsonConverter converter, global::System.Text.Json.JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                // Fails at once, naming the converter's type and the target type, instead of
                // returning a converter that cannot handle the type.
                throw new global::System.InvalidOperationException(global::System.String.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is global::System.Text.Json.Serialization.JsonConverterFactory factory)
            {
                // The factory receives the same options, so the converter it builds can resolve
                // nested types through them.
                converter = factory.CreateConverter(type, options)!;
                // A factory must hand back a concrete converter. A null result, or a further
                // factory, would leave nothing that can read or write the type, so both cases
                // throw.
                if (converter is null || converter is global::System.Text.Json.Serialization.JsonConverterFactory)
                {
                    throw new global::System.InvalidOperationException(global::System.String.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }
        /// <summary>
        /// Returns <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for the provided <paramref name="type"/>,
        /// or <see langword="null" /> if the current context does not have metadata for it.
        /// </summary>
        public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
        {
            // Goes through Options rather than calling the resolver directly, so the lookup uses
            // the resolver and cache that the options hold. TryGetTypeInfo leaves typeInfo null
            // for a type that nothing resolves, which gives the documented null return instead of
            // an exception.
            Options.TryGetTypeInfo(type, out var typeInfo);
            return typeInfo;
        }

        /// <summary>
        /// The resolver entry point. It compares type for exact equality with each supported type
        /// and builds new metadata on every call, leaving caching to the options. It uses the
        /// options passed in, not this context's Options, so any options instance that uses this
        /// context as its resolver gets contracts bound to itself. Only exact matches count:
        /// typeof(int?) or a subclass of a listed type falls through to null. The checks test
        /// distinct types, so their order does not change the result.
        /// </summary>
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }

            if (type == typeof(global::ExplorerNative.ArchiveLevel))
            {
                return Create_ArchiveLevel(options);
            }

            if (type == typeof(global::ExplorerNative.ConflictChoice))
            {
                return Create_ConflictChoice(options);
            }

            if (type == typeof(global::ExplorerNative.DeleteMode))
            {
                return Create_DeleteMode(options);
            }

            if (type == typeof(global::ExplorerNative.DriveSyncPair))
            {
                return this.Create_DriveSyncPair(options);
            }

            if (type == typeof(global::ExplorerNative.FolderSizeMode))
            {
                return Create_FolderSizeMode(options);
            }

            if (type == typeof(global::ExplorerNative.PasteConflictPolicy))
            {
                return Create_PasteConflictPolicy(options);
            }

            if (type == typeof(global::ExplorerNative.Settings))
            {
                return this.Create_Settings(options);
            }

            if (type == typeof(global::ExplorerNative.SizeUnitStyle))
            {
                return this.Create_SizeUnitStyle(options);
            }

            if (type == typeof(global::ExplorerNative.SortColumn))
            {
                return this.Create_SortColumn(options);
            }

            if (type == typeof(global::ExplorerNative.SyncMode))
            {
                return this.Create_SyncMode(options);
            }

            // Dictionary<string, JsonElement> holds arbitrary JSON values under string keys. Its
            // contract writes each value through the JsonElement contract.
            if (type == typeof(global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>))
            {
                return Create_DictionaryStringJsonElement(options);
            }

            if (type == typeof(global::System.Collections.Generic.Dictionary<string, string>))
            {
                return this.Create_DictionaryStringString(options);
            }

            // The DriveSyncPair list has a contract of its own, separate from the single
            // DriveSyncPair handled above, because a list needs a list contract wrapping the
            // element contract.
            if (type == typeof(global::System.Collections.Generic.List<global::ExplorerNative.DriveSyncPair>))
            {
                return this.Create_ListDriveSyncPair(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<string>))
            {
                return this.Create_ListString(options);
            }

            if (type == typeof(global::System.Text.Json.JsonElement))
            {
                return this.Create_JsonElement(options);
            }

            if (type == typeof(int))
            {
                return Create_Int32(options);
            }

            if (type == typeof(int[]))
            {
                return Create_Int32Array(options);
            }

            if (type == typeof(long))
            {
                return this.Create_Int64(options);
            }

            if (type == typeof(string))
            {
                return Create_String(options);
            }

            if (type == typeof(uint))
            {
                return Create_UInt32(options);
            }

            // Any type not listed above yields null rather than an exception. When this resolver
            // is combined with others in a chain, a later resolver can still answer for that type.
            return null;
        }
        /// <summary>
        /// Gets the <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{global::ExplorerNative.SizeUnitStyle}"/> for the current context.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ExplorerNative.SizeUnitStyle> SizeUnitStyle => _SizeUnitStyle ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ExplorerNative.SizeUnitStyle>)Options.GetTypeInfo(typeof(global::ExplorerNative.SizeUnitStyle));

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ExplorerNative.SizeUnitStyle> Create_SizeUnitStyle(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Enum contract. A converter registered for SizeUnitStyle wins. Otherwise
            // GetEnumConverter supplies the library's default enum converter, which writes the
            // underlying number: a member whose value is 2 is written as 2.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ExplorerNative.SizeUnitStyle>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ExplorerNative.SizeUnitStyle> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::ExplorerNative.SizeUnitStyle>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::ExplorerNative.SizeUnitStyle>(options));
            }
            // Records this context as the resolver that produced the metadata. It is set on both
            // branches, so even a contract wrapping a custom converter reports this context as its
            // source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{global::ExplorerNative.SortColumn}"/> for the current context.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ExplorerNative.SortColumn> SortColumn => _SortColumn ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ExplorerNative.SortColumn>)Options.GetTypeInfo(typeof(global::ExplorerNative.SortColumn));

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ExplorerNative.SortColumn> Create_SortColumn(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Same pattern as SizeUnitStyle. A registered converter is checked first, and
            // otherwise SortColumn values are written as their underlying numbers by the default
            // enum converter.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ExplorerNative.SortColumn>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ExplorerNative.SortColumn> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::ExplorerNative.SortColumn>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::ExplorerNative.SortColumn>(options));
            }
            // Set after either branch, so the custom-converter contract is also tagged with this
            // context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{global::ExplorerNative.SyncMode}"/> for the current context.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ExplorerNative.SyncMode> SyncMode => _SyncMode ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ExplorerNative.SyncMode>)Options.GetTypeInfo(typeof(global::ExplorerNative.SyncMode));

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ExplorerNative.SyncMode> Create_SyncMode(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Same enum pattern for SyncMode. Adding a JsonStringEnumConverter to the options
            // changes the output from numbers to member names without touching this method.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ExplorerNative.SyncMode>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ExplorerNative.SyncMode> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::ExplorerNative.SyncMode>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::ExplorerNative.SyncMode>(options));
            }
            // Tags the contract with this context whichever branch created it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::System.Collections.Generic.Dictionary{string, global::System.Text.Json.JsonElement}"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>> DictionaryStringJsonElement => _DictionaryStringJsonElement ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>));

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>> Create_DictionaryStringJsonElement(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Dictionary contract for the built-in branch. ObjectCreator gives reading an empty
            // dictionary for the library to fill entry by entry, and SerializeHandler gives
            // writing a direct path through the handler below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>> collectionInfo = new() 
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>(),
                    SerializeHandler = DictionaryStringJsonElementSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>, string, global::System.Text.Json.JsonElement>(options, collectionInfo);
                // Assigns the default value, so this contract carries no number-handling setting
                // of its own. This applies only to the built-in branch, because a custom converter
                // handles numbers itself.
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Serialize method used by <see cref="DictionaryStringJsonElement"/>.
        /// </summary>
        private void DictionaryStringJsonElementSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement> value)
        {
            // A null dictionary is written as JSON null, not as an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Keys are written exactly as stored, with no dictionary key policy applied. For
            // example, a key "a" mapped to an element holding 1 is written as {"a":1}.
            foreach (global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.JsonElement> entry in value)
            {
                writer.WritePropertyName(entry.Key);
                // Each value goes through the JsonElement property, which resolves through
                // Options, so a converter registered for JsonElement is also used here. Otherwise
                // the element is written as the JSON it holds.
                global::System.Text.Json.JsonSerializer.Serialize(writer, entry.Value, JsonElement);
            }
            writer.WriteEndObject();
        }
        /// <summary>
        /// Gets the <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::System.Collections.Generic.Dictionary{string, string}"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> DictionaryStringString => _DictionaryStringString ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, string>));

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> Create_DictionaryStringString(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Contract for string-to-string dictionaries. A registered converter for the whole
            // dictionary type takes priority over the handler below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, string>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, string>> collectionInfo = new() 
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, string>(),
                    SerializeHandler = DictionaryStringStringSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, string>, string, string>(options, collectionInfo);
                // No number-handling setting of its own, matching the other collection contracts
                // built here.
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Serialize method used by <see cref="DictionaryStringString"/>.
        /// </summary>
        private void DictionaryStringStringSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, string> value)
        {
            // A null dictionary becomes JSON null rather than {}.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            foreach (global::System.Collections.Generic.KeyValuePair<string, string> entry in value)
            {
                // Writes key and value in one call with no key policy. An entry "k" mapped to "v"
                // gives {"k":"v"}, and a null value is written as JSON null, as in {"k":null}.
                writer.WriteString(entry.Key, entry.Value);
            }
            writer.WriteEndObject();
        }

        /// <summary>
        /// Gets the <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::System.Collections.Generic.List{global::ExplorerNative.DriveSyncPair}"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ExplorerNative.DriveSyncPair>> ListDriveSyncPair => _ListDriveSyncPair ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ExplorerNative.DriveSyncPair>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::ExplorerNative.DriveSyncPair>));

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ExplorerNative.DriveSyncPair>> Create_ListDriveSyncPair(global::System.Text.Json.JsonSerializerOptions options)
        {
            // List contract for DriveSyncPair. Reading starts from the empty list made by
            // ObjectCreator, and writing uses the handler below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::ExplorerNative.DriveSyncPair>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::ExplorerNative.DriveSyncPair>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::ExplorerNative.DriveSyncPair>> collectionInfo = new() 
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::ExplorerNative.DriveSyncPair>(),
                    SerializeHandler = ListDriveSyncPairSerializeHandler
                };

                // CreateListInfo takes both the list type and its element type, so reading
                // resolves each element through the DriveSyncPair contract.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::ExplorerNative.DriveSyncPair>, global::ExplorerNative.DriveSyncPair>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Serialize method used by <see cref="ListDriveSyncPair"/>.
        /// </summary>
        private void ListDriveSyncPairSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::ExplorerNative.DriveSyncPair> value)
        {
            // A null list is written as JSON null rather than [].
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                // Each element is written by calling DriveSyncPairSerializeHandler directly, not
                // by looking up a contract through Options, so the elements' JSON shape is decided
                // by that handler.
                this.DriveSyncPairSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }
        /// <summary>
        /// Gets the <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::System.Collections.Generic.List{string}"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<string>> ListString => _ListString ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<string>));

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<string>> Create_ListString(global::System.Text.Json.JsonSerializerOptions options)
        {
            // List<string> contract, built the same way as the DriveSyncPair list but with string
            // elements.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<string>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<string>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<string>> collectionInfo = new() 
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<string>(),
                    SerializeHandler = ListStringSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<string>, string>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Serialize method used by <see cref="ListString"/>.
        /// </summary>
        private void ListStringSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<string> value)
        {
            // A null list is written as JSON null rather than [].
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                // WriteStringValue writes a null element as JSON null, so a list holding "a" and
                // null is written as ["a",null].
                writer.WriteStringValue(value[i]);
            }

            writer.WriteEndArray();
        }
        /// <summary>
        /// Gets the <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::System.Text.Json.JsonElement"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> JsonElement => _JsonElement ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement>)Options.GetTypeInfo(typeof(global::System.Text.Json.JsonElement));

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> Create_JsonElement(global::System.Text.Json.JsonSerializerOptions options)
        {
            // JsonElement contract. Unless a converter for JsonElement is registered, the
            // library's JsonElementConverter copies the element's JSON through unchanged.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Text.Json.JsonElement>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Text.Json.JsonElement>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.JsonElementConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{int}"/> for the current context.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Int32 => _Int32 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Create_Int32(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Uses the library's Int32Converter unless a converter registered for int takes
            // priority.
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int32Converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{int[]}"/> for the current context.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int[]> Int32Array => _Int32Array ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int[]>)Options.GetTypeInfo(typeof(int[]));

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int[]> Create_Int32Array(global::System.Text.Json.JsonSerializerOptions options)
        {
            // ObjectCreator stays null because an array cannot be filled in place; CreateArrayInfo
            // builds the array itself when reading.
            if (!TryGetTypeInfoForRuntimeCustomConverter<int[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int[]> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<int[]> collectionInfo = new() 
                {
                    ObjectCreator = null,
                    SerializeHandler = Int32ArraySerializeHandler
                };

                // Only the element type is passed, and the contract is for int[].
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<int>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Serialize method used by <see cref="Int32Array"/>.
        /// </summary>
        private void Int32ArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, int[] value)
        {
            // A null array is written as JSON null rather than [].
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                // Each number is written directly by the writer, so the values 1, 2, 3 become
                // [1,2,3].
                writer.WriteNumberValue(value[i]);
            }

            writer.WriteEndArray();
        }
        /// <summary>
        /// Gets the <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{long}"/> for the current context.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Int64 => _Int64 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long));

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Create_Int64(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Uses the library's Int64Converter unless a converter registered for long takes
            // priority.
            if (!TryGetTypeInfoForRuntimeCustomConverter<long>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<long>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int64Converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{string}"/> for the current context.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> String => _String ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> Create_String(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Uses the library's StringConverter unless a converter registered for string takes
            // priority.
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{uint}"/> for the current context.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint> UInt32 => _UInt32 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint>)Options.GetTypeInfo(typeof(uint));

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint> Create_UInt32(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Uses the library's UInt32Converter unless a converter registered for uint takes
            // priority. The resulting contract is tagged with this context like every other
            // contract here.
            if (!TryGetTypeInfoForRuntimeCustomConverter<uint>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<uint>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.UInt32Converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore
