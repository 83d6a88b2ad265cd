using System.Collections.Generic;
using System.Text.Json.Serialization;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.BusinessLogic.Models.History;
using GalteVan.Communicator.BusinessLogic.Models.Settings;
using GalteVan.Communicator.BusinessLogic.Models.Notifications;
using GalteVan.Communicator.BusinessLogic.Models.CallsJournal;

namespace GalteVan.Communicator.BusinessLogic.Converters.Json
{
    /// <summary>
    /// Серилизатор.
    /// </summary>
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
    [JsonSerializable(typeof(Dictionary<string,int>))]
    [JsonSerializable(typeof(TranslationData))]
    [JsonSerializable(typeof(ServerUserSettings))]
    [JsonSerializable(typeof(GroupCountResult))]
    [JsonSerializable(typeof(ChatStorage))]
    internal partial class AppJsonSerializerContext : JsonSerializerContext
    {
    }
}
