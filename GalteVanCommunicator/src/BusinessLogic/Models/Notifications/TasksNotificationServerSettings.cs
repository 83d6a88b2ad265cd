/*
 * Task notification flags for all, personal, assigned and group items, each independent.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.Notifications;

public struct TasksNotificationServerSettings
{
	public bool All { get; init; }
	public bool Personal { get; init; }
	public bool Assigned { get; init; }
	public bool Groups { get; init; }
}
