/*
 * Declares a System.Text.Json source-generated serializer context. The partial class is completed
 * at build time by the generator, which emits type metadata for each type named in a
 * JsonSerializable attribute, so these models can be serialized and deserialized without
 * reflection-based metadata.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.History;
using GalteVan.Communicator.BusinessLogic.Models.Settings;

namespace GalteVan.Communicator.BusinessLogic.Converters.Json;

// Each entry registers a root type, and the generator also covers types reachable through its
// properties. An array entry such as User[] covers its element type as well. A type that is
// neither listed nor reachable has no metadata in this context, so any model newly passed through
// it must be added here.
[JsonSerializable(typeof(HistoryResult))]
[JsonSerializable(typeof(HistoryItemData))]
[JsonSerializable(typeof(CommonSettings))]
[JsonSerializable(typeof(LoginResult))]
[JsonSerializable(typeof(User[]))]
[JsonSerializable(typeof(UserShort[]))]
[JsonSerializable(typeof(Models.Chats.ChatListItem[]))]
[JsonSerializable(typeof(Models.Chats.Chat))]
[JsonSerializable(typeof(Models.Chats.ChatMessageAttachment))]
[JsonSerializable(typeof(Models.Chats.ChatMessageAttachmentPreview))]
[JsonSerializable(typeof(Models.Chats.ChatMessageUser))]
[JsonSerializable(typeof(Models.Chats.ChatCommandResponse))]
[JsonSerializable(typeof(Models.ChatReceiveMessagesResponse[]))]
[JsonSerializable(typeof(Models.Chats.StartChatResponse))]
[JsonSerializable(typeof(Models.Chats.SendChatFileResponse[]))]
[JsonSerializable(typeof(Models.CallsJournal.CallsJournalItem[]))]
[JsonSerializable(typeof(TelephonySession))]
[JsonSerializable(typeof(Models.Chats.UserPublicChatStatusResult))]
[JsonSerializable(typeof(Models.Chats.PhraseGroup[]))]
[JsonSerializable(typeof(Models.Notifications.UpdateNotificationsResult))]
[JsonSerializable(typeof(Models.Notifications.NotificationServerSettings))]
[JsonSerializable(typeof(NotificationSettings))]
[JsonSerializable(typeof(CrashModel))]
[JsonSerializable(typeof(Dictionary<string, int>))]
[JsonSerializable(typeof(TranslationData))]
[JsonSerializable(typeof(ServerUserSettings))]
[JsonSerializable(typeof(GroupCountResult))]
[JsonSerializable(typeof(Models.Chats.ChatStorage))]
internal partial class AppJsonSerializerContext: JsonSerializerContext
{
}
