/*
 * Shows a switch that turns the public chat online or offline, and decides when that switch
 * appears. IsOnline mirrors ChatService: it is read once in the constructor and reread on each
 * PublicChatOnlineUpdated event, and Dispose removes that handler. The toggle command queues a
 * request for the opposite status and never sets IsOnline itself; the service event updates it.
 * The switch is visible only when IsEnabled and the flag given to SetVisibility are both true.
 * InitializeAsync sets IsEnabled from the group count and then reapplies the stored flag, so a
 * SetVisibility call made before initialization still takes effect.
 */
namespace GalteVan.Communicator.Controls.Chats;

using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Windows.Input;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.NetworkClients;
using GalteVan.Communicator.BusinessLogic.Services;

public class PublicChatOnlineStatusSwitcherViewModel
	: INotifyPropertyChanged, IDisposable
{
	public event PropertyChangedEventHandler? PropertyChanged;

	public PublicChatOnlineStatusSwitcherViewModel(ApplicationTokens applicationTokens, ChatService chatService, Jobs jobs, ILogger<PublicChatOnlineStatusSwitcherViewModel> logger, GalteVanHttpClient galteVanHttpClient)
	{
		m_applicationTokens = applicationTokens;
		m_chatService = chatService;
		m_jobs = jobs;
		m_logger = logger;
		m_galteVanHttpClient = galteVanHttpClient;

		m_chatService.PublicChatOnlineUpdated += OnPublicChatOnlineUpdated;
		m_isOnline = m_chatService.IsPublicChatOnline;
		PublicChatMessageToggleCommand = new Command(OnPublicChatMessageToggleCommand);
	}

	public bool IsOnline
	{
		get => m_isOnline;
		set
		{
			if (m_isOnline != value)
			{
				m_isOnline = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOnline)));
			}
		}
	}

	/// <summary>
	/// This has no setter. Only SetVisibility recomputes it and raises its change notification.
	/// </summary>
	public bool IsVisible => m_isVisible;

	/// <summary>
	/// Setting this directly does not recompute IsVisible. That happens only on the next
	/// SetVisibility call.
	/// </summary>
	public bool IsEnabled
	{
		get => m_isEnabled;
		set
		{
			if (m_isEnabled != value)
			{
				m_isEnabled = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
			}
		}
	}

	public ICommand PublicChatMessageToggleCommand { get; }

	public async Task InitializeAsync()
	{
		try
		{
			ActionResult<GalteVan.Communicator.BusinessLogic.Models.GroupCountResult> result = await m_galteVanHttpClient.GetGroupCountAsync(m_applicationTokens.Stopping).ConfigureAwait(false);
			// A failed request or a count of zero disables the switch. For example, a successful
			// result with Count 3 enables it, and it becomes visible once the external flag is
			// true.
			IsEnabled = result.IsSuccess && result.Result.Count > 0;

			SetVisibility(m_isExternalVisible);
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Failed to initialize public chat online status view model");
		}
	}

	public void SetVisibility(bool isVisible)
	{
		try
		{
			m_isExternalVisible = isVisible;
			// The requested visibility is stored even when the switch is disabled, so a later
			// InitializeAsync can show it.
			bool visible = m_isEnabled && m_isExternalVisible;

			if (m_isVisible != visible)
			{
				m_isVisible = visible;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
			}
		}
		catch (Exception ex)
		{
			m_logger.LogError(ex, $"Failed to set visibility in public chat online status view model: {isVisible}");
		}
	}

	public void Dispose()
	{
		m_chatService.PublicChatOnlineUpdated -= OnPublicChatOnlineUpdated;
	}

	/// <summary>
	/// The event argument is ignored, and the value is reread from the service instead.
	/// </summary>
	private void OnPublicChatOnlineUpdated(bool obj)
	{
		IsOnline = m_chatService.IsPublicChatOnline;
	}

	private void OnPublicChatMessageToggleCommand()
	{
		m_jobs.Add(nameof(PublicChatOnlineStatusSwitcherViewModel) + "." + nameof(OnPublicChatMessageToggleCommandAsync), OnPublicChatMessageToggleCommandAsync());
	}

	private async Task OnPublicChatMessageToggleCommandAsync()
	{
		// Taps that arrive while a request is still in flight are dropped instead of queued.
		if (m_isSending)
		{
			return;
		}

		try
		{
			m_isSending = true;
			// The requested status is the opposite of the current IsOnline. The new value only
			// appears once ChatService raises its update event.
			await m_galteVanHttpClient.SetPublicChatStatusAsync(!IsOnline, m_applicationTokens.Stopping).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Error to toggle public chat online status");
		}
		finally
		{
			m_isSending = false;
		}
	}

    private readonly ApplicationTokens m_applicationTokens;
	private readonly ChatService m_chatService;
	private readonly Jobs m_jobs;
	private readonly ILogger<PublicChatOnlineStatusSwitcherViewModel> m_logger;
	private readonly GalteVanHttpClient m_galteVanHttpClient;
	private bool m_isOnline;
	private bool m_isVisible;
	private bool m_isExternalVisible;
	private bool m_isSending;
	private bool m_isEnabled;
}
