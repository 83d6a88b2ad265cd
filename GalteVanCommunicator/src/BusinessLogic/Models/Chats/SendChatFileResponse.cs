namespace GalteVan.Communicator.BusinessLogic.Models.Chats;

/// <summary>
/// One entry of the answer of a file upload to chat/send.
/// </summary>
public class SendChatFileResponse
{
    public long Id { get; init; }
    public string Name { get; init; }
}
