/*
 * Keeps a Windows Run registry entry for the current user in step with the saved auto-start
 * setting. Initialize reads the setting and passes it to Set. Set opens the Run key for writing
 * and asks GetRegistryName whether any value already points at the application path. It then adds
 * or deletes a value only when the wanted state differs from the current one. Failures are logged
 * and never thrown to the caller.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Helpers;

namespace GalteVan.Communicator.BusinessLogic.Services;

public class ApplicationAutoStartService
{
	private readonly IApplicationInformation m_applicationInformation;
	private readonly SettingsService m_settingsService;
	private readonly ILogger<ApplicationAutoStartService> m_logger;

	public ApplicationAutoStartService(IApplicationInformation applicationInformation, SettingsService settingsService, ILogger<ApplicationAutoStartService> logger)
	{
		m_applicationInformation = applicationInformation;
		m_settingsService = settingsService;
		m_logger = logger;
	}

	public void Initialize()
	{
		var settings = m_settingsService.ApplicationSettings;
		Set(settings.AutoStart);
	}

	public void Set(bool enabled)
	{
		try
		{
			using (RegistryKey? registryKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
			{
				// If the Run key cannot be opened, nothing is changed or logged.
				if (registryKey == null)
				{
					return;
				}

				var path = DirectoryHelper.AppPath;
				var (isSet, registryName) = GetRegistryName(registryKey, path);
				// Example: enabled is true and a value already holds the path, so the method only
				// logs and returns without writing.
				if (enabled == isSet)
				{
					m_logger.LogInformation("Auto start is already " + (isSet ? "enabled" : "disabled"));
					return;
				}

				if (enabled)
				{
					registryKey.SetValue(registryName, path, RegistryValueKind.String);
					m_logger.LogInformation("Auto start is enabled");
				}
				else
				{
					// This deletes whichever value name was found pointing at the path, which need
					// not be the application's own name.
					registryKey.DeleteValue(registryName);
					m_logger.LogInformation("Auto start is disabled ");
				}
			}
		}
		catch (Exception ex)
		{
			if (enabled)
			{
				m_logger.LogError(ex, "Failed to enable auto start");
			}
			else
			{
				m_logger.LogError(ex, "Failed to disable auto start");
			}
		}
	}

	private (bool isSet, string registryName) GetRegistryName(RegistryKey registryKey, string path)
	{
		var registryNames = registryKey.GetValueNames();
		if (registryNames != null && registryNames.Length > 0)
		{
			for (var i = 0; i < registryNames.Length; i++)
			{
				// Matching is done on the value data, not the name, and ignores case, so an entry
				// under any name with the same path counts as set.
				if (String.Equals(registryKey.GetValue(registryNames[i]).ToString(), path, StringComparison.OrdinalIgnoreCase))
				{
					return (true, registryNames[i]);
				}
			}
		}


		var name = m_applicationInformation.Name;
		// If the application name is already taken by an entry with a different path, the identity
		// is appended; for example "App" becomes "App (identity)".
		if (registryNames?.Contains(name) == true)
		{
			name += $" ({DirectoryHelper.Identity})";
		}

		return (false, name);
	}
}
