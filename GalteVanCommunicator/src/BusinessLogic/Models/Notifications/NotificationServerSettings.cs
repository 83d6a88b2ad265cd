/*
 * Gathers the per-area notification structs into one value. Because it and each member are
 * structs, copying it copies every nested flag, and a default instance has all flags false. The
 * Email property holds EmailsNotificationServerSettings, the only area whose property name differs
 * from its type's prefix.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.Notifications;

public struct NotificationServerSettings
{
	public TasksNotificationServerSettings Tasks { get; init; }
	public ProjectsNotificationServerSettings Projects { get; init; }
	public DocumentsNotificationServerSettings Documents { get; init; }
	public EmailsNotificationServerSettings Email { get; init; }
	public BoardNotificationServerSettings Board { get; init; }
	public ClientsNotificationServerSettings Clients { get; init; }
	public ContactsNotificationServerSettings Contacts { get; init; }
	public CalendarNotificationServerSettings Calendar { get; init; }
	public ChatNotificationServerSettings Chat { get; init; }
	public ServiceDeskNotificationServerSettings ServiceDesk { get; init; }
	public TelephonyNotificationServerSettings Telephony { get; init; }
}
