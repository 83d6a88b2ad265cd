namespace GalteVan.Communicator.BusinessLogic.Converters.Json;

using System.Text.Json.Serialization;
using Models;
using Models.CallsJournal;
using Models.Chats;
using Models.History;
using Models.Notifications;
using Models.Settings;

/// <summary>
///	Контекст генерации <see cref="JsonSerializerContext"/>.<br/>
/// Нужно обеспечить, чтобы были сгенерированы все нужные конвертеры.
/// </summary>
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)] // NOSONAR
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
partial class AppJsonSerializerContext : JsonSerializerContext
{}
