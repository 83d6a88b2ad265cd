namespace GalteVan.Communicator.BusinessLogic.Models.Chats;

/// <summary>
/// State of a chat as the server reports it (status).
/// </summary>
public enum ChatStatus
{
    Inactive = 0,
    Active = 1,
    Waiting = 2,
    Unprocessed = 3,
    Closed = 4
}
