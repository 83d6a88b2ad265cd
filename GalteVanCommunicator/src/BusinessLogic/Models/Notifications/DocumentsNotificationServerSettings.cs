/*
 * Document notification setting holding one All flag, false in a default value.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.Notifications;

public struct DocumentsNotificationServerSettings
{
	public bool All { get; init; }
}
