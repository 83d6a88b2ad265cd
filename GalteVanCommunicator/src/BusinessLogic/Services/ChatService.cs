/*
 * Keeps the client-side state of chats and drives when chat windows open, which ChatInfo objects
 * are shared and which notifications fire. Chat data arrives three ways: from chat-list requests,
 * from direct fetches in OpenChatAsync, and from HistoryService.HistoryUpdated results. History
 * results are queued and drained one at a time under a one-slot semaphore. Each chat event can
 * start an OpenChatAsync job, which fetches the chat when needed, runs ShouldBeOpenedAsync, plays
 * a sound and records opened ids in ChatStorageService. Concurrent dictionaries hold one ChatInfo
 * per id plus id sets for opened, active, sending and unread chats, so UI calls and background
 * jobs can share them. InitializeAsync loads storage, restores opened chats and reads the public
 * chat status; OnLogout clears the per-user state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.BusinessLogic.Models.History;
using GalteVan.Communicator.BusinessLogic.NetworkClients;

namespace GalteVan.Communicator.BusinessLogic.Services
{
	/// <summary>
	/// Most work started by events is handed to m_jobs as an already running task instead of being
	/// awaited, so several opens and fetches for different chats can run at the same time over the
	/// shared dictionaries below.
	/// </summary>
	public class ChatService : IDisposable
	{
		// Ensures sequential processing of the history results queue
		private readonly SemaphoreSlim m_historyResultsQueueSemaphore;

		// Dictionary to track open chats
		private ConcurrentDictionary<long, long> m_openedChats; // Store opened chats

		// Dictionary to track sending chats
		private ConcurrentDictionary<long, long> m_sendingChats; // Store sending chats

		// Dictionary to track chats with new messages
		private readonly ConcurrentDictionary<long, bool> m_hasNewMessagesDictionary;

		// FIFO queue of received history results
		private readonly ConcurrentQueue<HistoryResult> m_historyResultsQueue;

		/// <summary>
		/// Starts false; set by InitializeAsync from a status equal to "online" and by Online
		/// history items, and consulted by ShouldBeOpenedAsync for public chats the user is not
		/// involved in.
		/// </summary>
		private bool m_isPublicChatOnline;  // Track public chat online status
		private ChatStorageService m_chatStorageService;
		private HistoryService m_historyService;
		/// <summary>
		/// One ChatInfo instance per chat id, with OnChatStateChanged attached when it is first
		/// added; every update path merges into the stored instance instead of replacing it.
		/// </summary>
		private ConcurrentDictionary<long, ChatInfo> m_chatIdToChatInfoMap;
		/// <summary>
		/// Set of chat ids whose ChatInfo is not closed, kept by UpdateActiveMap;
		/// FindChatByAssigned searches only these ids.
		/// </summary>
		private ConcurrentDictionary<long, long> m_activeChatIds;
		private ApplicationTokens m_applicationTokens;
		private Jobs m_jobs;
		private ILogger m_logger;
		private NotificationSoundService m_notificationSoundService;
		private GalteVanHttpClient m_galteVanHttpClient;
		private UserService m_userService;


		/// <summary>
		/// Subscribes to HistoryUpdated straight away, so history results can be queued before
		/// InitializeAsync runs; Dispose removes the subscription.
		/// </summary>
		public ChatService(
			ApplicationTokens applicationTokens,
			ChatStorageService chatStorageService,
			HistoryService historyService,
			Jobs jobs,
			ILogger<ChatService> logger,
			NotificationSoundService notificationSoundService,
			GalteVanHttpClient galteVanHttpClient,
			UserService userService)
		{
			m_chatStorageService = chatStorageService;
			m_openedChats = new ConcurrentDictionary<long, long>();
			m_sendingChats = new ConcurrentDictionary<long, long>();
			m_hasNewMessagesDictionary = new ConcurrentDictionary<long, bool>();
			m_applicationTokens = applicationTokens;
			m_chatIdToChatInfoMap = new ConcurrentDictionary<long, ChatInfo>();
			m_activeChatIds = new ConcurrentDictionary<long, long>();
			m_historyResultsQueue = new ConcurrentQueue<HistoryResult>();
			m_historyService = historyService;
			m_historyService.HistoryUpdated += OnHistoryUpdated;
			m_jobs = jobs;
			m_logger = logger;
			m_notificationSoundService = notificationSoundService;
			m_galteVanHttpClient = galteVanHttpClient;
			m_userService = userService;
			m_historyResultsQueueSemaphore = new SemaphoreSlim(1, 1);
		}

		public event Action<OpeningChatRequest> OpeningChatRequested;
		public event Action OpenedChatListUpdated;
		public event Action<ChatInfo> ChatUpdated;
		public event Action<bool> HasNewMessagesChanged;
		public event Action<ChatInfo> ChatRemoved;
		public event Action<bool> PublicChatOnlineUpdated;
		public bool IsPublicChatOnline => m_isPublicChatOnline;
		/// <summary>
		/// Clears the chats and unread state and the persisted opened list; HasNewMessagesChanged
		/// is raised with false because the unread set is empty at that point.
		/// </summary>
		public void OnLogout()
		{
			m_chatIdToChatInfoMap.Clear();
			m_openedChats.Clear();
			m_hasNewMessagesDictionary.Clear();
			TriggerHasNewMessagesChanged();
			m_chatStorageService.Update(Array.Empty<long>());
			// The last opened chat too, which RestoreChatsAsync would open as if by the user.
			m_chatStorageService.SetOpened(null);
			m_sendingChats.Clear();
		}
		/// <summary>
		/// Get web chats that should be shown in chat window
		/// </summary>
		/// <returns></returns>
		public IReadOnlyList<ChatInfo> GetOpenedChatList()
		{
			// Needs every opened id to also be in m_chatIdToChatInfoMap, or the indexer throws;
			// the delete paths call CloseChat before RemoveChat to keep this true.
			return m_openedChats.Keys.Select(c => m_chatIdToChatInfoMap[c]).ToArray();
		}

		/// <summary>
		/// Clears the list of opened chats.
		/// </summary>
		public void ClearOpenedList()
		{
			// The in-memory set, the stored list and the event are updated in that order, so
			// handlers reading GetOpenedChatList see the empty list.
			m_openedChats.Clear();
			m_chatStorageService.Update(Array.Empty<long>());
			TriggerOpenedChatListUpdated();
		}

		/// <summary>
		/// Closes the specified chat by ID.
		/// </summary>
		/// <param name="chatId">The ID of the chat to close.</param>
		public void CloseChat(long chatId)
		{
			// The stored list is rewritten even when the id was not open, but the event fires only
			// when something was actually removed.
			var removed = m_openedChats.Remove(chatId, out _);
			m_chatStorageService.Update(m_openedChats.Keys);
			if(removed) TriggerOpenedChatListUpdated();
		}
		/// <summary>
		/// Get web chats info
		/// </summary>
		/// <param name="from"></param>
		/// <param name="to"></param>
		/// <param name="count"></param>
		/// <param name="keyword"></param>
		/// <returns></returns>
		public async Task<IReadOnlyList<ChatInfo>> GetChatListAsync(DateTime from, DateTime to, int count, string keyword = null)
		{
			bool onlyMy = false;
			// The list request goes out first, and the user service is initialized before mapping,
			// because MapChatListItemToChatInfo reads the current user.
			var result = await m_galteVanHttpClient.GetChatsListAsync(from, to, count, keyword, onlyMy, m_applicationTokens.Stopping).ConfigureAwait(false);
			await m_userService.InitializeAsync().ConfigureAwait(false);

			if (!result.IsSuccess)
			{
				// Callers get null, not an empty list, when the request fails.
				return null;
			}

			var resultChatList = new List<ChatInfo>();

			foreach (var chat in result.Result)
			{
				// A chat seen for the first time is registered the same way OpenChatAsync
				// registers a fetched chat: map entry, active set, state handler and unread flag.
				if (!m_chatIdToChatInfoMap.TryGetValue(chat.Id, out var chatInfo))
				{
					chatInfo = MapChatListItemToChatInfo(chat);
					m_chatIdToChatInfoMap.TryAdd(chatInfo.Id, chatInfo);
					UpdateActiveMap(chatInfo);
					chatInfo.StateChanged += OnChatStateChanged;
					UpdateHasNewMessages(chatInfo);
				}
				else
				{
					// Passing null messages and assignees leaves those untouched, because
					// UpdateChat only adds messages when the sequence is non-null and non-empty.
					UpdateChat(chatInfo, chat.Status, chat.Topic, chat.LastTid, null, null, chat.Joined);
				}
				resultChatList.Add(chatInfo);

				// For open chats, a stored tid below the server's LastTid means events were
				// missed; for example stored 40 against 42 starts OpenIfNeededAsync(chatInfo, 40).
				if ((chatInfo.Status == ChatStatus.Active || chatInfo.Status == ChatStatus.Unprocessed))
				{
					var lastTid = m_chatStorageService.GetLastTidForChat(chatInfo.Id);
					if (lastTid < chatInfo.LastTid)
					{
						var job = $"{nameof(ChatService)}.{nameof(OpenIfNeededAsync)}({chatInfo.Id})";
						m_jobs.Add(job, OpenIfNeededAsync(chatInfo, lastTid));
					}
				}
				if (chatInfo.IsClosed)
				{
					// Closed chats are no longer tracked in storage.
					m_chatStorageService.CancelTracking(chatInfo.Id);
				}
			}
			return resultChatList;
		}
		/// <summary>
		/// Send message in specified chat
		/// </summary>
		/// <param name="chatId"></param>
		/// <param name="lastTid"></param>
		/// <param name="message"></param>
		/// <returns></returns>
		public async Task<(bool success, string shortMessage)> SendChatMessageAsync(long chatId, long lastTid, string message)
		{
			try
			{
				// Marks the chat as sending so PlaySound stays quiet for it until the finally
				// block removes the mark.
				m_sendingChats.TryAdd(chatId, chatId);

				m_logger?.LogDebug($"Chat #{chatId}: sending message");

				ActionResult<ChatCommandResponse> result = await m_galteVanHttpClient.SendChatMessageAsync(chatId, message, lastTid, m_applicationTokens.Stopping).ConfigureAwait(false);
				if (result.IsSuccess)
				{
					// The command response is merged into the cached chat so the sent message
					// shows up without waiting for a history event; unknown chats are skipped.
					if (m_chatIdToChatInfoMap.TryGetValue(chatId, out var chatInfo))
					{
						UpdateChat(chatInfo, result.Result);
					}
					return (true, null);
				}
				// Server failures return its short message, while exceptions fall through to the
				// generic text after the finally block.
				return (false, result.ShortMessage);
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, $"Chat #{chatId}: Error sending message in chat: {exception.Message}");
			}
			finally
			{
				m_sendingChats.TryRemove(chatId, out _);
			}
			return (false, "Internal error see log");
		}
		/// <summary>
		/// Returns null for ids that have not been loaded.
		/// </summary>
		public ChatInfo GetChatInfo(long chatId)
		{
			if (m_chatIdToChatInfoMap.TryGetValue(chatId, out var chatInfo))
			{
				return chatInfo;
			}
			return null;
		}

		/// <summary>
		/// Request start new chat  and open it
		/// </summary>
		/// <param name="userIds">assigned users</param>
		/// <returns>new chatId</returns>
		public Task<long> StartNewChatAsync(params long[] userIds)
		{
			// Forwards with forceNew false, so an existing active chat with the same participants
			// is reused.
			return StartNewChatAsync(userIds, forceNew: false);
		}

		public async Task<long> StartNewChatAsync(IEnumerable<long> userIds, bool forceNew = false)
		{
			try
			{
				// Without forceNew, a matching active chat is opened as if by the user and its id
				// returned without any server call.
				if (!forceNew)
				{
					var existingChat = FindChatByAssigned(userIds);
					if (existingChat != null)
					{
						await OpenChatAsync(existingChat.Id, true).ConfigureAwait(false);
						return existingChat.Id;
					}
				}
				// forceNew is also passed to the server request.
				var newChatResult = await m_galteVanHttpClient.StartNewChatAsync(userIds, m_applicationTokens.Stopping, forceNew).ConfigureAwait(false);

				if (newChatResult.IsSuccess)
				{
					await OpenChatAsync(newChatResult.Result.ChatId, true).ConfigureAwait(false);
					return newChatResult.Result.ChatId;
				}
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, "Error starting new chat in ChatService: " + exception.Message);
			}
			// Zero is the value callers get for a failed request or an exception.
			return 0;
		}
		/// <summary>
		/// Get chat title - user names or [roster name1, name2, ...]
		/// </summary>
		/// <param name="chatInfo"></param>
		/// <returns></returns>
		public string GetParticipantString(ChatInfo chatInfo)
		{
			try
			{
				var stringBuilder = new StringBuilder();
				if (chatInfo.IsPublic)
				{
					stringBuilder.Append(chatInfo.AuthorName);
				}
				foreach (var userId in chatInfo.ParticipantIds)
				{
					var user = m_userService.GetUser(userId);
					AppendUserToTitle(stringBuilder, user);
				}
				return stringBuilder.ToString();
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, "Failed to get chat title");
			}
			return "-";
		}
		/// <summary>
		/// Get chat topic or title - user names or [roster name]
		/// </summary>
		/// <param name="chatInfo"></param>
		/// <returns></returns>
		public string GetChatTitle(ChatInfo chatInfo)
		{
			// The literal "[No topic]" counts as no topic, the same as an empty one, so the
			// participant string is used instead.
			if (!string.IsNullOrEmpty(chatInfo.Topic) && chatInfo.Topic != "[No topic]")
			{
				return chatInfo.Topic;
			}
			return GetParticipantString(chatInfo);
		}
		/// <summary>
		/// Send files to specified chat
		/// </summary>
		/// <param name="chatId"></param>
		/// <param name="lastTid"></param>
		/// <param name="sendFiles"></param>
		/// <returns></returns>
		public async Task<bool> SendFilesAsync(long chatId, long lastTid, IEnumerable<SendFile> sendFiles)
		{
			try
			{
				m_sendingChats.TryAdd(chatId, chatId);
				// Only the success flag is returned; the cached ChatInfo is not updated from this
				// response.
				var result = await m_galteVanHttpClient.SendChatFilesAsync(chatId, lastTid, sendFiles, m_applicationTokens.Stopping).ConfigureAwait(false);

				return result.IsSuccess;
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, $"Error sending files for chat '{chatId}' in {nameof(ChatService)}: {exception.Message}");
			}
			finally
			{
				m_sendingChats.TryRemove(chatId, out _);
			}
			return false;
		}
		/// <summary>
		/// Save bitmap into cloud and send file to specified chat
		/// </summary>
		/// <param name="chatId"></param>
		/// <param name="lastTid"></param>
		/// <param name="bitmapBytes"></param>
		/// <param name="bitmapBytesLength"></param>
		/// <returns></returns>
		public async Task<bool> SendChatBitmapAsync(long chatId, long lastTid, byte[] bitmapBytes, int bitmapBytesLength)
		{
			try
			{
				m_sendingChats.TryAdd(chatId, chatId);

				// The stream's initial capacity is the bitmap length; the PNG is then written into
				// it and rewound so the upload reads it from the start.
				using (var pngStream = new MemoryStream(bitmapBytesLength))
				{
					await ImageHelper.ConvertBitmapToPngAsync(bitmapBytes, 0, bitmapBytesLength, pngStream, m_logger).ConfigureAwait(false);
					pngStream.Seek(0, SeekOrigin.Begin);
					// The name carries the local time to the minute, so two images sent within the
					// same minute get the same name.
					var fileName = "image " + DateTime.Now.ToString("yyyy-MM-dd HH-mm") + ".png";
					SendStream sendStream = new SendStream
					{
						ContentType = "image/png",
						Name = fileName,
						Stream = pngStream
					};
					// The upload is awaited inside the using block, so the stream stays open until
					// the request has finished with it.
					var result = await m_galteVanHttpClient.SendChatFilesAsync(chatId, lastTid, new SendStream[] { sendStream }, m_applicationTokens.Stopping).ConfigureAwait(false);

					return result.IsSuccess;
				}
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, $"Chat #{chatId}: Error sending message in chat: {exception.Message}");
			}
			finally
			{
				m_sendingChats.TryRemove(chatId, out _);
			}
			return false;
		}

		/// <summary>
		/// Decides where the chat data comes from, whether to show the chat and what to notify.
		/// Unknown chats are fetched. So are cached chats that are not open and hold no messages,
		/// or hold one message with Index above zero, such as a list entry that has only its
		/// LastMessage. Cached chats are instead refreshed through ReceiveMessages after opening.
		/// </summary>
		public async Task OpenChatAsync(long chatId, bool openedByUser, ChatHistoryType? chatHistoryType = null, bool fromHistory = false)
		{
			try
			{
				bool isFromCache = true;
				if (!m_chatIdToChatInfoMap.TryGetValue(chatId, out var chatInfo) ||
					(!m_openedChats.ContainsKey(chatInfo.Id) && (chatInfo.MessagesCount == 0 || (chatInfo.MessagesCount == 1 && chatInfo.LastMessage?.Index > 0))))
				{
					isFromCache = false;
					m_historyService.UpdateTrackingChat(chatId, 0);
					// A failed fetch ends the call with nothing opened and no sound.
					var result = await m_galteVanHttpClient.GetChatAsync(chatId, default, m_applicationTokens.Stopping).ConfigureAwait(false);
					if (!result.IsSuccess)
					{
						return;
					}
					var actualChatInfo = MapToChatInfo(result.Result, openedByUser);
					// GetOrAdd keeps a single instance when another task added the chat first; the
					// fetched data is then merged into that instance, and it keeps its existing
					// subscriptions.
					chatInfo = m_chatIdToChatInfoMap.GetOrAdd(chatId, actualChatInfo);
					if ( chatInfo != actualChatInfo )
					{
						UpdateChat(chatInfo, actualChatInfo.Status, actualChatInfo.Topic, actualChatInfo.LastTid, actualChatInfo.GetMessages(), actualChatInfo.AssignedIds, actualChatInfo.Joined);
					}
					else
					{
						// A newly added instance gets the same registration as in
						// GetChatListAsync, plus a ChatUpdated event so listeners learn about it.
						UpdateActiveMap(actualChatInfo);
						TriggerChatUpdated(chatInfo);
						chatInfo.StateChanged += OnChatStateChanged;
						UpdateHasNewMessages(chatInfo);
					}
				}

				var shouldBeOpened = await ShouldBeOpenedAsync(openedByUser, isFromCache, chatInfo, fromHistory).ConfigureAwait(false);
				// ShouldBeOpenedAsync can call ReceiveMessages, which can move chatInfo.LastTid
				// forward, so tracking is set from the value after that.
				m_historyService.UpdateTrackingChat(chatId, chatInfo.LastTid);		// should be after ShouldBeOpenedAsync

				// The sound is decided before the open check, so a chat that is not shown can
				// still play a notification.
				PlaySound(openedByUser, isFromCache, chatInfo, chatHistoryType);
				if (!shouldBeOpened)
					return;

				// TryAdd returns false when the chat is already open; OpeningChatRequested is
				// still raised every time, but storage and the list event change only for a newly
				// opened chat.
				var openWindow = m_openedChats.TryAdd(chatId, chatId);
				// Once a chat has been opened by the user it stays marked that way, even if it is
				// later reopened automatically.
				chatInfo.OpenedByUser = chatInfo.OpenedByUser || openedByUser;
				TriggerOpeningChatRequested(chatInfo, openedByUser, chatHistoryType);
				// Update chat storage plus opened list
				if (openWindow)
				{
					m_chatStorageService.Update(m_openedChats.Keys);
					TriggerOpenedChatListUpdated();
				}
				if (isFromCache)
				{
					// Only cached chats need this, since a fetched chat already came with its
					// messages.
					await ReceiveMessages(chatInfo).ConfigureAwait(false);
				}
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, $"Error opening chat #{chatId}: {exception.Message}");
			}
		}

		public async Task InitializeAsync()
		{
			try
			{
				m_logger?.LogDebug("Chat service initialization started");
				// The status request is started before storage initialization so both run at once;
				// it is awaited only after the restore job has been queued.
				var statusResultTask = m_galteVanHttpClient.GetPublicChatStatusAsync(m_applicationTokens.Stopping);
				await m_chatStorageService.InitializeAsync().ConfigureAwait(false);

				// Restore runs after storage is initialized, because RestoreChatsAsync reads the
				// stored opened ids and the last opened chat id.
				m_jobs.Add($"{nameof(ChatService)}.{nameof(RestoreChatsAsync)}", Task.Run(RestoreChatsAsync));
				var statusResult = await statusResultTask.ConfigureAwait(false);
				if (statusResult.IsSuccess)
				{
					var isOnline = statusResult.Result.Status == "online";
					// The event fires only on a change from the current value, which starts false,
					// so an offline status at startup raises nothing.
					if (m_isPublicChatOnline != isOnline)
					{
						m_isPublicChatOnline = isOnline;
						m_logger?.LogDebug($"Public chat online status set: {m_isPublicChatOnline}");
						PublicChatOnlineUpdated?.Invoke(m_isPublicChatOnline);
					}
				}
				m_logger?.LogDebug("Chat service initialization finished");
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, $"Failed to initialize chat service");
			}
		}
		public bool HasNewMessages()
		{
			return m_hasNewMessagesDictionary.Count > 0;
		}

		/// <summary>
		/// Mark chat as read because of window opened or received messages
		/// </summary>
		/// <param name="chatInfo"></param>
		public void MarkChatAsRead(ChatInfo chatInfo)
		{
			try
			{
				if (chatInfo == null)
				{
					return;
				}
				chatInfo.HasNewMessages = false;
				// No need trigger ChatUpdated here
				// chatInfo.UpdateState already invoke it for some cases
				m_chatStorageService.SetOpened(chatInfo);
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, $"Chat #{chatInfo?.Id}: Failed to mark chat as read");
			}
		}

		/// <summary>
		/// Anything opened by the user is shown. Automatic opens pass through filters in a fixed
		/// order. Closed public chats are dropped first, then uninvolved public chats while
		/// offline. Next, an empty cached chat loads its messages, and empty non-public chats are
		/// kept only for their author. History echoes of the user's own message are skipped. Public
		/// chats then get the user-message checks below.
		/// </summary>
		private async Task<bool> ShouldBeOpenedAsync(bool openedByUser, bool isFromCache, ChatInfo chatInfo, bool fromHistory)
		{
			if (!openedByUser)
			{
				// Don't open some public chats
				if (chatInfo.IsPublic)
				{
					if (chatInfo.IsClosed)
					{
						m_logger?.LogDebug($"Chat #{{ChatId}}: opening ignored '{{Status}}', (lastTid:{{lastTid}}) because it is closed or unprocessed",
							chatInfo.Id, chatInfo.Status, chatInfo.LastTid);
						return false;
					}
					// Don't show public chat if request is not assigned to us and we are not online
					if (!chatInfo.IsInvolved && !m_isPublicChatOnline)
					{
						m_logger?.LogInformation("Chat #{0}: don't show public chat ({1}, {2}, {3})", chatInfo.Id, chatInfo.IsInvolved ? "Involved" : "Not involved", m_isPublicChatOnline ? "Online" : "Offline", chatInfo.Status);
						return false;
					}
				}
				bool hasNewMessages = false;
				if ((chatInfo.MessagesCount == 0) && isFromCache)
				{
					// The flag records that messages were just loaded here, whether or not any
					// arrived, and it matters later only for public chats.
					await ReceiveMessages(chatInfo).ConfigureAwait(false);
				    hasNewMessages = true;
                }
				// Empty chat is not shown if it was not opened by the user
				if (!chatInfo.IsPublic && chatInfo.MessagesCount == 0 && chatInfo.AuthorId != m_userService.CurrentUserId)
				{
					m_logger?.LogDebug("Chat #{0}: opening ignored for empty chat, (lastTid:{1})", chatInfo.Id, chatInfo.LastTid);
					return false;
				}
				// Don't open if the last message was written by the user
				if (chatInfo.LastMessage?.AuthorId == m_userService.CurrentUserId && fromHistory)
				{
					m_logger?.LogDebug("Chat #{0}: opening ignored because no new messages, (lastTid:{1})", chatInfo.Id, chatInfo.LastTid);
					return false;
				}

				// Public chat check
				if (chatInfo.IsPublic)
				{
					IEnumerable<ChatMessage> messages = chatInfo.GetMessages();
					if (fromHistory)
					{
						// For history-triggered opens, the newest message, which caused the event,
						// is left out of the check; with 3 messages only the first 2 are examined.
						messages = messages.Take(chatInfo.MessagesCount - 1);
					}

					// True when any examined message has a UserId above zero, or when assignees
					// exist and the last message either lists no users or lacks an Added entry for
					// some assignee; for example, assignees {7} with the last message adding user
					// 7 leave only the UserId test.
					var hasUserMessages = messages.Any(m => m.UserId > 0)
						|| (chatInfo.AssignedIds.Any()
							&& (chatInfo.LastMessage?.Users == null
								|| chatInfo.AssignedIds.Any(a => !chatInfo.LastMessage.Users.Any(u => u.Action == ChatMessageUserAction.Added && u.Id == a))));
					// New public chat should be opened any way to show it's messages
					if (hasNewMessages && !hasUserMessages)
					{
						return true;
					}
					// Don't show public chat if we are not involved and available user messages
					if (!chatInfo.IsInvolved && hasUserMessages)
					{
						return false;
					}

					// Don't open if the chat ended with lost connection or timeout
					var lastMessage = chatInfo.GetMessages().LastOrDefault();
					if (fromHistory)
					{
						if (lastMessage?.GaltevanChatMessageType == GaltevanChatMessageType.LostConnection ||
							lastMessage?.GaltevanChatMessageType == GaltevanChatMessageType.Timeout)
						{
							return false;
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Asks the server only for messages after chatInfo.LastTid; a failed request or a reply
		/// without this chat leaves the chat unchanged and tracking untouched.
		/// </summary>
		private async Task ReceiveMessages(ChatInfo chatInfo)
		{
			var request = new ChatReceiveMessagesRequest
			{
				ChatId = chatInfo.Id,
				LastTid = chatInfo.LastTid
			};
			var receiveResult = await m_galteVanHttpClient.ChatReceiveMessagesAsync(new[] { request }, m_applicationTokens.Stopping).ConfigureAwait(false);
			if (!receiveResult.IsSuccess)
			{
				return;
			}

			var response = receiveResult.Result.FirstOrDefault(r => r.Id == chatInfo.Id);
			if (response == null)
			{
				return;
			}
			UpdateChat(chatInfo, response.Status, null, response.LastTid, response.Messages, null, response.Joined);
			// Tracking follows the LastTid that UpdateChat has just applied.
			m_historyService.UpdateTrackingChat(chatInfo.Id, chatInfo.LastTid);
		}

		public async Task<bool> UpdateAssignedAsync(long chatId, long[] newAssigned, long lastTid)
		{
			try
			{
				var result = await m_galteVanHttpClient.UpdateChatAssignedAsync(chatId, newAssigned, lastTid, m_applicationTokens.Stopping).ConfigureAwait(false);
				// The returned flag is the server result even when the chat is not cached and
				// nothing is merged.
				if (result.IsSuccess && m_chatIdToChatInfoMap.TryGetValue(chatId, out var chatInfo))
				{
					UpdateChat(chatInfo, result.Result);
				}
				return result.IsSuccess;
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, $"Chat #{chatId}: Error updating assigned for chat: {exception.Message}");
			}
			return false;
		}

		public async Task<bool> CompleteChatAsync(long chatId, long lastTid)
		{
			try
			{
				var result = await m_galteVanHttpClient.CompleteChatAsync(chatId, lastTid, m_applicationTokens.Stopping).ConfigureAwait(false);
				if (result.IsSuccess && m_chatIdToChatInfoMap.TryGetValue(chatId, out var chatInfo))
				{
					UpdateChat(chatInfo, result.Result);
				}
				return result.IsSuccess;
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, $"Chat #{chatId}: Error updating assigned for chat: {exception.Message}");
			}
			return false;
		}

		/// <summary>
		/// Only the history subscription is removed; the state collections are left as they are.
		/// </summary>
		public void Dispose()
		{
			m_historyService.HistoryUpdated -= OnHistoryUpdated;
		}

		/// <summary>
		/// The last opened chat is opened first and awaited as if by the user, so it skips the
		/// automatic-open filters. The other stored ids are opened as background jobs with
		/// openedByUser false, so ShouldBeOpenedAsync may leave some of them closed.
		/// </summary>
		private async Task RestoreChatsAsync()
		{
			try
			{
				await m_userService.InitializeAsync();

				var openedChatIds = m_chatStorageService.GetOpenedChatIds();
				var lastOpenedChatId = m_chatStorageService.GetLastOpenedChatId();
				if (lastOpenedChatId > 0)
				{
					await OpenChatAsync(lastOpenedChatId, true).ConfigureAwait(false);
				}
				foreach (var openedChatId in openedChatIds)
				{
					if (openedChatId != lastOpenedChatId)
					{
						var job = $"{nameof(ChatService)}.{nameof(RestoreChatsAsync)}({openedChatId})";
						m_jobs.Add(job, OpenChatAsync(openedChatId, false));
					}
				}
			}
			catch (Exception exception)
			{
				m_logger.LogError(exception, "Failed to restore opened chats");
			}
		}

		/// <summary>
		/// Builds a ChatInfo from a full fetch; when storage has a positive tid for the chat, the
		/// unread state is computed against it, otherwise it stays as the constructor left it.
		/// </summary>
		private ChatInfo MapToChatInfo(Chat chat, bool chatOpenedByUser)
		{
			var publicUserInfo = new PublicUserInfo
			{
				Company = chat.Company,
				Email = chat.Email,
				IpAddress = chat.IpAddress,
				Phone = chat.Phone,
				ClientId = chat.ClientId,
				ClientName = chat.ClientName,
				ClientUrl = chat.ClientUrl,
				ContactName = chat.ContactName,
				ContactUrl = chat.ContactUrl,
			};
			var chatInfo = new ChatInfo(
				m_userService.GetCurrentUser(),
				chat.Id,
				chat.Status,
				chat.AuthorId,
				chat.AuthorName,
				chat.GroupId,
				chat.Topic,
				chat.Date,
				chat.Assigned.Select(a => a.Id),
				chat.LastTid,
				chat.Messages,
				chatOpenedByUser,
				chat.Joined,
				m_logger,
				publicUserInfo);

			long lastTid = m_chatStorageService.GetLastTidForChat(chat.Id);
			if (lastTid > 0)
			{
				chatInfo.UpdateHasNewMessages(lastTid);
			}
			return chatInfo;
		}

		/// <summary>
		/// A list entry carries at most its LastMessage and is never marked as opened by the user,
		/// which is why OpenChatAsync refetches chats that hold a single message.
		/// </summary>
		private ChatInfo MapChatListItemToChatInfo(ChatListItem chatListItem)
		{
			var publicUserInfo = new PublicUserInfo
			{
				Company = chatListItem.Company,
				Email = chatListItem.Email,
				IpAddress = chatListItem.IpAddress,
				Phone = chatListItem.Phone,
				ClientId = chatListItem.ClientId,
				ClientName = chatListItem.ClientName,
				ClientUrl = chatListItem.ClientUrl,
				ContactName = chatListItem.ContactName,
				ContactUrl = chatListItem.ContactUrl,
			};
			var chatInfo = new ChatInfo(m_userService.GetCurrentUser(), chatListItem.Id, chatListItem.Status, chatListItem.AuthorId, chatListItem.AuthorName,
				chatListItem.GroupId, chatListItem.Topic,
				chatListItem.DateCreatedAt, chatListItem.AssignedIds, chatListItem.LastTid,
				chatListItem.LastMessage == null ? null : new[] { chatListItem.LastMessage },
				false, chatListItem.Joined, m_logger, publicUserInfo);
			return chatInfo;
		}

		/// <summary>
		/// Each result is enqueued before its drain job starts, so that job or an earlier one still
		/// draining will pick it up; one job is added per result.
		/// </summary>
		private void OnHistoryUpdated(HistoryResult historyResult)
		{
			// Queue the history result for processing
			m_historyResultsQueue.Enqueue(historyResult);

			// Process the FIFO queue to ensure sequential processing
			m_jobs.Add($"{nameof(ChatService)}.{nameof(OnHistoryUpdated)}", ProcessHistoryResultsQueueAsync());
		}

		/// <summary>
		/// Processes the history results queue sequentially to ensure FIFO order
		/// </summary>
		private async Task ProcessHistoryResultsQueueAsync()
		{
			// Gathers online changes across the whole drain so PublicChatOnlineUpdated is raised
			// once, after the semaphore is released, and handlers and OpenPublicChatsAsync run
			// outside it.
			bool isPublicChatOnlineUpdated = false;

			// If the stopping token cancels the wait, the exception is thrown before the try
			// block, so Release is not called for a slot that was never taken.
			await m_historyResultsQueueSemaphore.WaitAsync(m_applicationTokens.Stopping).ConfigureAwait(false);
			try
			{
				// User data is loaded before any item is handled, because updates and opens
				// compare authors with the current user.
				await m_userService.InitializeAsync().ConfigureAwait(false);
				while (m_historyResultsQueue.TryDequeue(out var historyResult))
				{
					if (historyResult.Modules?.ChatModuleItems != null)
					{
						foreach (var chatModuleItem in historyResult.Modules.ChatModuleItems)
						{
							try
							{
								if (chatModuleItem.Messages?.Count() > 0)
								{
									m_logger?.LogDebug($"Chat #{{ChatId}}: receive '{{MessagesCount}}' message in modules, (lastTid:{{lastTid}})",
										chatModuleItem.Id, chatModuleItem.Messages?.Count(), chatModuleItem.LastTid);
								}
								// Module items for chats that are not in the map are ignored.
								var chatInfo = m_chatIdToChatInfoMap.TryGetValue(chatModuleItem.Id, out var info) ? info : null;
								// May be chat list is not initialized and ChatService did't get the chat itself
								if (chatInfo != null)
								{
									ProcessChatModuleItem(chatModuleItem, chatInfo);
								}
							}
							catch (Exception exception)
							{
								m_logger?.LogError(exception, $"Error processing chat module item: {chatModuleItem?.Id}");
							}
						}
					}
					// Process history items for chat-related events
					var chatHistoryItems = historyResult.History.Where(i => i.ModuleId == Modules.CHAT);
					foreach (var chatItem in chatHistoryItems)
					{
						try
						{
							if (!long.TryParse(chatItem.RecordId, out var chatId))
							{
								m_logger?.LogError($"Can't parse chatItem.RecordId '{chatItem.RecordId}'.");
								return;
							}
							if (!int.TryParse(chatItem.TypeId, out var typeId))
							{
								m_logger?.LogError($"Can't parse chatItem.TypeId '{chatItem.TypeId}'.");
							}
							var chatHistoryType = (ChatHistoryType)typeId;
							if (chatHistoryType == ChatHistoryType.Online)
							{
								// A Reset flag means offline, and any other flags mean online.
								var isPublicChatOnline = chatItem.Flags != EventFlags.Reset;
								// A change made by any Online item of the drain is reported once
								// after it, with the last value.
								isPublicChatOnlineUpdated |= m_isPublicChatOnline != isPublicChatOnline;
								m_isPublicChatOnline = isPublicChatOnline;
								m_logger?.LogDebug($"Public chat online status set: {m_isPublicChatOnline}, (changed: {isPublicChatOnlineUpdated})");
							}
							else
							{
								if ((chatItem.Flags & EventFlags.Delete) != 0)
								{
									// Closing comes before removal so the opened set never holds
									// an id that the map no longer has.
									CloseChat(chatId);
									RemoveChat(chatId);
									m_historyService.RemoveTrackingChat(chatId);
								}
								else if ((chatItem.Flags & EventFlags.Reset) == 0)
								{
									var job = $"{nameof(ChatService)}.{nameof(OpenChatAsync)}";
									// Events without Delete or Reset open the chat through the
									// automatic path, and the history type chooses which sound
									// PlaySound uses.
									m_jobs.Add(job, OpenChatAsync(chatId, openedByUser: false, chatHistoryType: chatHistoryType, fromHistory: true));
								}
							}
						}
						catch (Exception exception)
						{
							m_logger?.LogError(exception, "Error processing history updates for recordId='" + chatItem.RecordId);
						}
					}
				}
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, "Error processing history updates");
			}
			finally
			{
				m_historyResultsQueueSemaphore.Release();
			}

			// Trigger public chat online status change
			if (isPublicChatOnlineUpdated)
			{
				try
				{
					PublicChatOnlineUpdated?.Invoke(m_isPublicChatOnline);
					// Going online reopens the public chats that may have been filtered out while
					// offline.
					if (m_isPublicChatOnline)
					{
						m_jobs.Add($"{nameof(ChatService)}.{nameof(OpenPublicChatsAsync)}", OpenPublicChatsAsync());
					}
				}
				catch (Exception exception)
				{
					m_logger?.LogError(exception, "Failed to trigger PublicChatOnlineUpdated");
				}
			}
		}

		private void ProcessChatModuleItem(
			ChatModuleItem chatModuleItem,
			ChatInfo chatInfo)
		{
			// A chat the user can no longer access is closed, removed and untracked, the same way
			// a Delete history event is handled.
			if (chatModuleItem.AccessDenied)
			{
				m_logger?.LogDebug($"Chat #{{ChatId}}: access denied, (lastTid:{{lastTid}})", chatModuleItem.Id, chatModuleItem.LastTid);
				CloseChat(chatInfo.Id);
				RemoveChat(chatInfo.Id);
				m_historyService.RemoveTrackingChat(chatInfo.Id);
				return;
			}
			var previousLastMessage = chatInfo.LastMessage;
			UpdateChat(chatInfo, chatModuleItem.Status, chatModuleItem.Topic, chatModuleItem.LastTid, chatModuleItem.Messages,
				chatModuleItem.Assigned == null ? null : chatModuleItem.Assigned.Select(a => a.Id),
				chatModuleItem.Joined);
			// Tracking follows the LastTid just merged from the module item.
			m_historyService.UpdateTrackingChat(chatInfo.Id, chatInfo.LastTid);
			// Reopen public chat when its last message changed
			if (chatInfo.IsPublic && previousLastMessage != chatInfo.LastMessage)
			{
				var job = $"{nameof(ChatService)}.{nameof(ProcessChatModuleItem)}";
				// The reopen goes through OpenChatAsync with fromHistory set, so the public-chat
				// filters in ShouldBeOpenedAsync still decide whether it is shown.
				m_jobs.Add(job, OpenChatAsync(chatInfo.Id, false, fromHistory: true));
			}
		}

		private void RemoveChat(long chatId)
		{
			// Nothing is raised for ids that are not present; for a removed chat its unread mark
			// is dropped and both events fire.
			if (m_chatIdToChatInfoMap.Remove(chatId, out var chatInfo))
			{
				m_hasNewMessagesDictionary.TryRemove(chatId, out _);
				TriggerHasNewMessagesChanged();
				TriggerChatRemoved(chatInfo);
			}
		}

		private void AppendUserToTitle(StringBuilder stringBuilder, User user)
		{
			// The separator is added only when something is already written, so the first name,
			// either the public author or the first participant, has none.
			if (stringBuilder.Length > 0)
			{
				stringBuilder.Append(", ");
			}
			if (user == null)
			{
				stringBuilder.Append("Removed");
			}
			else if (user.Type == UserType.User)
			{
				stringBuilder.Append(user.Name);
			}
			else
			{
				stringBuilder.Append('[').Append(user.Name).Append(']');
			}
		}

		/// <summary>
		/// This and the other Trigger methods catch handler exceptions, so a failing subscriber
		/// cannot abort the caller, such as the history drain loop.
		/// </summary>
		private void TriggerChatRemoved(ChatInfo chatInfo)
		{
			try
			{
				ChatRemoved?.Invoke(chatInfo);
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, $"Chat #{chatInfo.Id}: Error triggering chat removed: {exception.Message}");
			}
		}

		private void TriggerChatUpdated(ChatInfo chatInfo)
		{
			try
			{
				ChatUpdated?.Invoke(chatInfo);
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, $"Chat #{chatInfo.Id}: Error triggering chat updated: {exception.Message}");
			}
		}

		private void TriggerOpenedChatListUpdated()
		{
			try
			{
				OpenedChatListUpdated?.Invoke();
				m_logger?.LogDebug("Opened chat list changed: {0}", string.Join(',', m_openedChats.Keys));
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, "Error triggering opened chat list updated: " + exception.Message);
			}
		}

		private void TriggerOpeningChatRequested(ChatInfo chatInfo, bool openedByUser, ChatHistoryType? chatHistoryType)
		{
			try
			{
				OpeningChatRequested?.Invoke(new OpeningChatRequest
				{
					ChatInfo = chatInfo,
					OpenedByUser = openedByUser,
					ChatHistoryType = chatHistoryType
				});
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, $"Chat #{chatInfo.Id}: Error triggering opened chat requested: {exception.Message}");
			}
		}

		/// <summary>
		/// Merges server data into a cached chat and returns whether anything changed. The stored
		/// tid is read first, because the recomputed unread state is measured against it; for
		/// example stored 40 while the new LastTid is 45. UpdateState covers status, topic, tid and
		/// joined; messages are added only when some were passed. The active set is refreshed on
		/// every call, and events fire only on change.
		/// </summary>
		private bool UpdateChat(ChatInfo chatInfo, ChatStatus status,
			string topic, long lastTid, IEnumerable<ChatMessage> chatMessages, IEnumerable<long> assignedIds, bool joined)
		{
			var currentLastTid = m_chatStorageService.GetLastTidForChat(chatInfo.Id);
			bool updated = chatInfo.UpdateState(status, topic, lastTid, joined);
			// We do not track history events for closed chat
			if (updated && chatInfo.IsClosed)
			{
				// A chat that has just become closed stops being tracked by the history service.
				m_historyService.RemoveTrackingChat(chatInfo.Id);
			}
			if (chatMessages != null && chatMessages.Any())
			{
				updated = chatInfo.AddMessages(chatMessages, assignedIds) || updated;
				if (updated)
				{
					chatInfo.UpdateHasNewMessages(currentLastTid);
				}
			}
			if (updated)
			{
				m_logger?.LogDebug($"Chat #{{ChatId}}:{{UpdateResult}} updated, Status='{{Status}}, messages count '{{MessagesCount}}', (lastTid:{{lastTid}})",
					chatInfo.Id, updated ? "" : " not", chatInfo.Status, chatInfo.MessagesCount, chatInfo.LastTid);
			}

			UpdateActiveMap(chatInfo);

			if (updated)
			{
				TriggerChatUpdated(chatInfo);
				// The opened list is refreshed too when the changed chat is open, so list items
				// can show the new state.
				if (m_openedChats.ContainsKey(chatInfo.Id))
				{
					TriggerOpenedChatListUpdated();
				}
			}
			return updated;
		}
		/// <summary>
		/// Expects the response to carry a non-null Assigned collection, since it is projected
		/// without a check.
		/// </summary>
		private bool UpdateChat(ChatInfo chatInfo, ChatCommandResponse commandResponse)
		{
			return UpdateChat(chatInfo, commandResponse.Status,
				commandResponse.Topic, commandResponse.LastTid, commandResponse.Messages, commandResponse.Assigned.Select(a => a.Id), commandResponse.Joined);
		}

		/// <summary>
		/// User opens never play a sound. For public chats, a sound plays when the chat is open and
		/// either involves the user or was just fetched, and the last message is not the user's
		/// own. An empty message list yields null there, so it counts as not the user's own.
		/// </summary>
		private void PlaySound(bool openedByUser, bool isFromCache, ChatInfo chatInfo, ChatHistoryType? chatHistoryType)
		{
			if (openedByUser)
			{
				return;
			}
			if (chatInfo.IsPublic)
			{
				if (!chatInfo.IsClosed && (chatInfo.IsInvolved || !isFromCache)
					&& chatInfo.GetMessages().DefaultIfEmpty().LastOrDefault()?.AuthorId != m_userService.CurrentUserId)
				{
					m_jobs.Add("ChatWindowPageViewModel.PlayChatMessageAsync", m_notificationSoundService.PlayChatMessageAsync());
				}
				return;
			}
			// Non-public chats chime only for history-triggered opens of chats that are not closed
			// and are not being sent to; NewChat uses the chat sound, and other types use the
			// message sound.
			if (chatHistoryType != null && chatInfo.Status != ChatStatus.Closed && !m_sendingChats.ContainsKey(chatInfo.Id))
			{
				var messages = chatInfo.GetMessages();
				if (messages.Count == 0 || messages.Last().AuthorId != m_userService.CurrentUserId)
				{
					if (chatHistoryType == ChatHistoryType.NewChat)
					{
						m_jobs.Add("ChatWindowPageViewModel.PlayChatAsync", m_notificationSoundService.PlayChatAsync());
					}
					else
					{
						m_jobs.Add("ChatWindowPageViewModel.PlayChatMessageAsync", m_notificationSoundService.PlayChatMessageAsync());
					}
				}
			}
		}

		// Find an active chat with the same participants
		private ChatInfo FindChatByAssigned(IEnumerable<long> userIds)
		{
			foreach (var chatId in m_activeChatIds.Keys)
			{
				if (m_chatIdToChatInfoMap.TryGetValue(chatId, out var chatInfo))
				{
					if (!chatInfo.IsClosed && chatInfo.CheckParticipantsMatch(userIds))
					{
						return chatInfo;
					}
				}
			}
			return null;
		}
		private void UpdateActiveMap(ChatInfo chatInfo)
		{
			if (chatInfo.IsClosed)
			{
				m_activeChatIds.TryRemove(chatInfo.Id, out _);
			}
			else
			{
				m_activeChatIds.TryAdd(chatInfo.Id, chatInfo.Id);
			}
		}

		private void UpdateHasNewMessages(ChatInfo chatInfo)
		{
			// A chat counts as unread only while it is not closed.
			if (chatInfo.HasNewMessages && !chatInfo.IsClosed)
			{
				m_hasNewMessagesDictionary.TryAdd(chatInfo.Id, true);
			}
			else
			{
				m_hasNewMessagesDictionary.TryRemove(chatInfo.Id, out _);
			}
			// The event fires on every call, even when the set did not change.
			TriggerHasNewMessagesChanged();
		}

		private void TriggerHasNewMessagesChanged()
		{
			try
			{
				HasNewMessagesChanged?.Invoke(HasNewMessages());
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, "Failed to trigger new messages state changed");
			}
		}

		/// <summary>
		/// Raised by ChatInfo itself; ChatUpdated is invoked here directly, inside this method's
		/// own try block.
		/// </summary>
		private void OnChatStateChanged(ChatInfo chatInfo)
		{
			try
			{
				UpdateHasNewMessages(chatInfo);
				if (chatInfo.IsClosed)
				{
					m_chatStorageService.CancelTracking(chatInfo.Id);
				}
				ChatUpdated?.Invoke(chatInfo);
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, $"Chat #{chatInfo.Id}: Failed on chat state changed");
			}
		}
		/// <summary>
		/// Try to open public chats assigned to the user but closed because of offline status
		/// </summary>
		/// <returns></returns>
		private async Task OpenPublicChatsAsync()
		{
			try
			{
				foreach (var chatInfo in m_chatIdToChatInfoMap.Values)
				{
					if (chatInfo.IsPublic && !chatInfo.IsClosed)
					{
						await OpenChatAsync(chatInfo.Id, openedByUser: false).ConfigureAwait(false);
					}
				}
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, "Failed to open public chats");
			}
		}

		/// <summary>
		/// Called only when the stored tid is behind the server. A list entry without any
		/// LastMessage first loads its messages; the unread state is then computed against the
		/// stored tid, and the chat is opened automatically only if it has new messages.
		/// </summary>
		private async Task OpenIfNeededAsync(ChatInfo chatInfo, long lastTid)
		{
			// Receive messages in new ChatInfo
			if (chatInfo.LastMessage == null)
			{
				await ReceiveMessages(chatInfo);
			}
			chatInfo.UpdateHasNewMessages(lastTid);
			if (chatInfo.HasNewMessages)
			{
				var job = $"{nameof(ChatService)}.{nameof(GetChatListAsync)}.{chatInfo.Id}";
				m_jobs.Add(job, OpenChatAsync(chatInfo.Id, openedByUser: false));
			}
		}
	}
}
