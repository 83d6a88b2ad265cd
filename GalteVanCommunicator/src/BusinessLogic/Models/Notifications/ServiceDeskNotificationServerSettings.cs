/*
 * Five independent service desk notification flags; nothing here ties All to the narrower ones.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.Notifications;

public struct ServiceDeskNotificationServerSettings
{
	public bool All { get; init; }
	public bool Personal { get; init; }
	public bool Assigned { get; init; }
	public bool Responsibility { get; init; }
	public bool Groups { get; init; }
}
