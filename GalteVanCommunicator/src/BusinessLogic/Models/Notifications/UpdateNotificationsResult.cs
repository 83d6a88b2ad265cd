/*
 * Result holding one settable Key string, unlike the init-only models beside it.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.Notifications;

public class UpdateNotificationsResult
{
	public string Key { get; set; }
}
