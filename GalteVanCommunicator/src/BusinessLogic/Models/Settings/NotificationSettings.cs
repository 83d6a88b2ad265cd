/*
 * Holds per-area notification switches under one master flag. Sections with initializers start
 * from their own defaults through new(). Projects through Contacts have no initializer and start
 * as default values, which for ProjectsNotificationSettings means every flag is false.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.Settings;

public readonly record struct NotificationSettings()
{
	#region Public properties

	public bool AreNotificationsEnabled { get; init; } = true;
	public TasksNotificationSettings Tasks { get; init; } = new();
	public ProjectsNotificationSettings Projects { get; init; }
	public DocumentsNotificationSettings Documents { get; init; }
	public EmailsNotificationSettings Email { get; init; }
	public BoardNotificationSettings Board { get; init; }
	public ClientsNotificationSettings Clients { get; init; }
	public ContactsNotificationSettings Contacts { get; init; }
	/// <summary>
	/// CalendarNew is nullable: it starts as a new instance, but an init can set it to null, so
	/// readers must handle null.
	/// </summary>
	public CalendarNotificationSettings? CalendarNew { get; init; } = new();
	public ChatNotificationSettings Chat { get; init; } = new();
	public ServiceDeskNotificationSettings ServiceDesk { get; init; } = new();
	public TelephonyNotificationSettings Telephony { get; init; } = new();

	#endregion Public properties
}

/// <summary>
/// With new(), every task category starts enabled.
/// </summary>
public readonly record struct TasksNotificationSettings()
{
	#region Public properties

	public bool Personal { get; init; } = true;
	public bool Assigned { get; init; } = true;
	public bool Groups { get; init; } = true;

	#endregion Public properties
}

/// <summary>
/// With no () constructor and no initializers, both new() and default leave all three flags false.
/// </summary>
public readonly record struct ProjectsNotificationSettings
{
	#region Public properties

	public bool All { get; init; }
	public bool Supervision { get; init; }
	public bool Manager { get; init; }

	#endregion Public properties
}
