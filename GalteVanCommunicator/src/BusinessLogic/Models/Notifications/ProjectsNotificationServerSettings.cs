/*
 * Project notification flags All, Supervision and Manager, all false by default.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.Notifications;

public struct ProjectsNotificationServerSettings
{
	public bool All { get; init; }
	public bool Supervision { get; init; }
	public bool Manager { get; init; }
}
