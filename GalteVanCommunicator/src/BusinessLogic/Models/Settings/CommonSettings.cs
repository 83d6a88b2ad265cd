/*
 * Holds the settings sections as one record; each section starts as new(), so a fresh instance has
 * no section left null.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.Settings;

public record CommonSettings
{
	#region Public properties

	public ApplicationSettings Application { get; init; } = new();
	/// <summary>
	/// Audio alone has a setter, so it can be swapped on an existing instance; the other sections
	/// change only through with-expressions.
	/// </summary>
	public AudioSettings Audio { get; set; } = new();
	public EventsSettings Events { get; init; } = new();
	public ContactListSettings ContactList { get; init; } = new();
	public NotificationSettings NotificationSettings { get; init; } = new();

	#endregion Public properties
}
