namespace GalteVan.Communicator.BusinessLogic.Models.Notifications;

public struct BoardNotificationServerSettings
{
	/// <summary>
	/// A struct, so settings are copied by value; a missing field reads false.
	/// </summary>
	public bool All { get; init; }
}
