/*
 * Two independent flags for calendar events and reminders, both false by default.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.Notifications;

public struct CalendarNotificationServerSettings
{
	public bool Events { get; init; }
	public bool Reminders { get; init; }
}
