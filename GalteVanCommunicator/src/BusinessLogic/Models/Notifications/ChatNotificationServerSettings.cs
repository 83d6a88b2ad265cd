/*
 * Chat notification settings split into personal and public parts, each a struct with New and
 * Message flags; the two inner types share a shape but are distinct types, so neither converts to
 * the other.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.Notifications;

public struct ChatNotificationServerSettings
{
	public ChatPersonalNotificationServerSettings Personal { get; init; }
	public ChatPublicNotificationServerSettings Public { get; init; }
}

public struct ChatPersonalNotificationServerSettings
{
	public bool New { get; init; }
	public bool Message { get; init; }
}

public struct ChatPublicNotificationServerSettings
{
	public bool New { get; init; }
	public bool Message { get; init; }
}
