/*
 * Backs the settings screen. It builds three tab buttons that share one selection callback and
 * exposes the authentication, audio and events child view models. It moves values between those
 * children and the settings service. Refresh copies stored settings into the children, and either
 * queues audio initialization as a background job or hides the audio tab when sound devices can't
 * be changed. SaveSettings stores authentication settings at once, then queues an asynchronous
 * save. That save merges audio, events and application values into the common settings, applies
 * auto-start and updates the device service.
 */
using Microsoft.Extensions.Logging;

using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Tabs;
using GalteVan.Communicator.Sound;

namespace GalteVan.Communicator.Controls.Settings;

public class SettingsViewModel
{
	private readonly ApplicationAutoStartService m_applicationAutoStartService;
	private readonly DeviceService m_deviceService;
	private readonly Jobs m_jobs;
	private readonly SettingsService m_settingsService;
	private readonly SoundDeviceManager m_soundDeviceManager;
	private readonly ILogger m_logger;

	public SettingsViewModel(
		 ApplicationAutoStartService applicationAutoStartService,
		 DeviceService deviceService,
		 Jobs jobs,
		 SettingsService settingsService,
		 SoundDeviceManager soundDeviceManager,
		 AuthenticationSettingsViewModel authenticationSettingsViewModel,
		 AudioSettingsViewModel audioSettingsViewModel,
		 EventsSettingsViewModel eventsSettingsViewModel,
		 ILogger<SettingsViewModel> logger)
	{
		m_applicationAutoStartService = applicationAutoStartService;
		m_deviceService = deviceService;
		m_jobs = jobs;
		m_settingsService = settingsService;
		m_soundDeviceManager = soundDeviceManager;
		m_logger = logger;

		// Each tab gets SelectTab as its click callback, and Common is passed selected: true so it
		// is the initial tab.
		CommonTab = new TabsButtonViewModel("Common", null, null, SelectTab, selected: true);
		AudioTab = new TabsButtonViewModel("Audio", null, null, SelectTab);
		EventsTab = new TabsButtonViewModel("Events", null, null, SelectTab);
		TabViewModels = new[] { CommonTab, AudioTab, EventsTab };

		AuthenticationSettingsViewModel = authenticationSettingsViewModel;
		AudioSettingsViewModel = audioSettingsViewModel;
		EventsSettingsViewModel = eventsSettingsViewModel;
	}

	public TabsButtonViewModel CommonTab { get; }
	public TabsButtonViewModel AudioTab { get; }
	public TabsButtonViewModel EventsTab { get; }

	public TabsButtonViewModel[] TabViewModels { get; }

	public AuthenticationSettingsViewModel AuthenticationSettingsViewModel { get; }
	public AudioSettingsViewModel AudioSettingsViewModel { get; }
	public EventsSettingsViewModel EventsSettingsViewModel { get; }

	public void Refresh()
	{
		AuthenticationSettingsViewModel.GaltevanHost = m_settingsService.AuthenticationSettings.GaltevanHost;
		AuthenticationSettingsViewModel.DownloadFolderViewModel.Initialize(m_settingsService.ApplicationSettings);
		AuthenticationSettingsViewModel.AutoStart = m_settingsService.ApplicationSettings.AutoStart;
		AuthenticationSettingsViewModel.ShowTitle = m_settingsService.ApplicationSettings.ShowTitle;

		EventsSettingsViewModel.Initialize(m_settingsService.EventsSettings);
		if (m_soundDeviceManager.CanChangeDevices)
		{
			// Audio initialization is asynchronous, so it is handed to Jobs rather than awaited,
			// and Refresh returns before the audio view model is filled in.
			m_jobs.Add("AudioSettingsViewModel.InitAsync", AudioSettingsViewModel.InitAsync(m_settingsService.AudioSettings));
		}
		else
		{
			// When devices can't be changed, the audio tab is hidden instead of being initialized.
			AudioTab.IsVisible = false;
		}
	}

	/// <summary>
	/// Each tab button calls this back; every tab is compared with the target using ==, so only a
	/// matching tab stays selected, and none does if the target isn't in TabViewModels.
	/// </summary>
	public void SelectTab(TabsButtonViewModel targetTabViewModel)
	{
		foreach (var tabViewModel in TabViewModels)
		{
			tabViewModel.Selected = tabViewModel == targetTabViewModel;
		}
	}

	public void SaveSettings()
	{
		// Authentication settings are saved synchronously, while the rest goes to a background
		// job, so SaveSettings returns before audio, events and application values are stored.
		m_settingsService.SaveAuthenticationSettings(AuthenticationSettingsViewModel);
		m_jobs.Add("SettingsViewModel.SaveSettings", SaveSettingsAsync());
	}

	private async Task SaveSettingsAsync()
	{
		try
		{
			// Audio settings are produced asynchronously, so they are awaited here, outside the
			// synchronous update delegate.
			var audioSettings = await AudioSettingsViewModel.ToSettingsAsync()
															.ConfigureAwait(false);

			// The delegate receives the current common settings and returns a new record built
			// with 'with'. It replaces Audio and Events, then replaces Application with AutoStart,
			// DownloadFolder and ShowTitle taken from the authentication view model; all other
			// fields keep their current values.
			m_settingsService.UpdateCommonSettings(settings =>
			{
				settings = settings with {
					Audio = audioSettings,
					Events = EventsSettingsViewModel.ToSettings()
				};

				var application = settings.Application;
				application = application with { AutoStart = AuthenticationSettingsViewModel.AutoStart,
				DownloadFolder = AuthenticationSettingsViewModel.DownloadFolderViewModel.GetSelectedFolder(),
				ShowTitle = AuthenticationSettingsViewModel.ShowTitle };
				settings = settings with { Application = application };
				return settings;
			});

			m_applicationAutoStartService.Set(AuthenticationSettingsViewModel.AutoStart);

			// After the settings are stored, the selected devices are updated and then
			// OnLoginAsync is awaited, in that order.
			await m_deviceService.UpdateSelectedDevicesAsync()
							   .ConfigureAwait(false);
			await m_deviceService.OnLoginAsync()
							   .ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			// A failure at any step is logged, not rethrown, so steps that already ran stay
			// applied; the logger is null-checked before use.
			m_logger?.LogError(exception, "Error saving settings");
		}
	}

}
