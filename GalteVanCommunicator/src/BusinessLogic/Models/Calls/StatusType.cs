namespace GalteVan.Communicator.Controls.Calls;

/// <summary>
/// Kind of status text a call avatar shows (its colour).
/// </summary>
public enum StatusType
{
    Comment,
    Message,
    Error,
    Connecting,
    Active
}
