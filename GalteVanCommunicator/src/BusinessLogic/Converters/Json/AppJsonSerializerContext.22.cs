/*
 * Registers the app's model types with the System.Text.Json source generator, which emits
 * serialization metadata for them at compile time instead of relying on reflection. The class is
 * partial so that the generator can supply its other half.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalteVan.Communicator.BusinessLogic.Converters.Json;

// Each attribute registers one root type, and types reachable from its properties are generated
// too. Array forms such as User[] are listed separately from their element types. A model that is
// neither listed nor reachable has no metadata in this context, so calls that pass this context
// cannot serialize it.
[JsonSerializable(typeof(Models.History.HistoryResult))]
[JsonSerializable(typeof(Models.History.HistoryItemData))]
[JsonSerializable(typeof(Models.Settings.CommonSettings))]
[JsonSerializable(typeof(Models.LoginResult))]
[JsonSerializable(typeof(Models.User[]))]
[JsonSerializable(typeof(Models.UserShort[]))]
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
[JsonSerializable(typeof(Models.TelephonySession))]
[JsonSerializable(typeof(Models.Chats.UserPublicChatStatusResult))]
[JsonSerializable(typeof(Models.Chats.PhraseGroup[]))]
[JsonSerializable(typeof(Models.Notifications.UpdateNotificationsResult))]
[JsonSerializable(typeof(Models.Notifications.NotificationServerSettings))]
[JsonSerializable(typeof(Models.Settings.NotificationSettings))]
[JsonSerializable(typeof(Models.CrashModel))]
[JsonSerializable(typeof(Dictionary<string, int>))]
[JsonSerializable(typeof(Models.TranslationData))]
[JsonSerializable(typeof(Models.Settings.ServerUserSettings))]
[JsonSerializable(typeof(Models.GroupCountResult))]
[JsonSerializable(typeof(Models.Chats.ChatStorage))]
internal partial class AppJsonSerializerContext : JsonSerializerContext
{
}
