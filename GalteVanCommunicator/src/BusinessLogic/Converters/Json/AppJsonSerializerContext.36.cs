#pragma warning disable CS0618 // Type or member is obsolete
using System.Collections.Generic;
using System.Text.Json.Serialization;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Chats;

namespace GalteVan.Communicator.BusinessLogic.Converters.Json;

// Only the types listed here, plus those reachable through their properties or element types, get
// generated metadata. Serializing an unlisted root type through this context fails at runtime, not
// at compile time, so each new root payload, including array forms such as User[], must get its
// own entry.
[JsonSerializable(typeof(Models.History.HistoryResult))]
[JsonSerializable(typeof(Models.History.HistoryItemData))]
[JsonSerializable(typeof(Models.Settings.CommonSettings))]
[JsonSerializable(typeof(LoginResult))]
[JsonSerializable(typeof(User[]))]
[JsonSerializable(typeof(UserShort[]))]
[JsonSerializable(typeof(Models.Chats.ChatListItem[]))]
[JsonSerializable(typeof(Models.Chats.Chat))]
[JsonSerializable(typeof(Models.Chats.ChatMessageAttachment))]
[JsonSerializable(typeof(Models.Chats.ChatMessageAttachmentPreview))]
[JsonSerializable(typeof(ChatMessageUser))]
[JsonSerializable(typeof(ChatCommandResponse))]
[JsonSerializable(typeof(ChatReceiveMessagesResponse[]))]
[JsonSerializable(typeof(Models.Chats.StartChatResponse))]
[JsonSerializable(typeof(Models.Chats.SendChatFileResponse[]))]
[JsonSerializable(typeof(Models.CallsJournal.CallsJournalItem[]))]
[JsonSerializable(typeof(TelephonySession))]
[JsonSerializable(typeof(UserPublicChatStatusResult))]
[JsonSerializable(typeof(Models.Chats.PhraseGroup[]))]
[JsonSerializable(typeof(Models.Notifications.UpdateNotificationsResult))]
[JsonSerializable(typeof(Models.Notifications.NotificationServerSettings))]
[JsonSerializable(typeof(Models.Settings.NotificationSettings))]
[JsonSerializable(typeof(CrashModel))]
[JsonSerializable(typeof(Dictionary<string, int>))]
[JsonSerializable(typeof(TranslationData))]
[JsonSerializable(typeof(Models.Settings.ServerUserSettings))]
[JsonSerializable(typeof(GroupCountResult))]
[JsonSerializable(typeof(Models.Chats.ChatStorage))]

internal partial class AppJsonSerializerContext : JsonSerializerContext
{
}
