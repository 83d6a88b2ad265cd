/*
 * Supplies System.Text.Json metadata for the ChatStorage, GeoInfo and PhraseGroup models as part
 * of the AppJsonSerializerContext resolver. Each public type-info property fetches its metadata
 * once from Options.GetTypeInfo and caches it in a backing field. Each Create_ method yields to a
 * runtime custom converter when the options have one. Otherwise it describes the properties, the
 * init-only members passed as creator arguments, and a fast-path serialize handler. On read,
 * init-only members arrive through an argument array whose indexes match the Position values in
 * the CtorParamInit methods. On write, the handlers emit properties in a fixed order using cached
 * PropName_ values.
 */
#pragma warning disable

namespace GalteVan.Communicator.BusinessLogic.Converters.Json
{
    using global::System;
    using global::System.Buffers;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using GalteVan.Communicator.BusinessLogic.Models;
    using GalteVan.Communicator.BusinessLogic.Models.Chats;
    using GalteVan.Communicator.BusinessLogic.Models.Notifications;
    using GalteVan.Communicator.BusinessLogic.Models.CallsJournal;
    using GalteVan.Communicator.BusinessLogic.Models.History;
    using GalteVan.Communicator.BusinessLogic.Models.Settings;
    using System.Collections.Concurrent;

