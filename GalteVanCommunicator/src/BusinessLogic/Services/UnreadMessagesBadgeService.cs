using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.BusinessLogic.Services;

/// <summary>
/// Keeps the application badge in line with whether any chat has unread messages, from login
/// (Initialize) until logout or shutdown (Clear).
/// </summary>
public class UnreadMessagesBadgeService
{
	private readonly ChatService m_chatService;
	private readonly IApplicationBadgeService m_applicationBadgeService;
	private readonly ILogger<UnreadMessagesBadgeService> m_logger;
	private int m_isInitialized;

	public UnreadMessagesBadgeService(ChatService chatService, IApplicationBadgeService applicationBadgeService, ILogger<UnreadMessagesBadgeService> logger)
	{
		m_chatService = chatService;
		m_applicationBadgeService = applicationBadgeService;
		m_logger = logger;
	}

	public void Initialize()
	{
		if (Interlocked.Exchange(ref m_isInitialized, 1) != 0)
			return;

		m_chatService.HasNewMessagesChanged += OnHasNewMessagesChanged;
		OnHasNewMessagesChanged(m_chatService.HasNewMessages());
		m_logger?.LogInformation("Initialized unread messages badge service");
	}

	public void Clear()
	{
		if (Interlocked.Exchange(ref m_isInitialized, 0) != 0)
			m_chatService.HasNewMessagesChanged -= OnHasNewMessagesChanged;

		OnHasNewMessagesChanged(false);
	}

	private void OnHasNewMessagesChanged(bool hasNewMessages)
	{
		try
		{
			m_applicationBadgeService.SetUnreadMessages(hasNewMessages);
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Failed to set unread messages badge");
		}
	}
}
