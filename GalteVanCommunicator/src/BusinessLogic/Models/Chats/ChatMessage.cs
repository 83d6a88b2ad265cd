using System.Text.Json.Serialization;
using GalteVan.Communicator.BusinessLogic.Converters.Json;

namespace GalteVan.Communicator.BusinessLogic.Models.Chats;

/// <summary>
/// One chat message. The server sends each message as a JSON array, read by ChatMessageFromArrayConverter.
/// </summary>
[JsonConverter(typeof(ChatMessageFromArrayConverter))]
public class ChatMessage
{
    /// <summary>
    /// Position of the message in its chat, from 0.
    /// </summary>
    public int Index { get; init; }
    public DateTime CreatedAt { get; init; }
    public long AuthorId { get; init; }
    public string AuthorName { get; init; }
    /// <summary>
    /// For system messages, the user the message is about.
    /// </summary>
    public long UserId { get; init; }
    public string UserName { get; init; }
    public GaltevanChatMessageType GaltevanChatMessageType { get; init; }
    public string Message { get; init; }
    public ChatMessageAttachment[] Attachments { get; init; }
    public ChatMessageUser[] Users { get; init; }

    public bool IsSystemMessage => GaltevanChatMessageType != GaltevanChatMessageType.Message;
}
