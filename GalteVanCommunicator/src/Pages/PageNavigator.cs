/*
 * Swaps the root page of the app's first window and opens modal windows, resolving pages and view
 * models from one lazily created dependency-injection scope that is guarded by a lock. Logout and
 * session reset run as named background jobs: they call the authentication service, close non-main
 * windows, dispose the scope and clear the desktop-pages flag, then show the login page, so later
 * pages come from a fresh scope. Opening the main page queues a one-time build of the
 * incoming-call, notifications and chat pages on the main thread. Initialize must receive the App
 * before any page is set.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.VirtualWindows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Process = System.Diagnostics.Process;

namespace GalteVan.Communicator.Pages
{
	public class PageNavigator
	{
		private readonly IServiceProvider m_serviceProvider;
		private readonly Jobs m_jobs;
		private readonly AuthenticationService m_authenticationService;
		private readonly ILogReader m_logReader;
		private readonly ILogger<PageNavigator> m_logger;
		/// <summary>
		/// Guards m_serviceScope and m_isDesktopPagesInitialized; every resolve from the scope and
		/// its disposal happen under this lock, so a logout cannot dispose the scope while a page
		/// is being resolved.
		/// </summary>
		private readonly object m_serviceScopeLock;
		/// <summary>
		/// These pages are built by InitializeDesktopPages from the shared scope and are rebuilt
		/// after a logout or reset.
		/// </summary>
		private IncomingCallPage? m_incomingCallPage;
		private NotificationsPage? m_notificationsPage;
		private ChatWindowPage? m_chatWindowPage;
		private bool m_isDesktopPagesInitialized;
		private App? m_app;
		/// <summary>
		/// Created on the first GetScope call and set to null after logout or reset, so the next
		/// request builds a new scope.
		/// </summary>
		private IServiceScope? m_serviceScope;

		public PageNavigator(IServiceProvider serviceProvider, Jobs jobs, AuthenticationService authenticationService, ILogReader logReader, ILogger<PageNavigator> logger)
		{
			m_serviceProvider = serviceProvider;
			m_jobs = jobs;
			m_authenticationService = authenticationService;
			m_logReader = logReader;
			m_logger = logger;
			m_serviceScopeLock = new object();
		}

		public void Initialize(App app)
		{
			m_app = app;
		}

		public void Logout()
		{
			m_logger.LogDebug("Logging out");

			// LogoutAsync is started here and handed to Jobs under a name; Logout returns without
			// waiting for it.
			m_jobs.Add("Logout", LogoutAsync());
		}

		public void ResetAuthenticatedSession()
		{
			m_logger.LogDebug("Reset authenticated session");

			m_jobs.Add("ResetAuthenticatedSession", ResetAuthenticatedSessionAsync());
		}

		public void Exit()
		{
			var mainWindow = Application.Current.GetMainWindow();
			Application.Current.CloseWindow(mainWindow);

			Application.Current.Quit();
		}

		public void OpenLoginPage()
		{
			Page? page = null;
			lock (m_serviceScopeLock)
			{
				var scope = GetScope();
				page = scope.ServiceProvider.GetService<LoginPage>();
			}

			// SetPage ignores the page when the app has no windows.
			SetPage(page);
		}

		public void OpenMainPage()
		{
			MainPage mainPage;
			lock (m_serviceScopeLock)
			{
				var scope = GetScope();
				mainPage = scope.ServiceProvider.GetService<MainPage>();
			}

			try
			{
				// A failure while assigning the main page is logged and swallowed, so the desktop
				// pages are still queued below.
				SetPage(mainPage);
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, "Error opening Main Page");
			}

			// This read is outside the lock; InitializeDesktopPages checks the flag again under
			// the lock, so repeated calls still build the pages once.
			if (!m_isDesktopPagesInitialized)
			{
				m_jobs.Add("PageNavigator.InitializeDesktopPages", Task.Run(() =>
				{
					// The pages are built on the main thread; the Task given to Jobs completes
					// once the work is posted, not once it has run.
					MainThread.BeginInvokeOnMainThread(InitializeDesktopPages);
				}));
			}
		}

		public void OpenAbout()
		{
			AboutWindowPage aboutWindowPage;
			lock (m_serviceScopeLock)
			{
				var scope = GetScope();
				aboutWindowPage = scope.ServiceProvider.GetService<AboutWindowPage>();
			}

			aboutWindowPage.Open();
		}

		public void OpenSettings()
		{
			SettingsWindowPage settingsWindowPage;
			lock (m_serviceScopeLock)
			{
				var scope = GetScope();
				settingsWindowPage = scope.ServiceProvider.GetService<SettingsWindowPage>();
			}

			settingsWindowPage.Open();
		}

		public void OpenJournal()
		{
			// Opens the log directory through explorer.exe, which exists only on Windows.
			Process.Start("explorer.exe", m_logReader.Directory);
		}

		public MainPageViewModel GetMainPageViewModel()
		{
			lock (m_serviceScopeLock)
			{
				return GetScope().ServiceProvider.GetService<MainPageViewModel>();
			}
		}

		private IServiceScope GetScope()
		{
			m_serviceScope ??= m_serviceProvider.CreateScope();
			return m_serviceScope;
		}

		private async Task LogoutAsync()
		{
			// Disposing the scope before OpenLoginPage makes GetScope create a new one, so the
			// login page and later pages do not reuse instances from the signed-out session.
			await m_authenticationService.LogOutAsync();

			CloseAllAdditionalWindows();

			lock (m_serviceScopeLock)
			{
				m_serviceScope?.Dispose();
				m_serviceScope = null;
				// Clearing the flag lets the next OpenMainPage rebuild the desktop pages from the
				// new scope.
				m_isDesktopPagesInitialized = false;
			}

			OpenLoginPage();
		}

		private async Task ResetAuthenticatedSessionAsync()
		{
			// Same sequence as LogoutAsync, but starting with the authentication service's session
			// reset.
			await m_authenticationService.ResetAuthenticatedSessionAsync();

			CloseAllAdditionalWindows();

			lock (m_serviceScopeLock)
			{
				m_serviceScope?.Dispose();
				m_serviceScope = null;
				m_isDesktopPagesInitialized = false;
			}

			OpenLoginPage();
		}

		private void SetPage(Page page)
		{
			// Requires Initialize to have set m_app; only the first window's page is replaced.
			if (m_app.Windows.Count > 0)
			{
				m_app.Windows[0].Page = page;
			}
		}

		private void CloseAllAdditionalWindows()
		{
			try
			{
				// ToArray takes a copy, so closing windows does not change the collection being
				// enumerated.
				var windows = m_app?.Windows?.ToArray();
				if (windows != null)
				{
					foreach (var window in windows)
					{
						if (window is not MainWindow)
						{
							m_app!.CloseWindow(window);
						}
					}
				}
			}
			catch { /* ignore closing issues */ }
		}

		private void InitializeDesktopPages()
		{
			lock (m_serviceScopeLock)
			{
				if (m_isDesktopPagesInitialized)
				{
					return;
				}

				m_isDesktopPagesInitialized = true;

				var scope = GetScope();
				var mainPageViewModel = scope.ServiceProvider.GetService<MainPageViewModel>();
				var notificationPageViewModel = scope.ServiceProvider.GetService<NotificationsPageViewModel>();
				var chatWindowPageViewModel = scope.ServiceProvider.GetService<ChatWindowPageViewModel>();
				var dragAndDropService = scope.ServiceProvider.GetService<DragAndDropService>();
				var clipboardService = scope.ServiceProvider.GetService<ClipboardService>();

				// The incoming-call page takes its list from the MainPageViewModel resolved from
				// this scope.
				m_incomingCallPage = new IncomingCallPage(mainPageViewModel.CallsContainerViewModel.IncomingCallListViewModel);
				m_notificationsPage = new NotificationsPage(notificationPageViewModel);
				m_chatWindowPage = new ChatWindowPage(chatWindowPageViewModel, clipboardService, dragAndDropService, m_jobs!);
			}
		}
	}
}
