/*
 * Contact notification setting holding one All flag, false in a default value.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.Notifications;

public struct ContactsNotificationServerSettings
{
	public bool All { get; init; }
}
