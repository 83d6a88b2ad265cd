using System.Text.Json.Serialization;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.CallsJournal;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.BusinessLogic.Models.History;
using GalteVan.Communicator.BusinessLogic.Models.Notifications;
using GalteVan.Communicator.BusinessLogic.Models.Settings;

namespace GalteVan.Communicator.BusinessLogic.Converters.Json
{
	// Source-generated serializer context: only the types listed below get compile-time metadata,
	// so serializing any other type through this context fails at runtime instead of falling back
	// to reflection. Arrays and nullable forms are separate entries, which is why both
	// WindowPosition and WindowPosition? are listed. CamelCase naming means a property such as
	// UserId is written as "userId"; reading ignores case, so Default reads the PascalCase files
	// that Formatted writes.
	[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
	[JsonSerializable(typeof(HistoryResult))] //AOT
	[JsonSerializable(typeof(HistoryItemData))] //AOT
	[JsonSerializable(typeof(CommonSettings))] //AOT
	[JsonSerializable(typeof(LoginResult))] //AOT
	[JsonSerializable(typeof(User[]))] //AOT
	[JsonSerializable(typeof(UserShort[]))] //AOT
	[JsonSerializable(typeof(ChatListItem[]))] //AOT
	[JsonSerializable(typeof(Chat))] //AOT
	[JsonSerializable(typeof(ChatMessageAttachment))] //AOT
	[JsonSerializable(typeof(ChatMessageAttachmentPreview))] //AOT
	[JsonSerializable(typeof(ChatMessageUser))] //AOT
	[JsonSerializable(typeof(ChatMessageAttachment[]))]
	[JsonSerializable(typeof(ChatMessageUser[]))]
	[JsonSerializable(typeof(ChatCommandResponse))] //AOT
	[JsonSerializable(typeof(ChatReceiveMessagesResponse[]))] //AOT
	[JsonSerializable(typeof(StartChatResponse))] //AOT
	[JsonSerializable(typeof(SendChatFileResponse[]))] //AOT
	[JsonSerializable(typeof(CallsJournalItem[]))] //AOT
	[JsonSerializable(typeof(TelephonySession))] //AOT
	[JsonSerializable(typeof(UserPublicChatStatusResult))] //AOT
	[JsonSerializable(typeof(PhraseGroup[]))] //AOT
	[JsonSerializable(typeof(UpdateNotificationsResult))] //AOT
	[JsonSerializable(typeof(NotificationServerSettings))] //AOT
	[JsonSerializable(typeof(NotificationSettings))] //AOT
	[JsonSerializable(typeof(CrashModel))] //AOT
	[JsonSerializable(typeof(Dictionary<string, int>))] //AOT
	[JsonSerializable(typeof(TranslationData))] //AOT
	[JsonSerializable(typeof(ServerUserSettings))] //AOT
	[JsonSerializable(typeof(GroupCountResult))] //AOT
	[JsonSerializable(typeof(ChatStorage))] //AOT
	[JsonSerializable(typeof(DateTime))] //AOT
	[JsonSerializable(typeof(ApplicationSettings))] //AOT
	[JsonSerializable(typeof(AudioSettings))] //AOT
	[JsonSerializable(typeof(WindowPosition))] //AOT
	[JsonSerializable(typeof(WindowPosition?))] //AOT
	[JsonSerializable(typeof(WindowSize))] //AOT
	[JsonSerializable(typeof(WindowSize?))] //AOT
	partial class AppJsonSerializerContext : JsonSerializerContext;
}
