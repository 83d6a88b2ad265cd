namespace GalteVan.Communicator.BusinessLogic.Models.Notifications;

/// <summary>
/// Kind of push token sent to server/notifications/update (token_type, lower case).
/// </summary>
public enum NotificationTokenType
{
    Wns
}
