/*
 * Describes to System.Text.Json how to read every property of ChatModuleItem without discovering
 * them by reflection at run time. ChatModuleItemPropInit builds one JsonPropertyInfo per property,
 * each from a JsonPropertyInfoValues<T> that supplies a getter, a setter, a JSON name, an optional
 * converter and a lazy attribute lookup, and returns them in one array. The class derives from
 * JsonSerializerContext and implements IJsonTypeInfoResolver, and its attribute list names the
 * root types it answers for. Every getter casts the incoming object to ChatModuleItem and reads
 * one property. Every setter throws, so these entries can supply values for writing JSON but
 * cannot assign them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.CallsJournal;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.BusinessLogic.Models.History;
using GalteVan.Communicator.BusinessLogic.Models.Notifications;
using GalteVan.Communicator.BusinessLogic.Models.Settings;

namespace GalteVan.Communicator.BusinessLogic.Converters.Json
{
    // Each JsonSerializable attribute names a root type this context supplies metadata for. Array
    // entries such as User[], ChatListItem[] and CallsJournalItem[] register the whole array, so a
    // top-level JSON array can be read or written as that type directly. The Dictionary<string,
    // int> entry covers a JSON object whose values are all 32-bit integers, for example
    // {"a":1,"b":2}. ChatModuleItem, whose properties are described below, is not in this list.
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryResult))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryItemData))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.CommonSettings))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.LoginResult))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.User[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserShort[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatListItem[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachmentPreview))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageUser))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatCommandResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.ChatReceiveMessagesResponse[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.StartChatResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.SendChatFileResponse[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.CallsJournal.CallsJournalItem[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.TelephonySession))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.UserPublicChatStatusResult))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.PhraseGroup[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.UpdateNotificationsResult))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.NotificationSettings))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.CrashModel))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<global::System.String, global::System.Int32>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.TranslationData))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.ServerUserSettings))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.GroupCountResult))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    internal partial class AppJsonSerializerContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        // Takes the options object and returns a new 20-entry array each time it is called,
        // keeping no state between calls. Every CreatePropertyInfo call below receives the same
        // options, so each entry's converter lookup, naming policy, ignore rules and number
        // handling are tied to that options instance.
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ChatModuleItemPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length 20 equals the number of info objects built below, info0 through info19.
            // Adding or removing a property means changing this size and every later index
            // together. Otherwise a slot stays null or an index runs past the end and throws
            // IndexOutOfRangeException.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[20];

            // Id is a non-nullable 64-bit integer with no JsonPropertyName override. Its JSON key
            // is "Id" passed through the options' naming policy, if one is set, so with camel case
            // it becomes "id" and with no policy it stays "Id".
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int64>
            {
                // These three flags mark the member as a public, non-virtual property rather than
                // a field. Every entry in this method carries the same three values.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // CreatePropertyInfo turns the plain description into a JsonPropertyInfo bound to
            // options. Its type argument must be the same long used in
            // JsonPropertyInfoValues<long> above, and index 0 makes Id the first entry in the
            // list.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Int64>(options, info0);

            // AccessDenied, NotFound and Failed, built in this block and the next two, are three
            // separate booleans. They are written as JSON true or false under the policy-derived
            // name of each property, and nothing here ties their values to one another.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                // Converter = null leaves the bool converter to be resolved from options. A
                // converter for bool registered in the options' Converters list would therefore
                // also apply to this property.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem)obj).AccessDenied,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AccessDenied",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem).GetProperty("AccessDenied", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 1 holds AccessDenied, right after Id.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info1);

            // NotFound follows the same pattern as AccessDenied: a plain bool with no name
            // override and no custom converter.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                // The Getter in this block casts its object argument to ChatModuleItem before
                // reading NotFound. Passing any other object type throws InvalidCastException at
                // the moment the value is read.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem)obj).NotFound,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NotFound",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem).GetProperty("NotFound", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 2 holds NotFound.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info2);

            // Like every Setter in this method, the one for Failed throws
            // InvalidOperationException as soon as it is called. The entry is still built without
            // error, and the failure only happens when something tries to assign Failed through
            // this metadata.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                // The AttributeProviderFactory lambda runs only when attributes are requested. For
                // example, it looks up "Failed" by exact name among public and non-public instance
                // properties whose type is bool and which take no index parameters. If the
                // property is renamed and this string is not updated, GetProperty returns null.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem)obj).Failed,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Failed",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem).GetProperty("Failed", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 3 holds Failed, closing the run of three status booleans.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info3);

            // Topic is a string read through the getter. IgnoreCondition is null, so whether a
            // null Topic is written depends on the options' DefaultIgnoreCondition. With
            // WhenWritingNull the key is left out, and with the default setting it is written as
            // "Topic": null.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem)obj).Topic,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Topic",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem).GetProperty("Topic", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 4 holds Topic.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info4);

            // Status has type ChatStatus and no converter of its own. Its JSON form is whatever
            // the converter that options resolves for ChatStatus produces, so changing the
            // options' converters changes how this field looks.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStatus>
            {
                // The AttributeProviderFactory in this block asks GetProperty for a property whose
                // type is exactly ChatStatus. Changing the property's declared type without
                // updating this typeof makes the lookup return null.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem)obj).Status,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Status",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem).GetProperty("Status", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStatus), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 5 holds Status.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStatus>(options, info5);

            // TransferFiles sets JsonPropertyName to "transfer_files". An explicit JSON name is
            // used exactly as written and skips the naming policy, so the key stays
            // "transfer_files" whatever policy the options set.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                // PropertyName still holds the C# name "TransferFiles" because the reflection
                // lookup in AttributeProviderFactory and other by-name matching use the CLR name,
                // not the JSON key.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem)obj).TransferFiles,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TransferFiles",
                JsonPropertyName = "transfer_files",
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem).GetProperty("TransferFiles", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 6 holds TransferFiles.
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info6);

            // Joined is a plain bool with no explicit JSON name, so its key follows the naming
            // policy, unlike the snake_case keys set on its neighbours.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem)obj).Joined,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Joined",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem).GetProperty("Joined", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 7 holds Joined.
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info7);

            // ClientId is a nullable 64-bit integer written under the fixed key "client_id". A
            // ChatModuleItem without a value produces JSON null, unless the options' ignore
            // condition drops null values.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.Int64>>
            {
                // NumberHandling = null means this entry follows the options' NumberHandling. For
                // example, with AllowReadingFromString the JSON string "42" is accepted as the
                // number 42, and with WriteAsString the value is written as "42".
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem)obj).ClientId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ClientId",
                JsonPropertyName = "client_id",
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem).GetProperty("ClientId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Nullable<long>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 8 holds ClientId.
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.Int64>>(options, info8);

            // ClientName is a string written under the fixed key "client_name", which the naming
            // policy does not change.
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem)obj).ClientName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ClientName",
                JsonPropertyName = "client_name",
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem).GetProperty("ClientName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 9 holds ClientName.
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info9);

            // ClientUrl is held and written as a plain string under "client_url". This entry
            // applies no URI parsing or checking.
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem)obj).ClientUrl,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ClientUrl",
                JsonPropertyName = "client_url",
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem).GetProperty("ClientUrl", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 10 holds ClientUrl.
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info10);

            // ContactId matches ClientId: a nullable 64-bit integer under a fixed snake_case key,
            // here "contact_id".
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.Int64>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem)obj).ContactId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ContactId",
                JsonPropertyName = "contact_id",
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem).GetProperty("ContactId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Nullable<long>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 11 holds ContactId.
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.Int64>>(options, info11);

            // ContactName is a string under "contact_name". The three Contact entries follow the
            // same types and key pattern as the three Client entries before them.
            var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem)obj).ContactName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ContactName",
                JsonPropertyName = "contact_name",
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem).GetProperty("ContactName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 12 holds ContactName.
            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info12);

            // ContactUrl is a string under "contact_url", completing the Contact group.
            var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem)obj).ContactUrl,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ContactUrl",
                JsonPropertyName = "contact_url",
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem).GetProperty("ContactUrl", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 13 holds ContactUrl.
            properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info13);

            // ReadOnly is a bool with no name override, so its key comes from the naming policy
            // like Joined and the three status booleans.
            var info14 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem)obj).ReadOnly,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ReadOnly",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem).GetProperty("ReadOnly", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 14 holds ReadOnly.
            properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info14);

            // Assigned is an array of ChatParticipant under the fixed key "assigned". It is the
            // only entry in this method with an explicit converter.
            var info15 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatParticipant[]>
            {
                // Each call to this method creates a new ChatParticipantArrayConverter and passes
                // it, along with options and true, to ExpandConverter. The result is cast to
                // JsonConverter<ChatParticipant[]>, so if ExpandConverter returns a converter for
                // another type, the cast throws InvalidCastException while the list is being built
                // rather than during serialization.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem),
                Converter = (global::System.Text.Json.Serialization.JsonConverter<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatParticipant[]>)ExpandConverter(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatParticipant[]), new global::GalteVan.Communicator.BusinessLogic.Converters.Json.ChatParticipantArrayConverter(), options, true),
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem)obj).Assigned,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Assigned",
                JsonPropertyName = "assigned",
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem).GetProperty("Assigned", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatParticipant[]), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // The type argument ChatParticipant[] must match both the JsonPropertyInfoValues type
            // and the converter's type above. Slot 15 holds Assigned.
            properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatParticipant[]>(options, info15);

            // Count is a 32-bit integer with a policy-derived key. Nothing in this metadata links
            // its value to the length of Messages or Assigned.
            var info16 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int32>
            {
                // The AttributeProviderFactory in this block looks up "Count" with return type
                // int. A property of another numeric type named Count would not match, and the
                // lookup would return null.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem)obj).Count,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Count",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem).GetProperty("Count", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 16 holds Count.
            properties[16] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Int32>(options, info16);

            // LastTid is a non-nullable 64-bit integer under the fixed key "last_tid". Unlike
            // ClientId and ContactId, it always produces a JSON number when written, because a
            // long cannot be null.
            var info17 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int64>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem)obj).LastTid,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LastTid",
                JsonPropertyName = "last_tid",
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem).GetProperty("LastTid", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 17 holds LastTid.
            properties[17] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Int64>(options, info17);

            // Flags has type ChatModuleItemFlags and no converter of its own, so its JSON form
            // depends on the converter that options resolves for that type. Its key comes from the
            // naming policy.
            var info18 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItemFlags>
            {
                // The Getter in this block reads Flags from the cast ChatModuleItem and returns it
                // unchanged. Any mapping to names or numbers is left entirely to the resolved
                // converter.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem)obj).Flags,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Flags",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem).GetProperty("Flags", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItemFlags), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 18 holds Flags.
            properties[18] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItemFlags>(options, info18);

            // Messages is an array of ChatMessage with no converter of its own and no name
            // override. The array's metadata, and through it each message's, is resolved from
            // options when needed.
            var info19 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage[]>
            {
                // The Getter in this block returns the array reference held by the item, and
                // writing walks that array element by element. A null array is written as JSON
                // null unless the options' ignore condition skips nulls.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem),
                Converter = null,
                Getter = static obj => ((global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem)obj).Messages,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Messages",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.ChatModuleItem).GetProperty("Messages", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage[]), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 19 holds Messages and is the last index, which fills the array sized at 20.
            properties[19] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage[]>(options, info19);

            // The returned array has every slot filled, in a fixed order from Id at index 0 to
            // Messages at index 19. Callers receive a new array on each call.
            return properties;
        }
    }
}
