namespace GalteVan.Communicator.BusinessLogic.Models.Settings;

/// <summary>
/// Which notifications are shown.
/// </summary>
public enum NotificationsType
{
    None,
    All
}
