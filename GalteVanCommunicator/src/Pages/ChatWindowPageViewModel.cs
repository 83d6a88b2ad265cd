/*
 * Drives the desktop chat window by connecting the commands of three child view models
 * (opened-chat list, active chat, add-participants panel) to its own handlers and by reacting to
 * ChatService events that request a chat or change the opened-chat list. The shared state is
 * m_activeChat: each handler reads or replaces it, and chat list refreshes are queued through
 * MainThread.BeginInvokeOnMainThread into UpdateChatListOnMainThread. Visibility, minimize-on-open
 * and the add-participants mode are bindable properties that raise PropertyChanged only on real
 * change. Window size and position come from settings when the view model is built and are written
 * back by SavePosition.
 */
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.BusinessLogic.Models.Settings;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Chats;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using System.ComponentModel;
using Command = Microsoft.Maui.Controls.Command;

namespace GalteVan.Communicator.Pages;

public class ChatWindowPageViewModel : INotifyPropertyChanged, IDisposable
{
	public ChatWindowPageViewModel(
		ChatAddParticipantsWithContactsViewModel desktopAddChatParticipantsViewModel,
		ChatViewModel activeChatViewModel,
		OpenedChatListViewModel openedChatListViewModel,
		ChatService chatService,
		SettingsService settingsService,
		Jobs jobs,
		ILogger<ChatWindowPageViewModel> logger,
		GaltevanUrlService galtevanUrlService)
	{
		m_chatService = chatService;
		m_settingsService = settingsService;
		m_jobs = jobs;
		m_logger = logger;

		ActiveChatViewModel = activeChatViewModel;
		ActiveChatViewModel.ChatMessagesViewModel.SetWindowActive(false);
		ActiveChatViewModel.ChatHeaderViewModel.OpenAddParticipantsViewCommand = new Command(OnAddParticipantsViewCommand);

		OpenedChatListViewModel = openedChatListViewModel;
		OpenedChatListViewModel.OpenChatCommand = new Command<ChatInfo>(OpenChat);
		OpenedChatListViewModel.OpenCreatingChatFormCommand = new Command(OnOpenCreatingChatFormCommand);
		OpenedChatListViewModel.CloseChatCommand = new Command<ChatInfo>(OnCloseChatCommand);

		OpenedChatListViewModel.GoToNextChatCommand = new Command(OnGoToNextChatCommand);
		OpenedChatListViewModel.GoToPreviousChatCommand = new Command(OnGoToPreviousChatCommand);

		// Ctrl+Tab and Ctrl+Shift+Tab in the message form reuse the same command instances as the
		// chat list, so keyboard and list navigation run the same handlers.
		ActiveChatViewModel.ChatMessageFormViewModel.OnCtrlTabCommand = OpenedChatListViewModel.GoToNextChatCommand;
		ActiveChatViewModel.ChatMessageFormViewModel.OnCtrlShiftTabCommand = OpenedChatListViewModel.GoToPreviousChatCommand;

		DesktopAddChatParticipantsViewModel = desktopAddChatParticipantsViewModel;
		// The panel's apply action either creates a new chat or edits the active chat's
		// participants, depending on IsCreatingChat.
		DesktopAddChatParticipantsViewModel.ChatAddParticipantsViewModel.ApplyCommandActionAsync = OnAddParticipantsCommandAsync;

		// Both subscriptions are removed again in Dispose.
		m_chatService.OpeningChatRequested += OnOpenChat;
		m_chatService.OpenedChatListUpdated += OnOpenedChatListUpdated;

		// 970 is passed as the default width; the saved size and position from settings are passed
		// alongside it.
		var (windowSize, windowPosition) = PositionHelper.GetLeftWindowPosition(
			970, // default width
			settingsService.ApplicationSettings.ChatWindowSize,
			settingsService.ApplicationSettings.ChatWindowPosition);

		WindowSize = windowSize;
		WindowPosition = windowPosition;

		// Runs last because OpenChat uses ActiveChatViewModel, OpenedChatListViewModel and
		// DesktopAddChatParticipantsViewModel, which are all assigned above.
		OpenWindowOnStart();
	}

	public OpenedChatListViewModel OpenedChatListViewModel { get; }

	public ChatViewModel ActiveChatViewModel { get; }

