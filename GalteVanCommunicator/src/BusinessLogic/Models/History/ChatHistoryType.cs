namespace GalteVan.Communicator.BusinessLogic.Models.History;

/// <summary>
/// Chat event kind carried in a history item's type_id.
/// </summary>
public enum ChatHistoryType
{
    Message = 0,
    NewChat = 1,
    Online = 2
}
