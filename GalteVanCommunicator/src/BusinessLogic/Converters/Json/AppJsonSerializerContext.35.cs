/*
 * Builds the System.Text.Json contract metadata for several settings and session types:
 * TelephonyNotificationSettings, the WaveFileType enum, WindowPosition, WindowSize, their nullable
 * forms and TelephonySession. Each public accessor calls Options.GetTypeInfo once and caches the
 * result in its backing field with ??=, so later reads reuse the same JsonTypeInfo. Each Create_
 * method follows the same sequence. It first checks whether the options supply a converter for the
 * type. If they do not, it builds either object metadata (creator, property initializer, optional
 * constructor-parameter list and a direct serialize handler) or value metadata around a single
 * converter. Every result, on both paths, is marked as produced by this resolver before it is
 * returned.
 */
#pragma warning disable CS8765 // Nullability of type of parameter doesn't match overridden member (possibly due to nullability attributes).
namespace GalteVan.Communicator.BusinessLogic.Converters.Json;

using System.Buffers;
using System.Collections.Concurrent;
using System.Numerics;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using GalteVan.Communicator.BusinessLogic.Models;
using CommonSettings = BusinessLogic.Models.Settings.CommonSettings;
using NotificationSettings = BusinessLogic.Models.Settings.NotificationSettings;
using TelephonyNotificationSettings = BusinessLogic.Models.Settings.TelephonyNotificationSettings;
using TranslationData = BusinessLogic.Models.TranslationData;
using WaveFileType = BusinessLogic.Models.Settings.WaveFileType;
using WindowPosition = BusinessLogic.Models.Settings.WindowPosition;
using WindowSize = BusinessLogic.Models.Settings.WindowSize;
using WindowSizeConverter = BusinessLogic.Models.Settings.WindowSizeConverter;

/// <summary>
/// Provides metadata about (de)serializable types relevant to the <see cref="AppJsonSerializerContext"/>.
/// </summary>
internal partial class AppJsonSerializerContext : JsonSerializerContext
{
    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.TelephonyNotificationSettings> Create_TelephonyNotificationSettings(JsonSerializerOptions options)
    {
        // When the options already carry a converter for this type, the out value is used
        // unchanged and none of the object metadata below is built; only OriginatingResolver is
        // stamped afterwards.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::GalteVan.Communicator.BusinessLogic.Models.Settings.TelephonyNotificationSettings>(options, out JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.TelephonyNotificationSettings>? jsonTypeInfo))
        {
            // ObjectCreator is null, so deserialization has no parameterless path and must go
            // through the parameterized creator, fed by the single entry from
            // TelephonyNotificationSettingsCtorParamInit.
            JsonObjectInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Settings.TelephonyNotificationSettings> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::GalteVan.Communicator.BusinessLogic.Models.Settings.TelephonyNotificationSettings() { Incoming = (bool)args[0] },
                PropertyMetadataInitializer = _ => TelephonyNotificationSettingsPropInit(options),
                ConstructorParameterMetadataInitializer = TelephonyNotificationSettingsCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.TelephonyNotificationSettings).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = TelephonyNotificationSettingsSerializeHandler
            };

