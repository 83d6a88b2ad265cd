namespace GalteVan.Communicator.BusinessLogic.Models.Chats;

/// <summary>
/// Kind of chat message: a user's text or one of the server's system messages.
/// </summary>
public enum GaltevanChatMessageType
{
    Message = 0,
    System = 1,
    LostConnection = 2,
    Timeout = 3
}
