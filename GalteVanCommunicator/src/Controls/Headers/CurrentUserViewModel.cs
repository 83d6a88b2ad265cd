/*
 * Supplies the current user's name, status and photo to the header view and decides whether the
 * header is shown. Initialize must be called after construction. It sets visibility from
 * ApplicationSettings.ShowTitle, records the current user id and queues an asynchronous job on
 * Jobs that fills Name and Status and then loads the photo. Visibility is refreshed whenever
 * SettingsService raises CommonSettingsUpdated, until Dispose detaches the handler.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Users;

namespace GalteVan.Communicator.Controls.Headers;

public class CurrentUserViewModel : INotifyPropertyChanged, IDisposable
{
	private readonly Jobs m_jobs;
	private readonly ILogger m_logger;
	private readonly UserService m_userService;
	private readonly SettingsService m_settingsService;
	private bool m_isVisible;

	private long m_userId;

	public CurrentUserViewModel(
		Jobs jobs,
		ILogger<CurrentUserViewModel> logger,
		SettingsService settingsService,
		PhotoService photoService,
		UserService userService)
	{
		m_jobs = jobs;
		m_logger = logger;
		m_userService = userService;
		m_settingsService = settingsService;
		UserPhotoViewModel = new UserPhotoViewModel(m_jobs, m_logger, photoService);
		m_settingsService.CommonSettingsUpdated += OnCommonSettingsUpdated;
	}

	public bool IsVisible
	{
		get => m_isVisible;
		set
		{
			if (m_isVisible != value)
			{
				m_isVisible = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
			}
		}
	}

	public UserPhotoViewModel UserPhotoViewModel { get; }

	public string Name { get; set; }

	public string Status { get; set; }

	public event PropertyChangedEventHandler PropertyChanged;

	public void Dispose()
	{
		// Removing the handler stops the settings service from holding this instance and calling
		// it after disposal.
		m_settingsService.CommonSettingsUpdated -= OnCommonSettingsUpdated;
	}

	public void Initialize()
	{
		UpdateVisibility();
		// The id is read before the queued job initializes the user service, and the photo is
		// loaded with this captured value.
		m_userId = m_userService.CurrentUserId;
		m_jobs.Add("UserPhotoViewModel.InitializeUserDataAsync", InitializeUserDataAsync());
		m_logger?.LogDebug("Current user view model initialized.");
	}

	public void UpdateVisibility()
	{
		IsVisible = m_settingsService.ApplicationSettings.ShowTitle;
	}

	private async Task InitializeUserDataAsync()
	{
		await m_userService.InitializeAsync().ConfigureAwait(false);

		var user = m_userService.GetCurrentUser();

		Name = user?.Name;
		// A missing user and a missing status message both fall back to the prompt text.
		Status = user?.StatusMessage ?? "set your status here";

		// Name and Status have plain setters, so their change notifications are raised by hand
		// here once both are set.
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));

		await UserPhotoViewModel.InitializeAsync(m_userId);

		m_logger?.LogDebug("User data initialized in current user view model.");
	}

	private void OnCommonSettingsUpdated()
	{
		UpdateVisibility();
	}
}
