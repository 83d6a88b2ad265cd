using System.Text.Json.Serialization;

namespace GalteVan.Communicator.BusinessLogic.Models.Chats;

/// <summary>
/// Answer of chat/dialog/new.
/// </summary>
public class StartChatResponse
{
    [JsonPropertyName("dialog_id")]
    public long ChatId { get; init; }
}
