namespace GalteVan.Communicator.BusinessLogic.Models;

/// <summary>
/// Kind of the alert banner shown above the main page's content.
/// </summary>
public enum AlertMessageType
{
    Error,
    ExternalDeviceConnectionFailed,
    ServerUnavailable
}
