using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.CallsJournal;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.BusinessLogic.Models.History;
using GalteVan.Communicator.BusinessLogic.Models.Notifications;
using GalteVan.Communicator.BusinessLogic.Models.Settings;

namespace GalteVan.Communicator.BusinessLogic.Converters.Json
{
	// History
	[JsonSerializable(typeof(HistoryResult))]
	[JsonSerializable(typeof(HistoryItemData))]
	// Settings
	[JsonSerializable(typeof(CommonSettings))]
	// Login
	[JsonSerializable(typeof(LoginResult))]
	// Contacts
	[JsonSerializable(typeof(User[]))]
	[JsonSerializable(typeof(UserShort[]))]
	// ChatStorage
	[JsonSerializable(typeof(ChatListItem[]))]
	[JsonSerializable(typeof(Chat))]
	[JsonSerializable(typeof(ChatMessageAttachment))]
	[JsonSerializable(typeof(ChatMessageAttachmentPreview))]
	[JsonSerializable(typeof(ChatMessageUser))]
	[JsonSerializable(typeof(ChatCommandResponse))]
	[JsonSerializable(typeof(ChatReceiveMessagesResponse[]))]
	[JsonSerializable(typeof(StartChatResponse))]
	[JsonSerializable(typeof(SendChatFileResponse[]))]
	// CallsJournal
	[JsonSerializable(typeof(CallsJournalItem[]))]
	// TelephonySession
	[JsonSerializable(typeof(TelephonySession))]
	// User public status
	[JsonSerializable(typeof(UserPublicChatStatusResult))]
	// PhraseGroups
	[JsonSerializable(typeof(PhraseGroup[]))]
	// Notifications
	[JsonSerializable(typeof(UpdateNotificationsResult))]
	[JsonSerializable(typeof(NotificationServerSettings))]
	[JsonSerializable(typeof(NotificationSettings))]
	// Other
	[JsonSerializable(typeof(CrashModel))]
	[JsonSerializable(typeof(Dictionary<string, int>))]
	[JsonSerializable(typeof(TranslationData))]
	[JsonSerializable(typeof(ServerUserSettings))]
	[JsonSerializable(typeof(GroupCountResult))]
	[JsonSerializable(typeof(Models.Chats.ChatStorage))]
	internal partial class AppJsonSerializerContext : JsonSerializerContext
	{
	}
}
