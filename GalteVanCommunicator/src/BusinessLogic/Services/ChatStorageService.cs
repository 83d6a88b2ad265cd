/*
 * Keeps a small persisted record of chat state in a file under the app data directory: the open
 * chat ids, the last opened chat, the highest message tid seen overall and the last tid per
 * tracked chat. InitializeAsync loads it once and falls back to an empty record. After that,
 * readers and writers share the in-memory object under m_lock. A change that alters state queues a
 * background SaveAsync through Jobs, and a request counter folds saves asked for during a write
 * into one follow-up write.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Converters.Json;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Models.Chats;

namespace GalteVan.Communicator.BusinessLogic.Services;

public class ChatStorageService
{
	private const string FILE_NAME = "chats.dat";

	private ApplicationTokens m_applicationTokens;

	private readonly Jobs m_jobs;
	private readonly SafeFileService m_safeFileService;
	private ILogger<ChatStorageService> m_logger;

	private readonly string m_filePath;
	private readonly object m_lock = new object();
	private ChatStorage? m_chatStorage;
	/// <summary>
	/// Number of save requests since the current write began. 0 means idle, and only the caller
	/// that raises it to 1 writes the file.
	/// </summary>
	private int m_requestCount;

	public ChatStorageService(ApplicationTokens applicationTokens, Jobs jobs, SafeFileService safeFileService, ILogger<ChatStorageService> logger)
	{
		m_applicationTokens = applicationTokens;
		m_jobs = jobs;
		m_safeFileService = safeFileService;
		m_logger = logger;

		m_filePath = Path.Combine(DirectoryHelper.AppDataDirectory, FILE_NAME);
	}

	public async Task InitializeAsync()
	{
		// Repeated calls return here, so the file is read only once.
		if (m_chatStorage != null)
			return;

		m_chatStorage = await m_safeFileService.DeserializeAsync(m_filePath, AppJsonSerializerContext.Default.ChatStorage, m_applicationTokens.Stopping).ConfigureAwait(false);
		if (m_chatStorage != null)
			m_logger.LogDebug($"Chat storage loaded: Opened chat count {m_chatStorage.OpenedChatIds?.Count ?? 0}, Tracked chat count: {m_chatStorage.LastTidMap?.Count ?? 0}, LastMessageTid {m_chatStorage.LastMessageTid}, Last opened chat Id{m_chatStorage.LastOpenedChatId}");

		// When deserialization yields null, an empty record is used, so later calls see a non-null
		// storage.
		m_chatStorage ??= new ChatStorage();

		m_logger?.LogInformation("Initialized chat service");
	}

	public void Update(IEnumerable<long> openedChatIds)
	{
		try
		{
			lock(m_lock)
			{
				// Until InitializeAsync has run, updates are dropped and no save is queued.
				if (m_chatStorage == null)
					return;

				// ToArray takes a snapshot, so later changes to the caller's sequence do not alter
				// stored state.
				m_chatStorage.OpenedChatIds = openedChatIds.ToArray();
			}

			// The save is started outside the lock, so file I/O never holds m_lock.
			m_jobs.Add(nameof(ChatStorageService) + ".AddOpened", Task.Run(SaveAsync));
		}
		catch (Exception ex)
		{
			m_logger.LogError(ex, $"Chat #: Failed to update chat storage item");
		}
	}

	public long GetLastTid(long chatId)
	{
		try
		{
			// Yields 0 when storage is not loaded or the chat is not tracked.
			if (m_chatStorage?.LastTidMap.TryGetValue(chatId, out var v) ?? false)
				return v;
		}
		catch (Exception ex)
		{
			m_logger.LogError(ex, $"Chat #{chatId}: Failed to get chat storage item");
		}

		return 0;
	}

	public IReadOnlyList<long> GetOpenedChatIds()
	{
		try
		{
			lock (m_lock)
			{
				if (m_chatStorage?.OpenedChatIds == null)
					return Array.Empty<long>();

				// Returns the stored array itself. Update replaces this array rather than filling
				// it.
				return m_chatStorage.OpenedChatIds;
			}
		}
		catch (Exception ex)
		{
			m_logger.LogError(ex, "Failed to get opened chat ids");
		}

		return Array.Empty<long>();
	}

	public long GetLastOpenedChatId()
	{
		try
		{
			lock (m_lock)
			{
				if (m_chatStorage == null)
					return 0;

				return m_chatStorage.LastOpenedChatId;
			}
		}
		catch (Exception ex)
		{
			m_logger.LogError(ex, "Failed to get last opened chat id");
		}

		return 0;
	}

	public long GetLastMessageTid()
	{
		try
		{
			lock (m_lock)
			{
				if (m_chatStorage == null)
					return 0;

				return m_chatStorage.LastMessageTid;
			}
		}
		catch (Exception ex)
		{
			m_logger.LogError(ex, "Failed to get last message tid");
		}

		return 0;
	}

	public long GetLastTidForChat(long chatId)
	{
		try
		{
			lock (m_lock)
			{
				if (m_chatStorage == null)
					return 0;

				if (m_chatStorage.LastTidMap.TryGetValue(chatId, out var lastTid))
					return lastTid;
			}
		}
		catch (Exception ex)
		{
			m_logger.LogError(ex, $"Chat #{chatId}: Failed to get last tid for chat");
		}

		return 0;
	}

	public void SetOpened(ChatInfo? chatInfo)
	{
		try
		{
			bool requested = false;
			lock (m_lock)
			{
				if (m_chatStorage == null)
					return;
				// A null or closed chat leaves the tid map alone. An entry only moves forward:
				// with 100 stored, an incoming 120 stores 120 and lifts LastMessageTid to 120 if
				// it was lower, while an incoming 90 changes nothing.
				if (chatInfo != null && !chatInfo.IsClosed)
				{
					if (!m_chatStorage.LastTidMap.TryGetValue(chatInfo.Id, out long lastTid) || lastTid < chatInfo.LastTid)
					{
						requested = true;
						m_chatStorage.LastTidMap[chatInfo.Id] = chatInfo.LastTid;
						if (m_chatStorage.LastMessageTid < chatInfo.LastTid)
							m_chatStorage.LastMessageTid = chatInfo.LastTid;
					}
				}

				// A null chatInfo resets the last opened id to 0. A save is queued only if this or
				// the tid step changed something.
				if (m_chatStorage.LastOpenedChatId != (chatInfo?.Id??0))
				{
					m_chatStorage.LastOpenedChatId = chatInfo?.Id ?? 0;
					requested = true;
				}
			}

			if (requested)
				m_jobs.Add(nameof(ChatStorageService) + ".SetLastTid", Task.Run(SaveAsync));
		}
		catch (Exception ex)
		{
			m_logger.LogError(ex, $"Chat #{chatInfo.Id}: Failed to update chat storage item");
		}
	}

	public void CancelTracking(long chatId)
	{
		bool requested = false;
		lock (m_lock)
		{
			// TryRemove is false for an untracked chat or unloaded storage, so no save is queued
			// then.
			requested = m_chatStorage?.LastTidMap.TryRemove(chatId, out long lastTid) ?? false;
		}

		if (requested)
			m_jobs.Add(nameof(ChatStorageService) + ".SetLastTid", Task.Run(SaveAsync));
	}

	private async Task SaveAsync()
	{
		try
		{
			// Counter 0→1 means this call writes. Calls that arrive during the write raise it to
			// 2, 3 and so on, and return at once.
			if (Interlocked.Increment(ref m_requestCount) > 1)
				return;
			if (m_chatStorage == null)
				return;

			await m_safeFileService.SerializeAsync(m_filePath, m_chatStorage, AppJsonSerializerContext.Formatted.ChatStorage, m_applicationTokens.Stopping).ConfigureAwait(false);

			m_logger.LogInformation("Saved chat storage");
		}
		catch (Exception ex)
		{
			m_logger.LogError(ex, "Failed to save chat storage");
		}

		try
		{
			// Exchange resets the counter and returns its old value. A value of 3 means two
			// requests came during the write, so one more save is queued to write their changes.
			if (Interlocked.Exchange(ref m_requestCount, 0) > 1)
				m_jobs.Add(nameof(ChatStorageService) + "." + nameof(SaveAsync), Task.Run(SaveAsync));
		}
		catch (Exception ex)
		{
			m_logger.LogError(ex, "Failed to reset save request count");
		}
	}
}
