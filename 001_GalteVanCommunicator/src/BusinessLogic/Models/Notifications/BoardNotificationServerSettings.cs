namespace GalteVan.Communicator.BusinessLogic.Models.Notifications;

/// <summary>
/// Board notification switch. It is false unless the reply sets it.
/// </summary>
public struct BoardNotificationServerSettings
{
	public bool All { get; init; }
}
