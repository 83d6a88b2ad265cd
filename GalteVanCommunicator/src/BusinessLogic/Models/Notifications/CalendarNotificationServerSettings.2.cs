/*
 * Holds two init-only flags, for calendar events and for reminders, set once at construction or
 * deserialization.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.Notifications;

public class CalendarNotificationServerSettings
{
	public bool Events { get; init; }

	public bool Reminders { get; init; }
}