    internal partial class AppJsonSerializerContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// The ??= stores the first result in _ChatStorage, so later reads skip the options lookup.
        /// If two threads make the first call together, each may query GetTypeInfo and the last
        /// assignment stays. The cast requires the options to resolve ChatStorage to a
        /// JsonTypeInfo&lt;ChatStorage&gt;.
        /// </summary>
        public JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage> ChatStorage => _ChatStorage ??= (JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage>)Options.GetTypeInfo(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage));

        /// <summary>
        /// Builds the ChatStorage metadata from the given options. This info either comes from the
        /// custom-converter helper or is assembled from the object values below. Both paths end by
        /// stamping this context as the originating resolver.
        /// </summary>
        private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage> Create_ChatStorage(JsonSerializerOptions options)
        {
            // When the helper returns true, its info is used unchanged and the property, creator
            // and handler metadata below is never built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage>(options, out JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage>
                {
                    // With no parameterless creator, deserialization must go through the
                    // parameterized creator. That creator is the only place the init-only
                    // LastTidMap can be assigned. The other three properties are written
                    // afterwards through their setters.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage(){ LastTidMap = ((global::System.Collections.Concurrent.ConcurrentDictionary<long, long>)args[0]) },
                    PropertyMetadataInitializer = _ => ChatStoragePropInit(options),
                    ConstructorParameterMetadataInitializer = ChatStorageCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = ChatStorageSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage>(options, objectInfo);
                // A null NumberHandling leaves number handling to the options rather than fixing
                // it for this type.
                jsonTypeInfo.NumberHandling = null;
            }

            // This is set on both the converter path and the metadata path, so the returned info
            // always names this context as its source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] ChatStoragePropInit(JsonSerializerOptions options)
        {
            // The array length must equal the number of entries filled below, indexes 0 to 3. The
            // order here is the order the metadata lists the properties in.
            var properties = new JsonPropertyInfo[4];

            // LastMessageTid is a plain read-write long. On read, its setter runs after the object
            // has been created.
            var info0 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage)obj).LastMessageTid,
                Setter = static (obj, value) => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage)obj).LastMessageTid = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LastMessageTid",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage).GetProperty("LastMessageTid", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<long>(options, info0);

            var info1 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage)obj).LastOpenedChatId,
                Setter = static (obj, value) => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage)obj).LastOpenedChatId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LastOpenedChatId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage).GetProperty("LastOpenedChatId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<long>(options, info1);

            // The declared type is the read-only interface. On read, System.Text.Json fills it
            // with a List<long>, since an interface cannot be created directly.
            var info2 = new JsonPropertyInfoValues<IReadOnlyList<long>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage)obj).OpenedChatIds,
                Setter = static (obj, value) => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage)obj).OpenedChatIds = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OpenedChatIds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage).GetProperty("OpenedChatIds", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IReadOnlyList<long>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<IReadOnlyList<long>>(options, info2);
            // LastTidMap is init-only, so this setter throws if it is ever called. The map is
            // supplied to the creator as args[0] instead. For example, {"LastTidMap":{"5":12}}
            // binds to parameter position 0 and becomes the dictionary set in the initializer.
            var info3 = new JsonPropertyInfoValues<ConcurrentDictionary<long, long>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage)obj).LastTidMap,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LastTidMap",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage).GetProperty("LastTidMap", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Concurrent.ConcurrentDictionary<long, long>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<ConcurrentDictionary<long, long>>(options, info3);

            return properties;
        }

        /// <summary>
        /// A null model is written as a JSON null. Otherwise an object is written with
        /// LastMessageTid, LastOpenedChatId, OpenedChatIds and LastTidMap, in that order. For
        /// example,
        /// {"LastMessageTid":40,"LastOpenedChatId":3,"OpenedChatIds":[3,8],"LastTidMap":{"3":40}},
        /// where the dictionary's long keys appear as strings.
        /// </summary>
        private void ChatStorageSerializeHandler(Utf8JsonWriter writer, global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // The cached PropName_ values write each property name without re-encoding it on every
            // call.
            writer.WriteNumber(PropName_LastMessageTid, value.LastMessageTid);
            writer.WriteNumber(PropName_LastOpenedChatId, value.LastOpenedChatId);
            writer.WritePropertyName(PropName_OpenedChatIds);
            // The property name is written separately because the list value comes from its own
            // handler. That handler must write exactly one JSON value after the name.
            IReadOnlyListInt64SerializeHandler(writer, value.OpenedChatIds);
            writer.WritePropertyName(PropName_LastTidMap);
            // The map goes through the full serializer using the ConcurrentDictionaryInt64Int64
            // type info for long keys and values. The writer is shared, so the value lands inside
            // the object started above.
            JsonSerializer.Serialize(writer, value.LastTidMap, ConcurrentDictionaryInt64Int64);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the creator arguments for ChatStorage. This single entry feeds args[0] in the
        /// parameterized creator.
        /// </summary>
        private static JsonParameterInfoValues[] ChatStorageCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // The name must equal the JSON property name so a LastTidMap member in the input
                // binds to this argument. IsMemberInitializer marks it as an init member rather
                // than a real constructor parameter, so an input without it leaves args[0] as
                // null.
                Name = "LastTidMap",
                ParameterType = typeof(global::System.Collections.Concurrent.ConcurrentDictionary<long, long>),
                Position = 0,
                IsNullable = true,
                IsMemberInitializer = true,
            }
        };
        /// <summary>
        /// Same caching as ChatStorage: the first read stores the resolved GeoInfo metadata in
        /// _GeoInfo, and the cast requires a JsonTypeInfo&lt;GeoInfo&gt; from the options.
        /// </summary>
        public JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.GeoInfo> GeoInfo => _GeoInfo ??= (JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.GeoInfo>)Options.GetTypeInfo(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.GeoInfo));

        /// <summary>
        /// Builds the GeoInfo metadata in the same two-path way as Create_ChatStorage, deferring to
        /// a custom converter when one applies.
        /// </summary>
        private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.GeoInfo> Create_GeoInfo(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GalteVan.Communicator.BusinessLogic.Models.Chats.GeoInfo>(options, out JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.GeoInfo> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Chats.GeoInfo>
                {
                    // Both City and Country are init-only, so the creator fills them from args[0]
                    // and args[1]. No property setter is used on read.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::GalteVan.Communicator.BusinessLogic.Models.Chats.GeoInfo(){ City = ((string)args[0]), Country = ((string)args[1]) },
                    PropertyMetadataInitializer = _ => GeoInfoPropInit(options),
                    ConstructorParameterMetadataInitializer = GeoInfoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.GeoInfo).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = GeoInfoSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.GeoInfo>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] GeoInfoPropInit(JsonSerializerOptions options)
        {
            // Two entries, City at index 0 and Country at index 1, matching the serialize
            // handler's order.
            var properties = new JsonPropertyInfo[2];

            // The throwing setter reflects that City is init-only; its value reaches the object
            // only through the creator's args[0].
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.GeoInfo),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.GeoInfo)obj).City,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "City",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.GeoInfo).GetProperty("City", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            // Country is init-only like City, so it also has a throwing setter and is filled from
            // args[1].
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.GeoInfo),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Chats.GeoInfo)obj).Country,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Country",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.GeoInfo).GetProperty("Country", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            return properties;
        }

        /// <summary>
        /// Null writes a JSON null. Otherwise City then Country are written. A null string is
        /// written as JSON null by Utf8JsonWriter.WriteString. For example, City "Oslo" with
        /// Country null gives {"City":"Oslo","Country":null}.
        /// </summary>
        private void GeoInfoSerializeHandler(Utf8JsonWriter writer, global::GalteVan.Communicator.BusinessLogic.Models.Chats.GeoInfo? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteString(PropName_City, value.City);
            writer.WriteString(PropName_Country, value.Country);

            writer.WriteEndObject();
        }

        /// <summary>
        /// The Position values must match the creator's indexes: City is 0 and Country is 1. Both
        /// are nullable member initializers, so a missing member leaves its argument null.
        /// </summary>
        private static JsonParameterInfoValues[] GeoInfoCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "City",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Country",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true,
            },
        };
        /// <summary>
        /// Same caching as the other type-info properties: the first read stores the resolved
        /// PhraseGroup metadata in _PhraseGroup.
        /// </summary>
        public JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.PhraseGroup> PhraseGroup => _PhraseGroup ??= (JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.PhraseGroup>)Options.GetTypeInfo(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.PhraseGroup));

        /// <summary>
        /// Builds the PhraseGroup metadata in the same two-path way, returning the custom-converter
        /// info when the helper finds one.
        /// </summary>
        private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.PhraseGroup> Create_PhraseGroup(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GalteVan.Communicator.BusinessLogic.Models.Chats.PhraseGroup>(options, out JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.PhraseGroup> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Chats.PhraseGroup>
                {
                    // The creator unboxes args[0] as a long, so position 0 must carry a boxed
                    // long, which is 0 when GroupId is absent. It casts args[1] to
                    // IReadOnlyList<string> for Phrases. Both members are set only inside this
                    // object initializer.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::GalteVan.Communicator.BusinessLogic.Models.Chats.PhraseGroup(){ GroupId = ((long)args[0]), Phrases = ((global::System.Collections.Generic.IReadOnlyList<string>)args[1]) },
                    PropertyMetadataInitializer = _ => PhraseGroupPropInit(options),
                    ConstructorParameterMetadataInitializer = PhraseGroupCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.PhraseGroup).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = PhraseGroupSerializeHandler
                };

                // CreateObjectInfo combines the options with the values above into the object
                // metadata. Property and parameter initializers are passed as delegates rather
                // than called here.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.PhraseGroup>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // The PhraseGroup info is tagged with this context on both paths, as for the other two
            // models.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
