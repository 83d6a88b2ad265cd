/*
 * Builds System.Text.Json metadata for two settings models, EmailsNotificationSettings and
 * EventsSettings, within the app's serializer context. Each Create_ method first asks
 * TryGetTypeInfoForRuntimeCustomConverter for ready-made type info. Only when that fails does it
 * assemble object info from four pieces: an args-based creator, lazily built property metadata,
 * constructor-parameter metadata and a direct serialize handler. Reading collects values into an
 * args array whose slots follow the parameter positions and then builds the object with an
 * initializer. Writing goes straight through the handler.
 */
#pragma warning disable CS1591

namespace GalteVan.Communicator.BusinessLogic.Converters.Json
{
    using System;
    using System.Buffers;
    using System.Buffers.Binary;
    using System.Collections.Immutable;
    using System.Diagnostics.CodeAnalysis;
    using System.Numerics;
    using System.Runtime.CompilerServices;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;
    using System.Text.Json.Serialization.Metadata;

    internal partial class AppJsonSerializerContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns metadata for EmailsNotificationSettings. When the helper reports success, its
        /// type info is used as is and the object metadata below is never built.
        /// </summary>
        private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.EmailsNotificationSettings> Create_EmailsNotificationSettings(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GalteVan.Communicator.BusinessLogic.Models.Settings.EmailsNotificationSettings>(options, out JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.EmailsNotificationSettings> jsonTypeInfo))
            {
                // ObjectCreator stays null, so there is no parameterless creation path. The
                // property setters below all throw, so values can reach a new instance only
                // through the args array.
                JsonObjectInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Settings.EmailsNotificationSettings> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::GalteVan.Communicator.BusinessLogic.Models.Settings.EmailsNotificationSettings
                    {
                        // Each args index must equal the Position given in
                        // EmailsNotificationSettingsCtorParamInit: Personal 0, Permission 1,
                        // Assigned 2. If these drift apart, a value lands in the wrong property.
                        Personal = (bool)args[0],
                        Permission = (bool)args[1],
                        Assigned = (bool)args[2]
                    },
                    PropertyMetadataInitializer = _ => EmailsNotificationSettingsPropInit(options),
                    ConstructorParameterMetadataInitializer = EmailsNotificationSettingsCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.EmailsNotificationSettings).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = EmailsNotificationSettingsSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.EmailsNotificationSettings>(options, objectInfo);
                // Leaves number handling unset at the type level for this object.
                jsonTypeInfo.NumberHandling = null;
            }

            // This is set on both paths, including info that came from the custom-converter
            // helper, so every returned info names this context as its resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds one property entry per member in the fixed order Personal, Permission, Assigned.
        /// Each entry sits at the same array index as its constructor position.
        /// </summary>
        private static JsonPropertyInfo[] EmailsNotificationSettingsPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            // A null Converter leaves the bool converter to be resolved from the options. The
            // getter casts the boxed object back to the model. The setter always throws, because
            // these members are written only through the initializer.
            var info0 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.EmailsNotificationSettings),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Settings.EmailsNotificationSettings)obj).Personal,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Personal",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.EmailsNotificationSettings).GetProperty("Personal", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Type.EmptyTypes, modifiers: null)
            };
            // CreatePropertyInfo ties the entry to the same options instance that the object info
            // uses.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);

            var info1 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.EmailsNotificationSettings),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Settings.EmailsNotificationSettings)obj).Permission,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Permission",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.EmailsNotificationSettings).GetProperty("Permission", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Type.EmptyTypes, modifiers: null)
            };
            // The second slot holds Permission, matching args[1] in the creator.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);

            var info2 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.EmailsNotificationSettings),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Settings.EmailsNotificationSettings)obj).Assigned,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Assigned",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.EmailsNotificationSettings).GetProperty("Assigned", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Type.EmptyTypes, modifiers: null)
            };
            // The third and last slot holds Assigned, matching args[2].
            properties[2] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);

            return properties;
        }

        /// <summary>
        /// Writes the three flags in a fixed order using the PropName_ fields as keys. For example,
        /// an instance with true, false, true produces
        /// {"Personal":true,"Permission":false,"Assigned":true} under those names.
        /// </summary>
        private void EmailsNotificationSettingsSerializeHandler(Utf8JsonWriter writer, global::GalteVan.Communicator.BusinessLogic.Models.Settings.EmailsNotificationSettings value)
        {
            writer.WriteStartObject();
            writer.WriteBoolean(PropName_Personal, value.Personal);
            writer.WriteBoolean(PropName_Permission, value.Permission);
            writer.WriteBoolean(PropName_Assigned, value.Assigned);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the three args slots. IsMemberInitializer marks each one as an
        /// object-initializer member rather than a real constructor parameter. IsNullable is false
        /// because each slot holds a bool value.
        /// </summary>
        private static JsonParameterInfoValues[] EmailsNotificationSettingsCtorParamInit() => [ new()
        {
            Name = "Personal",
            ParameterType = typeof(bool),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true
        }, new()
        {
            Name = "Permission",
            ParameterType = typeof(bool),
            Position = 1,
            IsNullable = false,
            IsMemberInitializer = true
        }, new()
        {
            Name = "Assigned",
            ParameterType = typeof(bool),
            Position = 2,
            IsNullable = false,
            IsMemberInitializer = true
        } ];

        /// <summary>
        /// Lazily caches the EventsSettings metadata. The first read asks Options.GetTypeInfo and
        /// stores the cast result in _EventsSettings, and later reads return the stored value.
        /// </summary>
        public JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.EventsSettings> EventsSettings
        {
            get => _EventsSettings ?? (JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.EventsSettings>)(_EventsSettings = (JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.EventsSettings>)Options.GetTypeInfo(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.EventsSettings)));
        }

        /// <summary>
        /// Follows the same pattern as Create_EmailsNotificationSettings, but for six members.
        /// </summary>
        private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.EventsSettings> Create_EventsSettings(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GalteVan.Communicator.BusinessLogic.Models.Settings.EventsSettings>(options, out JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.EventsSettings> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Settings.EventsSettings> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::GalteVan.Communicator.BusinessLogic.Models.Settings.EventsSettings
                    {
                        // The slot order is Notifications 0, SoundsEnabled 1, EventRingtone 2,
                        // ChatRingtone 3, ChatMessageRingtone 4, CallRingtone 5. The four ringtone
                        // slots share the WaveFileType type, so the parameter list from
                        // EventsSettingsCtorParamInit must keep exactly these positions; otherwise
                        // two ringtones could silently swap.
                        Notifications = (global::GalteVan.Communicator.BusinessLogic.Models.Settings.NotificationsType)args[0],
                        SoundsEnabled = (bool)args[1],
                        EventRingtone = (global::GalteVan.Communicator.BusinessLogic.Models.Settings.WaveFileType)args[2],
                        ChatRingtone = (global::GalteVan.Communicator.BusinessLogic.Models.Settings.WaveFileType)args[3],
                        ChatMessageRingtone = (global::GalteVan.Communicator.BusinessLogic.Models.Settings.WaveFileType)args[4],
                        CallRingtone = (global::GalteVan.Communicator.BusinessLogic.Models.Settings.WaveFileType)args[5]
                    },
                    PropertyMetadataInitializer = _ => EventsSettingsPropInit(options),
                    ConstructorParameterMetadataInitializer = EventsSettingsCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.EventsSettings).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = EventsSettingsSerializeHandler
                };
                // Combines the object info with the options into the final EventsSettings type
                // info.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.EventsSettings>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // As above, the resolver is stamped whichever path produced the info.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
