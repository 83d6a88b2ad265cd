namespace GalteVan.Communicator.BusinessLogic.Models.History;

/// <summary>
/// Flags the server sets on a chat entry of the history modules.
/// </summary>
[System.Flags]
public enum ChatModuleItemFlags
{
    None = 0
}
