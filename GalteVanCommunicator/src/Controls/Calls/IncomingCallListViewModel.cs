/*
 * Maintains the list of ringing incoming calls shown in a floating window, rebuilding it whenever
 * the calls service reports a change. The change handler queues an async job. Under a one-slot
 * semaphore, that job turns each dialing incoming call into a fresh item view model, flags every
 * item after the first, and toggles visibility when the list goes between empty and non-empty.
 * After the semaphore is released, the replaced item view models are disposed and change
 * notifications are raised. The window position comes from settings, SavePosition writes it back,
 * and Dispose unsubscribes from the calls service.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Graphics;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.BusinessLogic.Models.Settings;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Calls.IncomingCalls;

namespace GalteVan.Communicator.Controls.Calls;

public class IncomingCallListViewModel : INotifyPropertyChanged, IDisposable
{
	private readonly ApplicationTokens m_applicationTokens;
	private readonly CallsService m_callsService;
	private readonly PhotoService m_photoService;
	private readonly UserService m_userService;
	private readonly Jobs m_jobs;
	private readonly ILogger m_logger;
	private readonly SettingsService m_settingsService;

	/// <summary>
	/// Serializes rebuilds so overlapping jobs never interleave their reads and writes of
	/// IncomingCalls.
	/// </summary>
	private readonly SemaphoreSlim m_semaphore = new(1, 1);

	private bool m_isVisible;
	private Point m_windowPosition;

	public IncomingCallListViewModel(
		ApplicationTokens applicationTokens,
		CallsService callsService,
		PhotoService photoService,
		UserService userService,
		SettingsService settingsService,
		Jobs jobs,
		ILogger<IncomingCallListViewModel> logger)
	{
		m_applicationTokens = applicationTokens;
		m_callsService = callsService;
		m_photoService = photoService;
		m_userService = userService;
		m_jobs = jobs;
		m_logger = logger;
		m_settingsService = settingsService;

		m_callsService.CallsListChanged += OnCallsChanged;

		MaximumWindowWidth = 372;
		// The initial size uses the maximum width, and the starting position is computed from that
		// size together with the saved window position.
		InitialWindowSize = new WindowSize(MaximumWindowWidth, 100, 1d, 0, 0);
		WindowPosition = PositionHelper.GetTopWindowPosition(InitialWindowSize, m_settingsService.ApplicationSettings.IncomingCallsWindowPosition);
	}

	public IncomingCallViewModel[] IncomingCalls { get; set; } = [];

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

	public WindowPosition WindowPosition
	{
		get => (WindowPosition)m_windowPosition;
		set
		{
			// Only a change in X or Y raises a notification, so assigning an equal position does
			// nothing.
			if (m_windowPosition.X != value.X || m_windowPosition.Y != value.Y)
			{
				m_windowPosition = (Point)value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WindowPosition)));
			}
		}
	}

	public WindowSize InitialWindowSize { get; private set; }
	public int MaximumWindowWidth { get; private set; }

	public event PropertyChangedEventHandler? PropertyChanged;

	private void OnCallsChanged()
	{
		// The rebuild is started here and handed to the job queue under its method name rather
		// than awaited inside the event handler.
		m_jobs.Add(nameof(OnCallsChangedAsync), OnCallsChangedAsync());
	}

	private async Task OnCallsChangedAsync()
	{
		await m_semaphore.WaitAsync().ConfigureAwait(false);
		bool isVisibleChanged = false;
		// Captured before the swap so the replaced view models can be disposed once the new array
		// is in place.
		var oldCalls = IncomingCalls;
		try
		{
			IncomingCalls = [.. m_callsService.GetCalls().Where(c => c is BusinessLogic.Models.Calls.IncomingCall
			{
				State: CallState.Dialing
			}).Select(c => new IncomingCallViewModel(
				(BusinessLogic.Models.Calls.IncomingCall)c,
				m_jobs,
				m_logger,
				m_photoService,
				m_callsService,
				m_userService))];

			if (IncomingCalls.Any())
			{
				// With three dialing calls, for example, the first gets IsNotFirst false and the
				// other two get true.
				IncomingCalls.First().IsNotFirst = false;
				foreach (var incomingCall in IncomingCalls.Skip(1))
				{
					incomingCall.IsNotFirst = true;
				}
			}

			// Visibility changes only when the list goes between empty and non-empty, so going
			// from two calls to one leaves it visible.
			if (IncomingCalls.Any() != IsVisible)
			{
				IsVisible = IncomingCalls.Any();
				isVisibleChanged = true;
			}
		}
		finally
		{
			m_semaphore.Release();
		}
		try
		{
			// A failure while disposing is logged and does not stop the notifications that follow.
			foreach (var oldCall in oldCalls)
			{
				oldCall.Dispose();
			}
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Error disposing old incoming calls view models: {Error}", ex.Message);
		}
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IncomingCalls)));
		if (isVisibleChanged)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
		}
	}

	public void SavePosition()
	{
		m_logger?.LogDebug("Saving incoming call window position: {0}", WindowPosition);

		// The with expressions replace only the incoming-calls position and carry every other
		// setting over unchanged.
		m_settingsService.UpdateCommonSettings(settings => settings with
		{
			Application = settings.Application with
			{
				IncomingCallsWindowPosition = WindowPosition
			},
		});
	}

	public void Dispose()
	{
		m_callsService.CallsListChanged -= OnCallsChanged;
	}
}
