/*
 * Supplies System.Text.Json type metadata for three models, so they can be read and written
 * without reflection discovering their members. Each Create_ method first asks whether a converter
 * available at run time for the type should take over. If not, it fills a JsonObjectInfoValues
 * with how to construct the object, how to get its property and constructor-parameter lists on
 * demand, and a direct serialize handler, then turns it into a JsonTypeInfo. The public properties
 * fetch that info once through Options.GetTypeInfo and cache it. Property lists, parameter lists
 * and object creators must agree on names and positions, because deserialization fills creator
 * arguments by position.
 */
#pragma warning disable CS0618 // Type or member is obsolete
#pragma warning disable CS0162 // Unreachable code detected
#pragma warning disable CS0164 // This label has not been referenced
#pragma warning disable CS1591 // Missing XML doc comments
#pragma warning disable CS8777 // Parameter must have a non-null value when exiting.

namespace GalteVan.Communicator.BusinessLogic.Converters.Json
{
    internal partial class AppJsonSerializerContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the type info for TelephonyNotificationServerSettings. Incoming can only be set
        /// in an initializer, so the object is never created empty and then filled. Instead, read
        /// values are gathered into an argument array and handed to a creator in one step.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.TelephonyNotificationServerSettings> Create_TelephonyNotificationServerSettings(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When this check returns true, the type info it supplies is used as is and the object
            // metadata below is skipped. The resolver is still stamped at the end on both paths.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.TelephonyNotificationServerSettings>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.TelephonyNotificationServerSettings> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.TelephonyNotificationServerSettings>
                {
                    // A null ObjectCreator makes deserialization use the parameterized creator.
                    // args[0] is unboxed straight to bool, so the value at position 0 must be a
                    // boxed bool, matching the single entry in
                    // TelephonyNotificationServerSettingsCtorParamInit.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args =>
                        new global::GalteVan.Communicator.BusinessLogic.Models.Notifications.TelephonyNotificationServerSettings { Incoming = (bool)args[0] },
                    PropertyMetadataInitializer = _ => TelephonyNotificationServerSettingsPropInit(options),
                    ConstructorParameterMetadataInitializer =
                        TelephonyNotificationServerSettingsCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.TelephonyNotificationServerSettings).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null), SerializeHandler = TelephonyNotificationServerSettingsSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.TelephonyNotificationServerSettings>(options, objectInfo);
                // Null leaves number handling unset at the type level, so whatever the options
                // specify still applies to members of this type.
                jsonTypeInfo.NumberHandling = null;
            }

            // This is set on both branches, so even a type info produced through the converter
            // path reports this context as the resolver it came from.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TelephonyNotificationServerSettingsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array length must equal the number of properties described below. Adding a
            // member means growing it and filling the next index.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.TelephonyNotificationServerSettings),
                Converter = null,
                Getter = static (obj) => ((global::GalteVan.Communicator.BusinessLogic.Models.Notifications.TelephonyNotificationServerSettings)obj).Incoming,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Incoming",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.TelephonyNotificationServerSettings).GetProperty("Incoming", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            return properties;
        }

        /// <summary>
        /// Writes the object directly, without going through per-property metadata. For Incoming =
        /// false it emits an object holding one boolean member set to false, under the name held in
        /// PropName_Incoming. Unlike the UpdateNotificationsResult handler, there is no null branch
        /// here.
        /// </summary>
        private void TelephonyNotificationServerSettingsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::GalteVan.Communicator.BusinessLogic.Models.Notifications.TelephonyNotificationServerSettings value)
        {
            writer.WriteStartObject();
            writer.WriteBoolean(PropName_Incoming, ((global::GalteVan.Communicator.BusinessLogic.Models.Notifications.TelephonyNotificationServerSettings)value).Incoming);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the one creator argument. Name must match the JSON property so its value lands
        /// at Position 0, the slot the creator reads.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] TelephonyNotificationServerSettingsCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Incoming",
                ParameterType = typeof(bool),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            }
        };

        /// <summary>
        /// The ??= caches the first result, so only the first access goes through
        /// Options.GetTypeInfo and the cast. Because ??= is not atomic, concurrent first accesses
        /// may each resolve it, and the last write is kept.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.UpdateNotificationsResult> UpdateNotificationsResult => _UpdateNotificationsResult ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.UpdateNotificationsResult>)Options.GetTypeInfo(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.UpdateNotificationsResult));

        /// <summary>
        /// UpdateNotificationsResult has a parameterless constructor and a settable Key.
        /// Deserialization therefore creates an empty instance and assigns properties one by one,
        /// and no parameter list is needed.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.UpdateNotificationsResult> Create_UpdateNotificationsResult(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.UpdateNotificationsResult>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.UpdateNotificationsResult> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.UpdateNotificationsResult>
                {
                    // ObjectCreator is set and the parameterized creator is null, which selects
                    // the create-then-set path instead of the argument-array path used for the
                    // other two types.
                    ObjectCreator = static () => new global::GalteVan.Communicator.BusinessLogic.Models.Notifications.UpdateNotificationsResult(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => UpdateNotificationsResultPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.UpdateNotificationsResult).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null), SerializeHandler = UpdateNotificationsResultSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.UpdateNotificationsResult>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] UpdateNotificationsResultPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.UpdateNotificationsResult),
                Converter = null,
                Getter = static (obj) => ((global::GalteVan.Communicator.BusinessLogic.Models.Notifications.UpdateNotificationsResult)obj).Key,
                Setter = static (obj, value) => ((global::GalteVan.Communicator.BusinessLogic.Models.Notifications.UpdateNotificationsResult)obj).Key = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Key",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.UpdateNotificationsResult).GetProperty("Key", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // The property info is built against the same options captured by the initializer
            // lambda, so naming and null handling follow those options.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            return properties;
        }

        private void UpdateNotificationsResultSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::GalteVan.Communicator.BusinessLogic.Models.Notifications.UpdateNotificationsResult? value)
        {
            // A null instance becomes a JSON null literal instead of an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // If Key is null, WriteString writes a JSON null as that member's value instead of
            // throwing. A result with Key = "abc" becomes an object with one string member "abc".
            writer.WriteString(PropName_Key, ((global::GalteVan.Communicator.BusinessLogic.Models.Notifications.UpdateNotificationsResult)value).Key);
            writer.WriteEndObject();
        }
        /// <summary>
        /// Cached in the same way as UpdateNotificationsResult: resolved once through
        /// Options.GetTypeInfo and cast to the typed form.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.ApplicationSettings> ApplicationSettings => _ApplicationSettings ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.ApplicationSettings>)Options.GetTypeInfo(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.ApplicationSettings));

        /// <summary>
        /// ApplicationSettings is built through the argument-array path, like
        /// TelephonyNotificationServerSettings, but with thirteen slots instead of one.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.ApplicationSettings> Create_ApplicationSettings(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GalteVan.Communicator.BusinessLogic.Models.Settings.ApplicationSettings>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.ApplicationSettings> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Settings.ApplicationSettings>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args =>
                        new global::GalteVan.Communicator.BusinessLogic.Models.Settings.ApplicationSettings { TrayId = (string?)args[0], AutoStart = (bool)args[1], MainWindowSize = (global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowSize?)args[2], MainWindowPosition = (global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition?)args[3], NotificationsWindowPosition = (global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition?)args[4], IncomingCallsWindowPosition = (global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition?)args[5], ChatWindowSize = (global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowSize?)args[6], ChatWindowPosition = (global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition?)args[7], DownloadFolder = (string?)args[8], ShowTitle = (bool)args[9], LastCallsJournalViewTime = (global::System.DateTime)args[10], LastEventsTid = (long)args[11], Build = (long)args[12] },
                    PropertyMetadataInitializer = _ => ApplicationSettingsPropInit(options),
                    ConstructorParameterMetadataInitializer =
                        ApplicationSettingsCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.ApplicationSettings).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null), SerializeHandler = ApplicationSettingsSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.ApplicationSettings>(options, objectInfo);
                // Leaving NumberHandling null means the numeric members LastEventsTid and Build
                // follow the options' number handling.
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS1591
#pragma warning restore CS8777
#pragma warning restore CS0164
#pragma warning restore CS0162
#pragma warning restore CS0618
