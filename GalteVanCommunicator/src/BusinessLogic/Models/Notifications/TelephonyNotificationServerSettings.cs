/*
 * Telephony setting with a single Incoming flag, false in a default value.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.Notifications;

public struct TelephonyNotificationServerSettings
{
	public bool Incoming { get; init; }
}