	public ChatAddParticipantsWithContactsViewModel DesktopAddChatParticipantsViewModel { get; }

	public event Action? BringToFront;

	public event Action? FlashWindow;

	public bool IsVisible
	{
		get => m_isVisible;
		set
		{
			if (m_isVisible != value)
			{
				m_isVisible = value;
				UILogger.LogDebug($"Chat window visibility changed to {m_isVisible}");

				// Hiding the window closes the participants panel before listeners are notified.
				if (!m_isVisible)
					ClearState();

				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
			}
		}
	}

	/// <summary>
	/// Set to true whenever the window is made visible without a user action: a request not opened
	/// by the user, startup with no user-opened chat, or a list update while hidden.
	/// </summary>
	public bool MinimizeOnOpen
	{
		get => m_minimizeOnOpen;
		set
		{
			if (m_minimizeOnOpen != value)
			{
				m_minimizeOnOpen = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MinimizeOnOpen)));
			}
		}
	}

	/// <summary>
	/// True means the participants panel acts as the new-chat form; false means it edits the active
	/// chat. It starts as true.
	/// </summary>
	public bool IsCreatingChat
	{
		get => m_isCreatingChat;
		set
		{
			if (m_isCreatingChat != value)
			{
				m_isCreatingChat = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCreatingChat)));
			}
		}
	}

	public event PropertyChangedEventHandler? PropertyChanged;

	public WindowPosition WindowPosition
	{
		get => m_windowPosition;
		set
		{
			// Only X and Y are compared; a new value matching on both is dropped without
			// notification.
			if (m_windowPosition.X != value.X || m_windowPosition.Y != value.Y)
			{
				m_windowPosition = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WindowPosition)));
			}
		}
	}

	public WindowSize WindowSize
	{
		get => m_windowSize;
		set
		{
			// Old and new sizes are both read using the new value's Density, and only width and
			// height are compared.
			if (m_windowSize.GetWidth(value.Density) != value.GetWidth(value.Density) ||
				m_windowSize.GetHeight(value.Density) != value.GetHeight(value.Density))
			{
				m_windowSize = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WindowSize)));
			}
		}
	}

	public void Dispose()
	{
		// An exception from any step is logged instead of thrown, and the remaining steps are
		// skipped.
		try
		{
			ActiveChatViewModel.Dispose();
			OpenedChatListViewModel.Dispose();

			m_chatService.OpeningChatRequested -= OnOpenChat;
			m_chatService.OpenedChatListUpdated -= OnOpenedChatListUpdated;
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Error disposing in ChatWindowPageViewModel");
		}
	}

	private void OpenChat(ChatInfo activeChat)
	{
		try
		{
			// The active chat and the chat view are updated on the calling thread, while the
			// filter selection and list refresh are queued for the main thread.
			m_activeChat = activeChat;
			ActiveChatViewModel.Initialize(m_activeChat);
			DesktopAddChatParticipantsViewModel.Close();

			MainThread.BeginInvokeOnMainThread(() =>
			{
				try
				{
					OpenedChatListViewModel.ChatTypeFilter.SelectForChat(m_activeChat);
					UpdateChatListOnMainThread();
				}
				catch (Exception ex)
				{
					m_logger?.LogError(ex, "Failed to select active chat category on main thread");
				}
			});
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Error opening chat in 'ChatWindowPageViewModel'");
		}
	}

	private void OnOpenChat(OpeningChatRequest openingChatRequest)
	{
		try
		{
			// Example: if the window is hidden and the request was not made by the user,
			// MinimizeOnOpen becomes true, the window is shown, and the chat is opened. If the
			// window is visible with an active chat and the request was not made by the user, only
			// the list is refreshed and the active chat stays the same.
			bool isVisibilityChanged = false;
			if (!IsVisible)
			{
				MinimizeOnOpen = !openingChatRequest.OpenedByUser;
				IsVisible = true;
				isVisibilityChanged = true;
			}
			else
			{
				if (openingChatRequest.OpenedByUser)
					BringToFront?.Invoke();
			}

			if (openingChatRequest.OpenedByUser || m_activeChat == null || (IsVisible && isVisibilityChanged))
				OpenChat(openingChatRequest.ChatInfo);
			else
				MainThread.BeginInvokeOnMainThread(UpdateChatListOnMainThread);
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Error processing opening chat requested in 'ChatWindowPageViewModel'");
		}
	}

	private void OpenWindowOnStart()
	{
		try
		{
			// With an empty list, the window stays hidden and no chat is opened.
			var chats = m_chatService.GetOpenedChatList();

			if (chats.Count > 0)
			{
				// A chat the user opened is preferred. Otherwise the first chat is used and the
				// window opens minimized.
				var activeChatInfo = chats.FirstOrDefault(c => c.OpenedByUser);
				if (activeChatInfo == null)
				{
					activeChatInfo = chats.FirstOrDefault();
					MinimizeOnOpen = true;
				}

				IsVisible = true;
				OpenChat(activeChatInfo);
			}
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Error opening window on starting in 'ChatWindowPageViewModel'");
		}
	}

	private void OnCloseChatCommand(ChatInfo? chatInfo)
	{
		try
		{
			// A null argument means the active chat is closed; if there is no active chat either,
			// nothing happens.
			if (chatInfo != null)
			{
				m_chatService.CloseChat(chatInfo.Id);
			}
			else
			{
				if (m_activeChat != null)
					m_chatService.CloseChat(m_activeChat.Id);
			}
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Error processing closing chat command in 'ChatWindowPageViewModel'");
		}
	}

	private void OnGoToNextChatCommand()
	{
		try
		{
			// The groups are flattened in display order, and the item after the active chat is
			// taken. Example: with A, B, C and C active, SkipWhile leaves [C], Skip(1) leaves
			// nothing, and the fallback below wraps to A.
			var nextChatItem = OpenedChatListViewModel.ChatListGroups
				.SelectMany(g => g)
				.SkipWhile(c => c.ChatId != m_activeChat?.Id)
				.Skip(1)
				.FirstOrDefault();

			nextChatItem ??= OpenedChatListViewModel.ChatListGroups
				.SelectMany(g => g)
				.FirstOrDefault();

			// No chat is reopened when the target is already active, for example when only one
			// chat is open.
			if (nextChatItem != null && nextChatItem.ActiveChat != m_activeChat)
				OpenChat(nextChatItem.ActiveChat);
		}
		catch (Exception ex)
		{
			m_logger.LogError(ex, "Failed on go to next chat command in chat window page view model");
		}
	}

	private void OnGoToPreviousChatCommand()
	{
		try
		{
			// Works like the next-chat search over the reversed order. Example: with A, B, C and A
			// active, the reversed list C, B, A leaves nothing after A, so the fallback wraps to
			// the last item, C.
			var previousChatItem = OpenedChatListViewModel.ChatListGroups
				.SelectMany(g => g)
				.Reverse()
				.SkipWhile(c => c.ChatId != m_activeChat?.Id)
				.Skip(1)
				.FirstOrDefault();

			previousChatItem ??= OpenedChatListViewModel.ChatListGroups
				.SelectMany(g => g)
				.LastOrDefault();

			if (previousChatItem != null && previousChatItem.ActiveChat != m_activeChat)
				OpenChat(previousChatItem.ActiveChat);
		}
		catch (Exception ex)
		{
			m_logger.LogError(ex, "Failed on go to previous chat command in chat window page view model");
		}
	}

	private void OnOpenedChatListUpdated()
	{
		try
		{
			var chatInfos = m_chatService.GetOpenedChatList();

			// A non-empty list shows the window, minimized if it was hidden. An empty list hides
			// it, which also closes the participants panel.
			if (chatInfos.Any())
			{
				if (!IsVisible)
					MinimizeOnOpen = true;
				IsVisible = true;
			}
			else
			{
				IsVisible = false;
			}

			if (IsVisible)
			{
				FlashWindow?.Invoke();
				m_logger?.LogDebug("Window flashed");

				// Membership uses ChatInfo equality. If the active chat is gone, the first listed
				// chat becomes active.
				if (m_activeChat == null || !chatInfos.Contains(m_activeChat))
				{
					// active chat was closed...
					var anotherChatInfo = chatInfos.FirstOrDefault();
					if (anotherChatInfo != null)
						OpenChat(anotherChatInfo);
				}
				else
				{
					// active chat is still in the list
					MainThread.BeginInvokeOnMainThread(UpdateChatListOnMainThread);
				}
			}
			else
			{
				// if chat was closed and window is hidden
				m_activeChat = null;
				ActiveChatViewModel.Initialize(m_activeChat);
				DesktopAddChatParticipantsViewModel.Close();
				MainThread.BeginInvokeOnMainThread(UpdateChatListOnMainThread);
			}
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Error processing active chat list updated");
		}
	}

	private void UpdateChatListOnMainThread()
	{
		try
		{
			// Callers queue this method through BeginInvokeOnMainThread; a call from any other
			// thread is logged and ignored.
			if (!MainThread.IsMainThread)
			{
				m_logger?.LogError("Attempt to update chats in 'ChatWindowPageViewModel' on thread that is not Main.");
				return;
			}

			var chatInfos = m_chatService.GetOpenedChatList();

			OpenedChatListViewModel.UpdateOnMainThread(chatInfos, m_activeChat);
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Failed to update chat list in chat window on main thread");
		}
	}

	private void OnAddParticipantsViewCommand()
	{
		try
		{
			// If the panel is showing the new-chat form, it is closed first. The check on
			// IsVisible below then decides whether to open the panel for the active chat or to
			// close it.
			if (DesktopAddChatParticipantsViewModel.IsVisible && IsCreatingChat)
			{
				DesktopAddChatParticipantsViewModel.Close();
			}

			IsCreatingChat = false;

			if (!DesktopAddChatParticipantsViewModel.IsVisible)
			{
				DesktopAddChatParticipantsViewModel.Open(m_activeChat);
			}
			else
			{
				DesktopAddChatParticipantsViewModel.Close();
			}
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Failed to open chat participants view");
		}
	}

	private void OnOpenCreatingChatFormCommand()
	{
		try
		{
			// The panel is closed before it is reopened in new-chat mode with no chat.
			if (DesktopAddChatParticipantsViewModel.IsVisible)
			{
				DesktopAddChatParticipantsViewModel.Close();
			}

			IsCreatingChat = true;

			DesktopAddChatParticipantsViewModel.Open(activeChat: null);
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Failed to open chat creation form");
		}
	}

	private async Task<bool> OnAddParticipantsCommandAsync(long[] assigned)
	{
		try
		{
			// Returns true after the chat is created or the participants are updated and the
			// panel's CloseCommand has run. Any exception is logged with the mode and the assigned
			// ids, and false is returned.
			if (IsCreatingChat)
			{
				await m_chatService.StartNewChatAsync(assigned, forceNew: true).ConfigureAwait(false);
				DesktopAddChatParticipantsViewModel.ChatAddParticipantsViewModel.CloseCommand?.Execute(null);
				return true;
			}

			// If no chat is active, this throws and ends in the catch below, which returns false.
			await m_chatService.UpdateAssignedAsync(m_activeChat!.Id, assigned, m_activeChat!.LastTid)
				.ConfigureAwait(false);

			DesktopAddChatParticipantsViewModel.ChatAddParticipantsViewModel.CloseCommand?.Execute(null);
			return true;
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, $"Failed on add participants command in chat window page view model: {IsCreatingChat}, [{string.Join(',', assigned)}]");
			return false;
		}
	}

	private void ClearState()
	{
		DesktopAddChatParticipantsViewModel.Close();
	}

	public void SavePosition()
	{
		m_logger?.LogDebug("Saving chat window position and size: {0}, {1}", WindowPosition, WindowSize);
		// Record with-expressions replace only the chat window size and position and keep every
		// other setting.
		m_settingsService.UpdateCommonSettings(x => x with
		{
			Application = x.Application with
			{
				ChatWindowSize = WindowSize,
				ChatWindowPosition = WindowPosition
			}
		});
	}

	private readonly ChatService m_chatService;
	private readonly SettingsService m_settingsService;
	private readonly Jobs m_jobs;
	private readonly ILogger? m_logger;
	private bool m_isVisible;
	private bool m_minimizeOnOpen;
	private bool m_isCreatingChat = true;
	private ChatInfo? m_activeChat;
	private WindowPosition m_windowPosition;
	private WindowSize m_windowSize = new(0, 0, 1, 0, 0);
}
