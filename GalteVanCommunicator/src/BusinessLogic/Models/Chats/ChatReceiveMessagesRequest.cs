namespace GalteVan.Communicator.BusinessLogic.Models.Chats;

/// <summary>
/// A chat and the tid after which chat/receive returns its messages.
/// </summary>
public class ChatReceiveMessagesRequest
{
    public long ChatId { get; init; }
    public long LastTid { get; init; }
}
