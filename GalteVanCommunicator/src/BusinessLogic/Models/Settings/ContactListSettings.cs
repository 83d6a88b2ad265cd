/*
 * Holds contact-list display choices: collapsed, favorite and hidden IDs, plus an online-only
 * filter.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.Settings;

/// <summary>
/// The empty () constructor makes new() run the initializers, while default(ContactListSettings)
/// skips them and leaves the lists null.
/// </summary>
public readonly record struct ContactListSettings()
{
	#region Public properties

	public IReadOnlyList<long> CollapsedContactIds { get; init; } = [];
	public IReadOnlyList<long> FavoriteUserIds { get; init; } = [];
	public bool IsOnlyOnlineShown { get; init; } = false;
	public IReadOnlyList<long> HiddenContactIds { get; init; } = [];

	#endregion Public properties
}
