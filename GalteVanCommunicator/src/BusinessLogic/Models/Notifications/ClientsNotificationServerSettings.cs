/*
 * Client notification setting holding one All flag, false in a default value.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.Notifications;

public struct ClientsNotificationServerSettings
{
	public bool All { get; init; }
}
