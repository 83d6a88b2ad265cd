namespace GalteVan.Communicator.BusinessLogic.Models.History;

/// <summary>
/// Event kinds of the server module (module 1) in a history item's type_id.
/// </summary>
public enum ServerChangeTypes
{
    UserChanged = 2
}
