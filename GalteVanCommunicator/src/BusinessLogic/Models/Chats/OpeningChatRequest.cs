using GalteVan.Communicator.BusinessLogic.Models.History;

namespace GalteVan.Communicator.BusinessLogic.Models.Chats;

/// <summary>
/// Request to show a chat in the chat window, raised by ChatService.
/// </summary>
public class OpeningChatRequest
{
    public ChatInfo ChatInfo { get; init; }
    public bool OpenedByUser { get; init; }
    public ChatHistoryType? ChatHistoryType { get; init; }
}
