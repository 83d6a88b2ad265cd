/*
 * Email notification flags for personal, permission and assigned items, each false by default.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.Notifications;

public struct EmailsNotificationServerSettings
{
	public bool Personal { get; init; }
	public bool Permission { get; init; }
	public bool Assigned { get; init; }
}
