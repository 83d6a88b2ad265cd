#pragma warning disable CS8618, CS9264, CS0162
namespace GalteVan.Communicator.BusinessLogic.Converters.Json
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using GalteVan.Communicator.BusinessLogic.Models;
    using GalteVan.Communicator.BusinessLogic.Models.CallsJournal;
    using GalteVan.Communicator.BusinessLogic.Models.Chats;
    using GalteVan.Communicator.BusinessLogic.Models.History;
    using GalteVan.Communicator.BusinessLogic.Models.Notifications;
    using GalteVan.Communicator.BusinessLogic.Models.Settings;

    [JsonSerializable(typeof(HistoryResult))]
    [JsonSerializable(typeof(HistoryItemData))]
    [JsonSerializable(typeof(CommonSettings))]
    [JsonSerializable(typeof(LoginResult))]
    [JsonSerializable(typeof(User[]))]
    [JsonSerializable(typeof(UserShort[]))]
    [JsonSerializable(typeof(ChatListItem[]))]
    [JsonSerializable(typeof(Chat))]
    [JsonSerializable(typeof(ChatMessageAttachment))]
    [JsonSerializable(typeof(ChatMessageAttachmentPreview))]
    [JsonSerializable(typeof(ChatMessageUser))]
    [JsonSerializable(typeof(ChatCommandResponse))]
    [JsonSerializable(typeof(ChatReceiveMessagesResponse[]))]
    [JsonSerializable(typeof(StartChatResponse))]
    [JsonSerializable(typeof(SendChatFileResponse[]))]
    [JsonSerializable(typeof(CallsJournalItem[]))]
    [JsonSerializable(typeof(TelephonySession))]
    [JsonSerializable(typeof(UserPublicChatStatusResult))]
    [JsonSerializable(typeof(PhraseGroup[]))]
    [JsonSerializable(typeof(UpdateNotificationsResult))]
    [JsonSerializable(typeof(NotificationServerSettings))]
    [JsonSerializable(typeof(NotificationSettings))]
    [JsonSerializable(typeof(CrashModel))]
    [JsonSerializable(typeof(Dictionary<string, int>))]
    [JsonSerializable(typeof(TranslationData))]
    [JsonSerializable(typeof(ServerUserSettings))]
    [JsonSerializable(typeof(GroupCountResult))]
    [JsonSerializable(typeof(ChatStorage))]
    internal partial class AppJsonSerializerContext : JsonSerializerContext
    {
    }
}
#pragma warning restore CS8618, CS9264, CS0162
