namespace GalteVan.Communicator.BusinessLogic.Models.History;

/// <summary>
/// Flags of a history item: a reset (state cleared) or a deletion.
/// </summary>
[System.Flags]
public enum EventFlags
{
    None = 0,
    Reset = 1,
    Delete = 2
}
