using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Models.Settings;
using GalteVan.Communicator.BusinessLogic.NetworkClients;

namespace GalteVan.Communicator.BusinessLogic.Services;

/// <summary>
/// Keeps the favourite contacts in step with the user's settings on the server
/// (server/users/settings and server/users/settings/update).
/// </summary>
public class ServerSettingsService
{
	private readonly GalteVanHttpClient m_galteVanHttpClient;
	private readonly SettingsService m_settingsService;
	private readonly ILogger<ServerSettingsService> m_logger;
	// The favourites last sent to or taken from the server.
	private IReadOnlyList<long> m_serverFavoriteUserIds;

	public ServerSettingsService(GalteVanHttpClient galteVanHttpClient, SettingsService settingsService, ILogger<ServerSettingsService> logger)
	{
		m_galteVanHttpClient = galteVanHttpClient;
		m_settingsService = settingsService;
		m_logger = logger;
	}

	public async Task SendSettingsToServerAsync(CancellationToken cancellationToken)
	{
		try
		{
			var favoriteUserIds = m_settingsService.ContactListSettings.FavoriteUserIds ?? [];
			await m_galteVanHttpClient.SendUserSettingsAsync(favoriteUserIds, cancellationToken).ConfigureAwait(false);
			m_serverFavoriteUserIds = favoriteUserIds;
			m_logger?.LogDebug($"Sent settings to server: favorites [{string.Join(',', favoriteUserIds)}]");
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Failed to send settings to server");
		}
	}

	/// <summary>
	/// Returns the server's settings. Unless onlyServerSettings is set, their favourites also replace
	/// the local ones, but not a local change not yet sent (a reload that overtook its push): the
	/// push's own notification brings the reload.
	/// </summary>
	public async Task<ServerUserSettings> LoadSettingsFromServerAsync(CancellationToken cancellationToken, bool onlyServerSettings = false)
	{
		try
		{
			var serverUserSettings = await m_galteVanHttpClient.GetUserSettings(cancellationToken).ConfigureAwait(false);
			var favoriteUserIds = serverUserSettings.Favorites ?? [];
			var localFavoriteUserIds = m_settingsService.ContactListSettings.FavoriteUserIds ?? [];
			if (!onlyServerSettings && !favoriteUserIds.SequenceEqual(localFavoriteUserIds) && localFavoriteUserIds.SequenceEqual(m_serverFavoriteUserIds ?? localFavoriteUserIds))
			{
				m_settingsService.UpdateCommonSettings(settings => settings with
				{
					ContactList = settings.ContactList with { FavoriteUserIds = [.. favoriteUserIds] }
				});
				m_logger?.LogDebug($"Loaded settings from server: favorites [{string.Join(',', favoriteUserIds)}]");
			}

			m_serverFavoriteUserIds = favoriteUserIds;
			return serverUserSettings;
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Failed to load settings from server");
		}

		return null;
	}
}
