/*
 * View model for one entry in the list of opened chats, mirroring a single ChatInfo for binding.
 * The constructor subscribes to the chat's StateChanged and MessagesChanged events, and Dispose
 * removes those subscriptions. Initialize does the first full refresh through the same UpdateView
 * path that StateChanged uses. Photo loading is handed to the shared Jobs queue instead of being
 * awaited. Hover state and the active flag from SetActive combine into IsLighted.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Users;
using Microsoft.Maui.Controls;

namespace GalteVan.Communicator.Controls.Chats
{
	public class OpenedChatListItemViewModel : INotifyPropertyChanged, IDisposable
	{
		private readonly ChatService m_chatService;
		private readonly UserService m_userService;
		private readonly Jobs m_jobs;
		private readonly ILogger m_logger;
		/// <summary>
		/// The chat's events hold a reference to this item until Dispose unsubscribes.
		/// </summary>
		private readonly ChatInfo m_activeChat;

		private string m_title;
		private string m_lastMessage;
		private ChatStatus m_chatStatus;
		private bool m_hasNewMessages;

		/// <summary>
		/// Set after the first refresh so that repeated Initialize calls do nothing.
		/// </summary>
		private bool m_isInitialized;
		/// <summary>
		/// Set only through SetActive and read only by UpdateIsLighted.
		/// </summary>
		private bool m_isActive;
		private bool m_isLighted;
		private bool m_isHovered;
		private bool m_isSecondUserPhotoVisible;
		private bool m_isPublicAssigned;
		private bool m_isWaiting;
		private bool m_isOnline;
		private WorkState m_workState;

		/// <summary>
		/// The constructor only wires services, commands and events and leaves title, status and
		/// last message empty until Initialize runs. The open and close commands are stored as
		/// passed in, so their behaviour belongs to the caller.
		/// </summary>
		public OpenedChatListItemViewModel(ChatInfo activeChat, Command<ChatInfo> openChatCommand,
			Command<ChatInfo> closeChatCommand, ChatService chatService, Jobs jobs, ILogger logger,
			PhotoService photoService, GaltevanUrlService galtevanUrlService, UserService userService)
		{
			m_activeChat = activeChat;

			OpenChatCommand = openChatCommand;
			m_chatService = chatService;
			m_userService = userService;
			m_jobs = jobs;
			m_logger = logger;

			UserPhotoViewModel = new UserPhotoViewModel(m_jobs, m_logger, photoService);
			SecondUserPhotoViewModel = new UserPhotoViewModel(m_jobs, m_logger, photoService);

			m_activeChat.StateChanged += UpdateView;
			m_activeChat.MessagesChanged += OnChatMessagesChanged;
			CloseChatCommand = closeChatCommand;
			PointerEnteredCommand = new Command(OnPointerEnteredCommand);
			PointerExitedCommand = new Command(OnPointerExitedCommand);
			// Writing the field directly raises no PropertyChanged; a binding reads this value
			// when it first attaches.
			m_hasNewMessages = activeChat.HasNewMessages;
			ChatOrganizationViewModel = new(m_jobs, m_logger, galtevanUrlService);
		}

		public long ChatId => m_activeChat.Id;

		public ChatInfo ActiveChat => m_activeChat;

		public string Title
		{
			get => m_title;
			set
			{
				// Every setter in this class follows this pattern and notifies only on a real
				// change, so repeated UpdateView calls with unchanged data raise no events.
				if (m_title != value)
				{
					m_title = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
				}
			}
		}

		public ChatStatus ChatStatus
		{
			get => m_chatStatus;
			set
			{
				if (m_chatStatus != value)
				{
					m_chatStatus = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ChatStatus)));
				}
			}
		}

		public string LastMessage
		{
			get => m_lastMessage;
			set
			{
				if (m_lastMessage != value)
				{
					m_lastMessage = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LastMessage)));
				}
			}
		}

		public bool HasNewMessages
		{
			get => m_hasNewMessages;
			set
			{
				if (m_hasNewMessages != value)
				{
					m_hasNewMessages = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasNewMessages)));
				}
			}
		}

		public bool IsPublicAssigned
		{
			get => m_isPublicAssigned;
			set
			{
				if (m_isPublicAssigned != value)
				{
					m_isPublicAssigned = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPublicAssigned)));
				}
			}
		}

		public bool IsWaiting
		{
			get => m_isWaiting;
			set
			{
				if (m_isWaiting != value)
				{
					m_isWaiting = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsWaiting)));
				}
			}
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

		public WorkState WorkState
		{
			get => m_workState;
			set
			{
				if (m_workState != value)
				{
					m_workState = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WorkState)));
				}
			}
		}

		public ChatOrganizationViewModel ChatOrganizationViewModel { get; }

		public UserPhotoViewModel UserPhotoViewModel { get; }
		public UserPhotoViewModel SecondUserPhotoViewModel { get; }

		public bool IsSecondUserPhotoVisible
		{
			get => m_isSecondUserPhotoVisible;
			set
			{
				if (m_isSecondUserPhotoVisible != value)
				{
					m_isSecondUserPhotoVisible = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSecondUserPhotoVisible)));
				}
			}
		}

		public Command<ChatInfo> OpenChatCommand { get; }

		public bool IsLighted
		{
			get => m_isLighted;
			set
			{
				if (m_isLighted != value)
				{
					m_isLighted = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLighted)));
				}
			}
		}

		public bool IsHovered
		{
			get => m_isHovered;
			set
			{
				if (m_isHovered != value)
				{
					m_isHovered = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsHovered)));
				}
			}
		}

		public Command<ChatInfo> CloseChatCommand { get; }

		public ICommand PointerEnteredCommand { get; }
		public ICommand PointerExitedCommand { get; }

		/// <summary>
		/// Read from the chat on each access and never announced through PropertyChanged, so
		/// whoever sorts the list must re-read it.
		/// </summary>
		public DateTime SortDate => m_activeChat.LastTimeModified;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Safe to call more than once; only the first call refreshes the view and the online
		/// status.
		/// </summary>
		public void Initialize()
		{
			if (m_isInitialized)
				return;

			UpdateView(m_activeChat);
			UpdateOnlineStatus();
			m_isInitialized = true;
		}

		/// <summary>
		/// Only a non-public chat with exactly one participant ID is treated as a direct chat. For
		/// example, ParticipantIds [42] shows user 42's online flag and work state, with WorkState
		/// falling back to Unknown if GetUser returns null. Errors are logged and not rethrown.
		/// </summary>
		public void UpdateOnlineStatus()
		{
			try
			{
				if (!ActiveChat.IsPublic && ActiveChat.ParticipantIds.Length == 1)
				{
					IsOnline = m_userService.IsUserOnline(ActiveChat.ParticipantIds[0]);
					WorkState = m_userService.GetUser(ActiveChat.ParticipantIds[0])?.WorkState ?? WorkState.Unknown;
				}
				else
				{
					IsOnline = false;
					WorkState = WorkState.Unknown;
				}
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex,
					$"Chat #{ChatId}: Failed update online status in opened chat list item view model");
			}
		}

		/// <summary>
		/// Sets the active flag and recomputes IsLighted.
		/// </summary>
		public void SetActive(bool active)
		{
			m_isActive = active;
			UpdateIsLighted();
		}

		/// <summary>
		/// Removes only the two chat event handlers; the photo and organization view models are
		/// left as they are.
		/// </summary>
		public void Dispose()
		{
			m_activeChat.StateChanged -= UpdateView;
			m_activeChat.MessagesChanged -= OnChatMessagesChanged;
		}

		/// <summary>
		/// Ignores the message array and re-reads state from the chat. For a non-public chat the
		/// queued photo task does nothing.
		/// </summary>
		private void OnChatMessagesChanged(ChatMessage[] obj)
		{
			try
			{
				HasNewMessages = m_activeChat.HasNewMessages;
				UpdateLastMessage();
				m_jobs.Add("Update second photo for public chat", UpdateSecondPhotoForPublicChatAsync());
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, "Error processing new messages in opened chat list view model");
			}
		}

		/// <summary>
		/// Ignores its argument and always reads m_activeChat. It is shared by the StateChanged
		/// event and Initialize.
		/// </summary>
		private void UpdateView(ChatInfo chatInfo)
		{
			try
			{
				ChatStatus = m_activeChat.Status;
				UpdateLastMessage();
				UpdateTitle();
				HasNewMessages = m_activeChat.HasNewMessages;
				ChatOrganizationViewModel.Update(m_activeChat);
				if (m_activeChat?.IsPublic == true)
				{
					// True when the current user's ID is among the chat's assigned IDs.
					IsPublicAssigned = m_activeChat.AssignedIds.Contains(m_userService.CurrentUserId);
					IsWaiting = m_activeChat.Status == ChatStatus.Waiting;
				}
				else
				{
					IsPublicAssigned = false;
					IsWaiting = false;
				}

				// The async method starts running here up to its first incomplete await, and Jobs
				// receives the resulting task.
				m_jobs.Add("Update second photo", UpdateSecondPhotoAsync());
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"Error updating view in opened chat list item view model: {ex.Message}");
			}
		}

		private void UpdateTitle()
		{
			Title = m_chatService.GetChatTitle(m_activeChat);
		}

		/// <summary>
		/// Main photo: an AuthorId of 0 means an external author, shown with ID 0 and
		/// isExternalUser set. Otherwise the photo is the author's, unless the current user is the
		/// author, in which case it is the first other assigned ID. For example, with current user
		/// 5, author 5 and assigned [5, 9, 12], the main photo is 9 and the second photo in a
		/// non-public chat is 12. If no ID qualifies, 0 is used and the second photo is hidden.
		/// </summary>
		private async Task UpdateSecondPhotoAsync()
		{
			try
			{
				var assignedIds = m_activeChat.AssignedIds;
				var photoUserId = m_activeChat.AuthorId;
				bool isExternalUser = false;
				if (photoUserId == 0)
				{
					isExternalUser = true;
				}
				else
				{
					photoUserId = m_userService.CurrentUserId != m_activeChat.AuthorId
						? m_activeChat.AuthorId
						: assignedIds.FirstOrDefault(i => i != m_userService.CurrentUserId);
				}

				if (m_activeChat.IsPublic)
				{
					await UpdateSecondPhotoForPublicChatAsync().ConfigureAwait(false);
				}
				else
				{
					var secondPhotoUserId = assignedIds.FirstOrDefault(i =>
						i != m_userService.CurrentUserId &&
						i != photoUserId);
					IsSecondUserPhotoVisible = secondPhotoUserId > 0;

					// Skips reloading when the second photo already shows this user.
					if (SecondUserPhotoViewModel.ParticipantId != secondPhotoUserId)
					{
						await SecondUserPhotoViewModel.InitializeAsync(
							secondPhotoUserId,
							isExternalUser: false)
								.ConfigureAwait(false);
					}
				}

				// The main photo has no such check and is reinitialized on every refresh.
				await UserPhotoViewModel
					.InitializeAsync(photoUserId, isExternalUser: isExternalUser)
						.ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex,
					$"Error updating user data in opened chat list item '{m_activeChat?.Id}: {ex.Message}");
			}
		}

		/// <summary>
		/// Second photo for a public chat: the first positive assigned ID. If there is none, it
		/// uses the author of the last non-system message with a positive author ID that
		/// GetMessages returns. When nothing is found, the ID is 0 and the photo is hidden.
		/// </summary>
		private async Task UpdateSecondPhotoForPublicChatAsync()
		{
			if (m_activeChat.IsPublic)
			{
				long userId = m_activeChat.AssignedIds.FirstOrDefault(i => i > 0);
				if (userId == 0)
				{
					userId = m_activeChat.GetMessages()
									 .LastOrDefault(m => m.AuthorId > 0 && !m.IsSystemMessage)?
									 .AuthorId ?? 0;
				}

				IsSecondUserPhotoVisible = userId > 0;

				if (SecondUserPhotoViewModel.ParticipantId != userId)
				{
					await SecondUserPhotoViewModel.InitializeAsync(
						userId,
						isExternalUser: false)
							.ConfigureAwait(false);
				}
			}
		}

		/// <summary>
		/// With empty text, the preview falls back to the first attachment's name. Without
		/// attachments, it lists user changes such as "+ First, - Second" for an added and a
		/// removed user. Leading whitespace is trimmed.
		/// </summary>
		private void UpdateLastMessage()
		{
			try
			{
				var message = m_activeChat.LastMessage;
				if (message != null)
				{
					var messageText = message.Message;

					if (string.IsNullOrEmpty(messageText))
					{
						if (message.Attachments?.Length > 0)
							messageText = message.Attachments[0].Name;
						else if (message.Users?.Length > 0)
							messageText = string.Join(", ",
								message.Users.Select(u => (u.Action == ChatMessageUserAction.Added ? "+" : "-") + " " + u.Name));
					}

					messageText = messageText?.TrimStart('\n', ' ', '\r', '\t');

					if (message.AuthorId == m_userService.CurrentUserId)
					{
						// Concatenating a null text yields just "You: ".
						LastMessage = "You: " + messageText;
					}
					else
					{
						// If it's a group chat we add the author's name to the message
						var contactUser = m_userService.GetUser(m_activeChat.ParticipantIds.FirstOrDefault());
						// More than one participant, or a single group or department contact,
						// counts as a group chat. Only the author's first word is shown, so "First
						// Last" gives "First: text". If the author has no name, LastMessage keeps
						// its previous value.
						if (m_activeChat.ParticipantIds.Length > 1 ||
							contactUser?.Type == UserType.Group ||
							contactUser?.Type == UserType.Department)
						{

							var author = m_userService.GetUser(message.AuthorId);
							if (!string.IsNullOrEmpty(author?.Name))
							{
								var spaceIndex = author.Name.IndexOf(' ');
								var name = spaceIndex >= 0 ? author.Name[..spaceIndex] : author.Name;
								LastMessage = name + ": " + messageText;
							}
						}
						else
						{
							LastMessage = messageText;
						}
					}
				}
				else
				{
					LastMessage = " "; // We must set a space for the correct rendering of the avatar inside the control
				}
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex,
					$"Chat #{ChatId}: Failed update last message in opened chat list item view model");
			}
		}

		/// <summary>
		/// Pointer enter and exit only toggle IsHovered and then recompute IsLighted.
		/// </summary>
		private void OnPointerEnteredCommand(object obj)
		{
			IsHovered = true;
			UpdateIsLighted();
		}

		private void OnPointerExitedCommand(object obj)
		{
			IsHovered = false;
			UpdateIsLighted();
		}

		/// <summary>
		/// Lighted while hovered or active; leaving the pointer does not unlight an active item.
		/// </summary>
		private void UpdateIsLighted()
		{
			IsLighted = m_isHovered || m_isActive;
		}
	}
}
