/*
 * Board notification setting with one All flag, false in a default value.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.Notifications;

public struct BoardNotificationServerSettings
{
	public bool All { get; init; }
}
