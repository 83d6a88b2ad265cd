namespace GalteVan.Communicator.BusinessLogic.Models.Chats;

/// <summary>
/// Answer of chat/status/get: the user's public chat status, "online" when online.
/// </summary>
public class UserPublicChatStatusResult
{
    public string Status { get; init; }
}
