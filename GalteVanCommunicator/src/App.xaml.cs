/*
 * Starts the MAUI application. The constructor stores the injected services, applies the theme,
 * sets up resource-based styles and layout metrics, and hands the app to the page navigator. One
 * window is built and reused, and destroying the first window closes the others. The first page
 * that appears starts a background job that opens the main or login page, depending on
 * authentication. It also watches the history status so that an unauthorized status during an
 * authenticated session resets that session.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific;
using GalteVan.Communicator.BusinessLogic;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Pages;

namespace GalteVan.Communicator
{
	public partial class App : Microsoft.Maui.Controls.Application
	{
		private readonly Jobs m_jobs;
		private readonly PageNavigator m_pageNavigator;
		private readonly AuthenticationService m_authenticationService;
		private readonly HistoryService m_historyService;
		private readonly ILogger m_logger;

		/// <summary>
		/// Cached window that every CreateWindow call after the first returns, so activation reuses
		/// one window instead of building another.
		/// </summary>
		private Window m_window;
		/// <summary>
		/// Makes OnAppearing run its setup only for the first page that appears, and never for
		/// later pages.
		/// </summary>
		private bool m_isInitialized;

		public App(Jobs jobs, PageNavigator pageNavigator, AuthenticationService authenticationService,
			HistoryService historyService, SettingsService settingsService, StylesService stylesService,
			CollectionLayoutMetricsService collectionLayoutMetricsService, ILogger<App> logger)
		{
			UILogger.LogDebug($"App ctr started (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");

			m_jobs = jobs;
			m_pageNavigator = pageNavigator;
			m_authenticationService = authenticationService;
			m_historyService = historyService;
			m_logger = logger;

			InitializeComponent();

			UserAppTheme = AppTheme.Light;

			// These services read the application resources, which exist only after
			// InitializeComponent has loaded the XAML.
			stylesService.Initialize(Current.Resources);
			collectionLayoutMetricsService.Initialize(Current.Resources);

			Current.On<Microsoft.Maui.Controls.PlatformConfiguration.Android>()
				.UseWindowSoftInputModeAdjust(WindowSoftInputModeAdjust.Resize);

			pageNavigator.Initialize(this);

			PageAppearing += OnAppearing;

			UILogger.LogDebug($"App ctr finished (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");
		}

		protected override Window CreateWindow(IActivationState activationState)
		{
			m_logger.LogDebug("Create window requesting");

			if (m_window is null)
			{
				m_logger.LogDebug("Creating window");
				
				m_window = base.CreateWindow(activationState);
				m_window.Destroying += OnWindowDestroying;
			}

			return m_window;
		}

		private void OnWindowDestroying(object? sender, EventArgs e)
		{
			try
			{
				// Close all windows except main window.
				if (sender == Windows.FirstOrDefault())
				{
					// ToArray takes a snapshot because CloseWindow changes Windows during the
					// loop.
					foreach (var window in Windows.Where(w => w != sender).ToArray())
					{
						// A window without a handler has no platform view to close, so it is
						// skipped.
						if (window.Handler is null)
						{
							continue;
						}

						try
						{
							CloseWindow(window);
						}
						catch (Exception exception)
						{
							m_logger?.LogError($"Failed to close window '{window.Title}'. [{exception.GetType().Name}] {exception.Message}");
						}
					}
				}
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, "Error on closing app.");
			}
		}

		private void OnAppearing(object? sender, Page e)
		{
			if (m_isInitialized)
			{
				return;
			}

			m_logger.LogDebug($"App on appearing started (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");

			m_isInitialized = true;

			// InitAsync is handed to Jobs instead of being awaited, so the appearing handler
			// returns at once.
			m_jobs.Add("App initialize", InitAsync());

			m_historyService.StatusChanged += OnHistoryServiceStatusChanged;
			// Runs the check once directly, so a status that was set before the subscription is
			// still handled.
			OnHistoryServiceStatusChanged();
			
			m_logger.LogDebug($"App on appearing finished (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");
		}

		private async Task InitAsync()
		{
			var isAuthenticated = await m_authenticationService.IsAuthenticatedAsync();
			if (isAuthenticated)
			{
				m_pageNavigator.OpenMainPage();
			}
			else
			{
				m_pageNavigator.OpenLoginPage();
			}
		}

		private void OnHistoryServiceStatusChanged()
		{
			try
			{
				// A 401 while logging out (the log-out has already ended the session) is not the server dropping it.
				if (m_historyService.Status == HistoryServiceStatus.Unauthorized && m_authenticationService.IsAuthenticated())
				{
					// Queues the reset on the UI dispatcher instead of running it inside the
					// status event handler.
					Dispatcher.Dispatch(m_pageNavigator.ResetAuthenticatedSession);
				}
			}
			catch (Exception exception)
			{
				UILogger.LogError(exception, "Failed on history service status changed in app");
			}
		}
	}
}
