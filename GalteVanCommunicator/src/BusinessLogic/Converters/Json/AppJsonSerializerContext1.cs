namespace GalteVan.Communicator.BusinessLogic.Converters.Json;

using System;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using global::System.Collections.Concurrent;
using global::System.Collections.Generic;
using global::System.Net;
using global::GalteVan.Communicator.BusinessLogic.Models;
using global::GalteVan.Communicator.BusinessLogic.Models.Calls;
using global::GalteVan.Communicator.BusinessLogic.Models.CallsJournal;
using global::GalteVan.Communicator.BusinessLogic.Models.Chats;
using global::GalteVan.Communicator.BusinessLogic.Models.History;
using global::GalteVan.Communicator.BusinessLogic.Models.Notifications;
using global::GalteVan.Communicator.BusinessLogic.Models.Settings;

#nullable disable annotations

/// <summary>
/// Source generated JsonSerializerContext.
/// </summary>
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryResult))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.History.HistoryItemData))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.CommonSettings))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.LoginResult))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.User[]))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.UserShort[]))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatListItem[]))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachmentPreview))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageUser))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatCommandResponse))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.ChatReceiveMessagesResponse[]))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.StartChatResponse))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.SendChatFileResponse[]))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.CallsJournal.CallsJournalItem[]))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.TelephonySession))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.UserPublicChatStatusResult))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.PhraseGroup[]))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.UpdateNotificationsResult))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.NotificationSettings))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.CrashModel))]
[JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<string, int>))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.TranslationData))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Settings.ServerUserSettings))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.GroupCountResult))]
[JsonSerializable(typeof(global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage))]
[GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.3008")]
internal partial class AppJsonSerializerContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    private JsonTypeInfo<bool> _Boolean;

    private JsonTypeInfo<double> _Double;

    private JsonTypeInfo<ConcurrentDictionary<long, long>> _ConcurrentDictionaryInt64Int64;

    private JsonTypeInfo<Dictionary<string, int>> _DictionaryStringInt32;

    private JsonTypeInfo<IReadOnlyList<ChatModuleItem>> _IReadOnlyListChatModuleItem;

    private JsonTypeInfo<IReadOnlyList<HistoryItem>> _IReadOnlyListHistoryItem;

    private JsonTypeInfo<IReadOnlyList<long>> _IReadOnlyListInt64;

    private JsonTypeInfo<IReadOnlyList<string>> _IReadOnlyListString;

    private JsonTypeInfo<DateTime> _DateTime;

    private JsonTypeInfo<Cookie> _Cookie;

    private JsonTypeInfo<Cookie[]> _CookieArray;

    private JsonTypeInfo<HttpStatusCode> _HttpStatusCode;

    private JsonTypeInfo<Uri> _Uri;

    private JsonTypeInfo<ParticipantType> _ParticipantType;

    private JsonTypeInfo<CallClosedResult> _CallClosedResult;

    private JsonTypeInfo<CallsJournalItem> _CallsJournalItem;

    private JsonTypeInfo<CallsJournalItem[]> _CallsJournalItemArray;

    private JsonTypeInfo<CallsJournalItemParticipant> _CallsJournalItemParticipant;

    private JsonTypeInfo<CallsJournalItemParticipant[]> _CallsJournalItemParticipantArray;

    private JsonTypeInfo<CallsJournalState> _CallsJournalState;

    private JsonTypeInfo<ChatReceiveMessagesResponse> _ChatReceiveMessagesResponse;

    private JsonTypeInfo<ChatReceiveMessagesResponse[]> _ChatReceiveMessagesResponseArray;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.Chat> _Chat;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatCommandResponse> _ChatCommandResponse;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatListItem> _ChatListItem;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatListItem[]> _ChatListItemArray;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage> _ChatMessage;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessage[]> _ChatMessageArray;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachment> _ChatMessageAttachment;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageAttachmentPreview> _ChatMessageAttachmentPreview;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatMessageUser> _ChatMessageUser;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatParticipant> _ChatParticipant;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatParticipant[]> _ChatParticipantArray;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStatus> _ChatStatus;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.ChatStorage> _ChatStorage;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.GeoInfo> _GeoInfo;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.PhraseGroup> _PhraseGroup;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.PhraseGroup[]> _PhraseGroupArray;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.SendChatFileResponse> _SendChatFileResponse;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.SendChatFileResponse[]> _SendChatFileResponseArray;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.StartChatResponse> _StartChatResponse;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Chats.UserPublicChatStatusResult> _UserPublicChatStatusResult;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.CrashModel> _CrashModel;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.GroupCountResult> _GroupCountResult;

    private JsonTypeInfo<ChatModuleItem> _ChatModuleItem;

    private JsonTypeInfo<ChatModuleItemFlags> _ChatModuleItemFlags;

    private JsonTypeInfo<EmailCategory> _EmailCategory;

    private JsonTypeInfo<global::System.Nullable<EmailCategory>> _NullableEmailCategory;

    private JsonTypeInfo<EventFlags> _EventFlags;

    private JsonTypeInfo<HistoryItem> _HistoryItem;

    private JsonTypeInfo<HistoryItemData> _HistoryItemData;

    private JsonTypeInfo<HistoryModules> _HistoryModules;

    private JsonTypeInfo<HistoryResult> _HistoryResult;

    private JsonTypeInfo<LoginLocalization> _LoginLocalization;

    private JsonTypeInfo<LoginResult> _LoginResult;

    private JsonTypeInfo<LoginTwoFactorAuthentication> _LoginTwoFactorAuthentication;

    private JsonTypeInfo<BoardNotificationServerSettings> _BoardNotificationServerSettings;

    private JsonTypeInfo<CalendarNotificationServerSettings> _CalendarNotificationServerSettings;

    private JsonTypeInfo<ChatNotificationServerSettings> _ChatNotificationServerSettings;

    private JsonTypeInfo<ChatPersonalNotificationServerSettings> _ChatPersonalNotificationServerSettings;

    private JsonTypeInfo<ChatPublicNotificationServerSettings> _ChatPublicNotificationServerSettings;

    private JsonTypeInfo<ClientsNotificationServerSettings> _ClientsNotificationServerSettings;

    private JsonTypeInfo<ContactsNotificationServerSettings> _ContactsNotificationServerSettings;

    private JsonTypeInfo<DocumentsNotificationServerSettings> _DocumentsNotificationServerSettings;

    private JsonTypeInfo<EmailsNotificationServerSettings> _EmailsNotificationServerSettings;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Notifications.NotificationServerSettings> _NotificationServerSettings;

    private JsonTypeInfo<ProjectsNotificationServerSettings> _ProjectsNotificationServerSettings;

    private JsonTypeInfo<ServiceDeskNotificationServerSettings> _ServiceDeskNotificationServerSettings;

    private JsonTypeInfo<TasksNotificationServerSettings> _TasksNotificationServerSettings;

    private JsonTypeInfo<TelephonyNotificationServerSettings> _TelephonyNotificationServerSettings;

    private JsonTypeInfo<UpdateNotificationsResult> _UpdateNotificationsResult;

    private JsonTypeInfo<ApplicationSettings> _ApplicationSettings;

    private JsonTypeInfo<AudioSettings> _AudioSettings;

    private JsonTypeInfo<BoardNotificationSettings> _BoardNotificationSettings;

    private JsonTypeInfo<CalendarNotificationSettings> _CalendarNotificationSettings;

    private JsonTypeInfo<global::System.Nullable<CalendarNotificationSettings>> _NullableCalendarNotificationSettings;

    private JsonTypeInfo<ChatNotificationSettings> _ChatNotificationSettings;

    private JsonTypeInfo<ChatPersonalNotificationSettings> _ChatPersonalNotificationSettings;

    private JsonTypeInfo<ChatPublicNotificationSettings> _ChatPublicNotificationSettings;

    private JsonTypeInfo<ClientsNotificationSettings> _ClientsNotificationSettings;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.CommonSettings> _CommonSettings;

    private JsonTypeInfo<ContactListSettings> _ContactListSettings;

    private JsonTypeInfo<ContactsNotificationSettings> _ContactsNotificationSettings;

    private JsonTypeInfo<DocumentsNotificationSettings> _DocumentsNotificationSettings;

    private JsonTypeInfo<EmailsNotificationSettings> _EmailsNotificationSettings;

    private JsonTypeInfo<EventsSettings> _EventsSettings;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.NotificationSettings> _NotificationSettings;

    private JsonTypeInfo<NotificationsType> _NotificationsType;

    private JsonTypeInfo<ProjectsNotificationSettings> _ProjectsNotificationSettings;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.Settings.ServerUserSettings> _ServerUserSettings;

    private JsonTypeInfo<ServiceDeskNotificationSettings> _ServiceDeskNotificationSettings;

    private JsonTypeInfo<TasksNotificationSettings> _TasksNotificationSettings;

    private JsonTypeInfo<TelephonyNotificationSettings> _TelephonyNotificationSettings;

    private JsonTypeInfo<WaveFileType> _WaveFileType;

    private JsonTypeInfo<WindowPosition> _WindowPosition;

    private JsonTypeInfo<global::System.Nullable<WindowPosition>> _NullableWindowPosition;

    private JsonTypeInfo<WindowSize> _WindowSize;

    private JsonTypeInfo<global::System.Nullable<WindowSize>> _NullableWindowSize;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.TelephonySession> _TelephonySession;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.TranslationData> _TranslationData;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.User> _User;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.User[]> _UserArray;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.UserShort> _UserShort;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.UserShort[]> _UserShortArray;

    private JsonTypeInfo<global::GalteVan.Communicator.BusinessLogic.Models.UserType> _UserType;

    private JsonTypeInfo<WorkState> _WorkState;

    private JsonTypeInfo<int> _Int32;

    private JsonTypeInfo<long> _Int64;

    private JsonTypeInfo<global::System.Nullable<long>> _NullableInt64;

    private JsonTypeInfo<global::System.Int64[]> _Int64Array;

    private JsonTypeInfo<string> _String;

    private JsonTypeInfo<string[]> _StringArray;

    private JsonTypeInfo<ushort> _UInt16;

    private const BindingFlags InstanceMemberBindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    private static JsonSerializerOptions CreateGaltevanProtocolOptions()
    {
        JsonSerializerOptions options = new()
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString
        };
        options.Converters.Add(new JsonBoolConverterWithNumberSupport());
        options.Converters.Add(new PhraseGroupArrayConverter());
        return options;
    }

    private static JsonSerializerOptions CreateFormattedOptions()
    {
        JsonSerializerOptions options = new()
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            WriteIndented = true
        };
        return options;
    }

    public JsonTypeInfo<bool> Boolean => this._Boolean ??= (JsonTypeInfo<bool>)this.Options.GetTypeInfo(typeof(bool));

    private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    public JsonTypeInfo<double> Double => this._Double ??= (JsonTypeInfo<double>)this.Options.GetTypeInfo(typeof(double));

    private JsonTypeInfo<double> Create_Double(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<double>(options, out JsonTypeInfo<double> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<double>(options, JsonMetadataServices.DoubleConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    public JsonTypeInfo<global::System.Collections.Concurrent.ConcurrentDictionary<long, long>> ConcurrentDictionaryInt64Int64 => this._ConcurrentDictionaryInt64Int64 ??= (JsonTypeInfo<global::System.Collections.Concurrent.ConcurrentDictionary<long, long>>)this.Options.GetTypeInfo(typeof(global::System.Collections.Concurrent.ConcurrentDictionary<long, long>));

    private JsonTypeInfo<global::System.Collections.Concurrent.ConcurrentDictionary<long, long>> Create_ConcurrentDictionaryInt64Int64(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Concurrent.ConcurrentDictionary<long, long>>(options, out JsonTypeInfo<global::System.Collections.Concurrent.ConcurrentDictionary<long, long>> jsonTypeInfo))
        {
            JsonCollectionInfoValues<global::System.Collections.Concurrent.ConcurrentDictionary<long, long>> objectInfo = new()
            {
                ObjectCreator = static () => new global::System.Collections.Concurrent.ConcurrentDictionary<long, long>(),
                SerializeHandler = null,
            };

            jsonTypeInfo = JsonMetadataServices.CreateIDictionaryInfo<global::System.Collections.Concurrent.ConcurrentDictionary<long, long>, long, long>(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    public JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, int>> DictionaryStringInt32 => this._DictionaryStringInt32 ??= (JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, int>>)this.Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, int>));

    private JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, int>> Create_DictionaryStringInt32(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, int>>(options, out JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, int>> jsonTypeInfo))
        {
            JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, int>> objectInfo = new()
            {
                ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, int>(),
                SerializeHandler = DictionaryStringInt32SerializeHandler,
            };

            jsonTypeInfo = JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, int>, string, int>(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
