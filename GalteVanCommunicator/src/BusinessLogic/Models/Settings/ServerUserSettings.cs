/*
 * Per-user favorites list that starts empty rather than null when never assigned.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.Settings;

public class ServerUserSettings
{
	public IReadOnlyList<long> Favorites { get; init; } = Array.Empty<long>();
}