            // CreateObjectInfo combines the delegates above with the options into one contract;
            // the property and parameter initializers are passed as delegates here rather than
            // being run at this point.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.TelephonyNotificationSettings>(options, objectInfo);
            // A null NumberHandling on the type leaves number handling to whatever the options
            // specify.
            jsonTypeInfo.NumberHandling = null;
        }

        // Stamped after the if-block so the resolver link is set whether the metadata came from a
        // custom converter or was built above.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    private static JsonPropertyInfo[] TelephonyNotificationSettingsPropInit(JsonSerializerOptions options)
    {
        // The array length must equal the number of property infos filled in below, here one for
        // Incoming.
        var properties = new JsonPropertyInfo[1];

        JsonPropertyInfoValues<bool> info0 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.TelephonyNotificationSettings),
            Converter = null,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Settings.TelephonyNotificationSettings)obj).Incoming,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Incoming",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.TelephonyNotificationSettings).GetProperty("Incoming", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };

        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

        return properties;
    }

    private void TelephonyNotificationSettingsSerializeHandler(Utf8JsonWriter writer, global::GalteVan.Communicator.BusinessLogic.Models.Settings.TelephonyNotificationSettings value)
    {
        writer.WriteStartObject();
        // Produces a one-member object, for example {"Incoming":false}; no null check is made
        // before value.Incoming is read.
        writer.WriteBoolean(PropName_Incoming, value.Incoming);
        writer.WriteEndObject();
    }
    /// <summary>
    /// A single parameter entry ties the JSON member Incoming to args[0] of the parameterized
    /// creator. IsMemberInitializer true means it is filled through the init-only property, not a
    /// real constructor argument. IsNullable false reflects the bool type.
    /// </summary>
    private static JsonParameterInfoValues[] TelephonyNotificationSettingsCtorParamInit() => new JsonParameterInfoValues[]
    {
        new()
        {
            // This name must match the JSON member Incoming for the value to be routed into
            // args[0].
            Name = "Incoming",
            ParameterType = typeof(bool),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true,
        },
    };
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WaveFileType> WaveFileType => _WaveFileType ??= (JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WaveFileType>)Options.GetTypeInfo(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.WaveFileType));

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WaveFileType> Create_WaveFileType(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WaveFileType>(options, out JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WaveFileType>? jsonTypeInfo))
        {
            // WaveFileType is handled as a single value by the enum converter the library returns
            // for these options, so it has no property list or serialize handler.
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WaveFileType>(options, JsonMetadataServices.GetEnumConverter<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WaveFileType>(options));
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition> WindowPosition => _WindowPosition ??= (JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition>)Options.GetTypeInfo(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition));

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition> Create_WindowPosition(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition>(options, out JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition>? jsonTypeInfo))
        {
            // WindowPosition is built with a parameterless creator and then filled through the X
            // and Y setters, unlike TelephonyNotificationSettings, which needs the parameterized
            // path.
            JsonObjectInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition> objectInfo = new()
            {
                ObjectCreator = static () => new global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition(),
                PropertyMetadataInitializer = _ => WindowPositionPropInit(options),
                ConstructorAttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = WindowPositionSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    private static JsonPropertyInfo[] WindowPositionPropInit(JsonSerializerOptions options)
    {
        // Two slots, filled in the order X then Y; the serialize handler writes them in the same
        // order.
        var properties = new JsonPropertyInfo[2];

        JsonPropertyInfoValues<double> info0 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition),
            Converter = null,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition)obj).X,
            Setter = static (obj, value) => global::System.Runtime.CompilerServices.Unsafe.Unbox<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition>(obj).X = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "X",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition).GetProperty("X", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, returnType: typeof(double), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };

        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
        JsonPropertyInfoValues<double> info1 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition),
            Converter = null,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition)obj).Y,
            Setter = static (obj, value) => global::System.Runtime.CompilerServices.Unsafe.Unbox<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition>(obj).Y = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Y",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition).GetProperty("Y", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, returnType: typeof(double), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };

        // Index 1 holds Y; a third member would need the array length at its allocation raised to
        // match.
        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

        return properties;
    }

    /// <summary>
    /// No null check is needed here; the setters above unbox the instance, which shows
    /// WindowPosition is a value type.
    /// </summary>
    private void WindowPositionSerializeHandler(Utf8JsonWriter writer, global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition value)
    {
        writer.WriteStartObject();
        // Both coordinates are written as JSON numbers, for example {"X":10.5,"Y":20}.
        // Utf8JsonWriter rejects NaN and infinities in WriteNumber, so such coordinates fail
        // unless the options route through another converter.
        writer.WriteNumber(PropName_X, value.X);
        writer.WriteNumber(PropName_Y, value.Y);
        writer.WriteEndObject();
    }
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition?> NullableWindowPosition => _NullableWindowPosition ??= (JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition?>)Options.GetTypeInfo(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition?));

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition?> Create_NullableWindowPosition(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition?>(options, out JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition?>? jsonTypeInfo))
        {
            // The nullable converter reads a JSON null as a null WindowPosition? and passes any
            // other token to the WindowPosition converter resolved from the same options.
            JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition>(options);
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowPosition?>(options, converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowSize> WindowSize => _WindowSize ??= (JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowSize>)Options.GetTypeInfo(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowSize));

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowSize> Create_WindowSize(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowSize>(options, out JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowSize>? jsonTypeInfo))
        {
            // WindowSize uses a fresh WindowSizeConverter instance on each call. skipNullableWrap
            // true keeps ExpandConverter from wrapping it for Nullable<T>, because WindowSize?
            // gets its own metadata in Create_NullableWindowSize.
            JsonConverter converter = ExpandConverter(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowSize), new global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowSizeConverter(), options, skipNullableWrap: true);
            // Value metadata means WindowSizeConverter alone decides the JSON shape of WindowSize;
            // no property list exists for it here.
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowSize>(options, converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowSize?> NullableWindowSize => _NullableWindowSize ??= (JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowSize?>)Options.GetTypeInfo(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowSize?));

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowSize?> Create_NullableWindowSize(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowSize?>(options, out JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowSize?>? jsonTypeInfo))
        {
            // The underlying WindowSize converter is obtained through the options, so a null JSON
            // token becomes null and anything else goes to whatever converter the options give for
            // WindowSize.
            JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowSize>(options);
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.WindowSize?>(options, converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.TelephonySession> TelephonySession => _TelephonySession ??= (JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.TelephonySession>)Options.GetTypeInfo(typeof(global::GalteVan.Communicator.BusinessLogic.Models.TelephonySession));

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.TelephonySession> Create_TelephonySession(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::GalteVan.Communicator.BusinessLogic.Models.TelephonySession>(options, out JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.TelephonySession>? jsonTypeInfo))
        {
            // TelephonySession is created with its parameterless constructor and then populated
            // through the Key setter.
            JsonObjectInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.TelephonySession> objectInfo = new()
            {
                ObjectCreator = static () => new global::GalteVan.Communicator.BusinessLogic.Models.TelephonySession(),
                PropertyMetadataInitializer = _ => TelephonySessionPropInit(options),
                ConstructorAttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.TelephonySession).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = TelephonySessionSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::GalteVan.Communicator.BusinessLogic.Models.TelephonySession>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    private static JsonPropertyInfo[] TelephonySessionPropInit(JsonSerializerOptions options)
    {
        var properties = new JsonPropertyInfo[1];

        JsonPropertyInfoValues<string> info0 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.TelephonySession),
            Converter = null,
            Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.TelephonySession)obj).Key,
            Setter = static (obj, value) => ((global::GalteVan.Communicator.BusinessLogic.Models.TelephonySession)obj).Key = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Key",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.TelephonySession).GetProperty("Key", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };

        // Only one property, Key, is described, so other members of TelephonySession are not part
        // of this contract.
        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

        return properties;
    }

    private void TelephonySessionSerializeHandler(Utf8JsonWriter writer, global::GalteVan.Communicator.BusinessLogic.Models.TelephonySession value)
    {
        // A null session is written as the JSON literal null instead of an object.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // When Key is null, WriteString writes a JSON null for the member, giving {"Key":null};
        // otherwise it gives, for example, {"Key":"abc"}.
        writer.WriteString(PropName_Key, value.Key);
        writer.WriteEndObject();
    }
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.TranslationData> TranslationData => _TranslationData ??= (JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.TranslationData>)Options.GetTypeInfo(typeof(global::GalteVan.Communicator.BusinessLogic.Models.TranslationData));
}
