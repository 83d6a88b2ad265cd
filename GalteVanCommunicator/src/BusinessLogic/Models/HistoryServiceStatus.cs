namespace GalteVan.Communicator.BusinessLogic.Services;

/// <summary>
/// Connection state of the history long poll.
/// </summary>
public enum HistoryServiceStatus
{
    Stopped,
    Connected,
    Disconnected,
    Unauthorized
}
