namespace GalteVan.Communicator.BusinessLogic.Models.Chats;

/// <summary>
/// What a system message says happened to a participant.
/// </summary>
public enum ChatMessageUserAction
{
    Removed = 0,
    Added = 1
}
