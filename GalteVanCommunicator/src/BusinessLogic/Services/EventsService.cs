/*
 * Keeps an in-memory set of event items, keyed by module and record id, that is built from history
 * updates and saved to an encrypted cache file tied to the user. Initialize starts loading the
 * cache, dropping items older than three days, and only then subscribes to history updates.
 * GetLastEventTidAsync waits for that load, so the highest tid is known before it is reported.
 * Each history update is filtered and turned into new or deleted items, which are raised through
 * EventsReceived, followed by a notification sound and a save of the 100 items with the highest
 * tid. OnLogout unsubscribes and clears the state, so the next Initialize starts fresh.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Helpers;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Events;
using GalteVan.Communicator.BusinessLogic.Models.History;
using GalteVan.Communicator.BusinessLogic.Storages;

namespace GalteVan.Communicator.BusinessLogic.Services
{
	public class EventsService
	{
		public const ushort FILE_VERSION = 2;
		public const string STORAGE_NAME_TO_LOG = "events cache";
		public const int ITEMS_SAVE_COUNT = 100;
		/// <summary>
		/// An item is kept only while the whole days since its date are below this, so an item 2
		/// days 23 hours old is kept and one 3 days 1 hour old is dropped.
		/// </summary>
		private const int ITEM_MAX_TERM_DAYS = 3;
		private static readonly byte[] m_filePrefix = Encoding.ASCII.GetBytes("GalteVan 4 Communicator - Events  ");
		private readonly ApplicationTokens m_applicationTokens;
		private readonly CryptoService m_cryptoService;
		private readonly HistoryService m_historyService;
		private readonly NotificationSoundService m_notificationSoundService;
		private readonly Jobs m_jobs;
		private readonly ILogger m_logger;
		private readonly SettingsService m_settingsService;
		/// <summary>
		/// Keyed by (ModuleId, RecordId), so a later item for the same record replaces the earlier
		/// one instead of adding a duplicate.
		/// </summary>
		private readonly ConcurrentDictionary<(int, long), EventItem> m_eventItemsDictionary;
		private readonly string m_cacheFilePath;
		/// <summary>
		/// While true, the next history batch is first run through ClearHistoryItems. A successful
		/// cache load sets it to false, so the update after a restore is not collapsed.
		/// </summary>
		private bool m_isFirstLoad;
		/// <summary>
		/// Stays null while the login or host is blank, and every cache read and write is skipped
		/// in that case.
		/// </summary>
		private EncryptedArrayStorage m_storage;
		private Task m_initializeTask;
		/// <summary>
		/// The highest tid seen among stored and received items, returned by GetLastEventTidAsync.
		/// </summary>
		private long m_lastTid;

		public EventsService(
			ApplicationTokens applicationTokens,
			CryptoService cryptoService,
			HistoryService historyService,
			NotificationSoundService notificationSoundService,
			Jobs jobs,
			ILogger<EventsService> logger,
			SettingsService settingsService)
		{
			m_applicationTokens = applicationTokens;
			m_cryptoService = cryptoService;
			m_historyService = historyService;
			m_notificationSoundService = notificationSoundService;
			m_jobs = jobs;
			m_logger = logger;
			m_settingsService = settingsService;
			m_isFirstLoad = true;
			m_eventItemsDictionary = new ConcurrentDictionary<(int, long), EventItem>();

			m_cacheFilePath = Path.Combine(DirectoryHelper.AppDataDirectory, "events.dat");
		}

		public event Action<EventItem[]> EventsReceived;

		public event Action NewWasReset;

		public void OnLogout()
		{
			// Unsubscribing here stops updates for the old session from reaching the cleared
			// dictionary.
			m_historyService.HistoryUpdated -= OnHistoryUpdated;
			m_isFirstLoad = true;
			m_lastTid = 0;
			m_eventItemsDictionary.Clear();
		}

		public void ProcessItemClick(EventItem eventItem)
		{
			if (!string.IsNullOrEmpty(eventItem?.Url))
			{
				string url = m_settingsService.AuthenticationSettings.GaltevanHost.Trim('/') + "/" + eventItem?.Url?.TrimStart('/');

				if (!url.StartsWith("http://") && !url.StartsWith("https://"))
					url = "https://" + url;

				// The browser task is handed to m_jobs rather than awaited, so this method returns
				// at once.
				m_jobs.Add("EventsService.OpenUrl", Browser.Default.OpenAsync(url, BrowserLaunchMode.External));
			}
		}

		public void ResetNew()
		{
			try
			{
				NewWasReset?.Invoke();
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, "Error while invoking NewWasReset: " + ex.Message);
			}
		}

		public IReadOnlyList<EventItem> GetEventItems()
		{
			// Returns a snapshot ordered by ascending tid, so later changes to the dictionary do
			// not affect the caller's list.
			return m_eventItemsDictionary.Values.OrderBy(t => t.Tid).ToArray();
		}

		public void Initialize()
		{
			// Only the task is stored; GetLastEventTidAsync awaits it, and a second call chains
			// onto the first through the check at the start of InitializeAsync.
			m_initializeTask = InitializeAsync();
		}

		public async Task<long> GetLastEventTidAsync()
		{
			try
			{
				// Before Initialize has run there is nothing to wait for, so 0 is returned.
				if (m_initializeTask == null)
					return 0;

				// A failed load is only logged, and whatever tid was reached before the failure is
				// still returned.
				await m_initializeTask.ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, "Error getting last event tid");
			}

			return m_lastTid;
		}

		private void OnHistoryUpdated(HistoryResult historyResult)
		{
			try
			{
				Stopwatch stopwatch = Stopwatch.StartNew();
				List<EventItem> newEventItems = [];
				IReadOnlyList<HistoryItem> historyItems = historyResult.History;

				if (m_isFirstLoad)
				{
					// On the first batch, repeated entries for a record collapse to one, and
					// records reset later in the same batch disappear before any item is built.
					historyItems = ClearHistoryItems(historyItems);
					m_isFirstLoad = false;
				}

				foreach (HistoryItem historyItem in historyItems)
				{
					// When the app is stopping, the method returns mid-batch without raising
					// events or saving.
					if (m_applicationTokens.Stopping.IsCancellationRequested)
						return;

					if (historyItem.ModuleId == Modules.TELEPHONY || historyItem.ModuleId == Modules.CHAT)
						continue;

					// Records whose id is not a number are skipped, since the dictionary key needs
					// a long.
					if (!long.TryParse(historyItem.RecordId, out long recordId))
						continue;

					// A reset still produces an item, flagged as deleted, so EventsReceived
					// subscribers can remove the record. The record also leaves the dictionary and
					// so drops out of the next save.
					if ((historyItem.Flags & EventFlags.Reset) == EventFlags.Reset)
					{
						EventItem eventItem = new()
						{
							RecordId = recordId,
							ModuleId = historyItem.ModuleId,
							IsDeleted = true,
						};

						newEventItems.Add(eventItem);
						m_eventItemsDictionary.TryRemove((eventItem.ModuleId, eventItem.RecordId), out _);

						if (eventItem.Tid > m_lastTid)
							m_lastTid = eventItem.Tid;

						m_logger.LogDebug("Event item removed: ModuleId={}, id={}, lastTid: {}, count={}",
							eventItem.ModuleId, eventItem.RecordId, m_lastTid, m_eventItemsDictionary.Count);
					}
					else if (!string.IsNullOrEmpty(historyItem.Data?.Title) && !string.IsNullOrEmpty(historyItem.Data?.Url))
					{
						EventItem eventItem = new()
						{
							RecordId = recordId,
							ModuleId = historyItem.ModuleId,
							Title = historyItem.Data.Title,
							Url = historyItem.Data.Url,
							IsFavorite = historyItem.Data.IsFavorite,
							IsTimeout = historyItem.Data.IsTimeLimit,
							IsClosed = GetIsClosed(historyItem.ModuleId, historyItem.Data?.Status, historyItem.Data?.Category ?? 0),
							IsUnimportant = GetIsUnimportant(historyItem.ModuleId, historyItem.Data?.Status, historyItem.Data?.Category ?? 0),
							Icon = GetEventIcon(historyItem.ModuleId),
							IsAuthor = historyItem.Data.IsAuthor,
							IsResponsible = historyItem.Data.IsResponsible,
							IsPriority = historyItem.Data.IsPriority,
							IsAssignPersonal = historyItem.Data.IsAssignPersonal,
							Status = historyItem.Data.Status,
							Tid = historyItem.Tid,
							Color = historyItem.Data.Mark,
							Date = historyItem.Date,
						};

						newEventItems.Add(eventItem);
						m_eventItemsDictionary[(eventItem.ModuleId, eventItem.RecordId)] = eventItem;

						if (eventItem.Tid > m_lastTid)
							m_lastTid = eventItem.Tid;
					}
				}

				stopwatch.Stop();
				m_logger.LogDebug("New event items initialized: {}, {}ms", newEventItems.Count, stopwatch.ElapsedMilliseconds);

				// Events, the sound and the save happen only when the batch changed something; a
				// batch of skipped items stays silent.
				if (newEventItems.Count > 0)
				{
					EventsReceived?.Invoke(newEventItems.ToArray());
					m_jobs.Add("EventsService.PlayEventAsync", m_notificationSoundService.PlayEventAsync());
					// The save runs after the dictionary is updated, so the newest state is
					// written.
					m_jobs.Add("EventsService.OnHistoryUpdated", SaveEventItemsToCacheAsync());
				}
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, "Error processing received history events: " + ex.Message);
			}
		}

		/// <summary>
		/// Module 4 maps to the task icon and 22 to the service desk icon in GetEventIcon. Both
		/// count status "1" or "2" as closed, while module 7, the email icon, uses the Closed
		/// category flag instead.
		/// </summary>
		private bool GetIsClosed(int module, string status, EmailCategory category)
		{
			switch (module)
			{
				case 4:

					if (status == "1" || status == "2")
						return true;

					break;

				case 7:

					if ((category & EmailCategory.Closed) == EmailCategory.Closed)
						return true;

					break;

				case 22:

					if (status == "1" || status == "2")
						return true;

					break;
			}

			return false;
		}

		/// <summary>
		/// Uses the same module split as GetIsClosed: status "4" for modules 4 and 22, and the
		/// Trash or Spam category flag for module 7.
		/// </summary>
		private bool GetIsUnimportant(int module, string status, EmailCategory category)
		{
			switch (module)
			{
				case 4:

					if (status == "4")
						return true;

					break;

				case 7:

					if ((category & EmailCategory.Trash) == EmailCategory.Trash ||
						(category & EmailCategory.Spam) == EmailCategory.Spam)
						return true;

					break;

				case 22:

					if (status == "4")
						return true;

					break;
			}

			return false;
		}

		private EventIcon GetEventIcon(int module)
		{
			switch (module)
			{
				case 8:
					return EventIcon.Forum;

				case 12:
					return EventIcon.Calendar;

				case 9:
					return EventIcon.Organization;

				case 10:
					return EventIcon.Contacts;

				case 6:
					return EventIcon.Document;

				case 7:
					return EventIcon.Email;

				case 4:
					return EventIcon.Task;

				case 22:
					return EventIcon.ServiceDesk;

				case 65535:
					return EventIcon.Administration;
			}

			// Modules not listed, including telephony and chat if they ever reached here, get the
			// Unknown icon.
			return EventIcon.Unknown;
		}

		/// <summary>
		/// Keeps the last usable item per record id and drops a record when its reset follows it. A
		/// reset for an unseen id falls into the else branch and is kept only when it has a title
		/// and URL. Ids are compared together with the module, so equal ids from different modules
		/// stay separate.
		/// </summary>
		private HistoryItem[] ClearHistoryItems(IEnumerable<HistoryItem> historyItems)
		{
			Dictionary<(int, long), HistoryItem> clearedHistoryItems = [];

			foreach (HistoryItem historyItem in historyItems)
			{
				if (!long.TryParse(historyItem.RecordId, out long recordId))
					continue;

				if ((historyItem.Flags & EventFlags.Reset) == EventFlags.Reset &&
					clearedHistoryItems.TryGetValue((historyItem.ModuleId, recordId), out _))
				{
					clearedHistoryItems.Remove((historyItem.ModuleId, recordId));
				}
				else if (!string.IsNullOrEmpty(historyItem.Data?.Title) && !string.IsNullOrEmpty(historyItem.Data?.Url))
				{
					clearedHistoryItems[(historyItem.ModuleId, recordId)] = historyItem;
				}
			}

			// Sorting by tid restores the history order that the dictionary lost.
			return clearedHistoryItems.Values.OrderBy(v => v.Tid).ToArray();
		}

		private byte[] GetUserHash()
		{
			try
			{
				string login = m_settingsService.AuthenticationSettings.Login;
				string host = m_settingsService.AuthenticationSettings.GaltevanHost;

				if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(host))
					return null;

				// Host and login together give the key, so the same login on another host produces
				// a different hash and a different storage key.
				string uniqueUserKey = host + " " + login;
				// The key is hashed as UTF-16 bytes; SHA-256 gives 32 bytes for any length of
				// login and host.
				return SHA256.HashData(Encoding.Unicode.GetBytes(uniqueUserKey));
			}
			catch (Exception ex)
			{
				m_logger.LogError(ex, "Failed to calculate user hash to open events cache");
				return null;
			}
		}

		private async Task InitializeAsync()
		{
			// This check runs before Initialize stores the new task, so it sees the previous load
			// and waits for it to finish first.
			if (m_initializeTask != null)
				await m_initializeTask.ConfigureAwait(false);

			try
			{
				InitializeStorage();

				if (m_storage != null)
				{
					IReadOnlyList<StorageEventItem> readResult = await m_storage.ReadAllAsync<StorageEventItem>(m_applicationTokens.Stopping)
						.ConfigureAwait(false);

					if (readResult != null)
					{
						// The age uses DateTime.Now, so the date is compared as local time.
						foreach (StorageEventItem item in readResult.Where(i => (DateTime.Now - i.Date).Days < ITEM_MAX_TERM_DAYS))
						{
							// When the stored icon name is not a known value, the parse fails and
							// icon keeps the enum's default value.
							Enum.TryParse(item.Icon, out EventIcon icon);

							EventItem eventItem = new()
							{
								ModuleId = item.ModuleId,
								RecordId = item.RecordId,
								Tid = item.Tid,
								IsDeleted = item.IsDeleted,
								IsFavorite = item.IsFavorite,
								IsTimeout = item.IsTimeout,
								IsClosed = item.IsClosed,
								IsUnimportant = item.IsUnimportant,
								IsPriority = item.IsPriority,
								IsAuthor = item.IsAuthor,
								IsResponsible = item.IsResponsible,
								IsAssignPersonal = item.IsAssignPersonal,
								Title = item.Title,
								Url = item.Url,
								Status = item.Status,
								Icon = icon,
								Color = item.Color,
								Date = item.Date,
							};

							// TryAdd keeps the first stored item when two share a key, unlike the
							// live updates, which overwrite.
							bool added = m_eventItemsDictionary.TryAdd((eventItem.ModuleId, eventItem.RecordId), eventItem);

							if (eventItem.Tid > m_lastTid)
								m_lastTid = eventItem.Tid;

							m_logger.LogDebug("Event item tried to add: added={}, ModuleId={}, id={}, lastTid={}, count={}",
								added, eventItem.ModuleId, eventItem.RecordId, m_lastTid, m_eventItemsDictionary.Count);
						}

						m_logger?.LogDebug("{0} event items were recovered from storage", m_eventItemsDictionary.Count);
						// Set only when the cache was read, so without a cache the first history
						// batch is still collapsed.
						m_isFirstLoad = false;
					}
				}

				// Removing before adding keeps a single subscription when initialization runs more
				// than once.
				m_historyService.HistoryUpdated -= OnHistoryUpdated;
				m_historyService.HistoryUpdated += OnHistoryUpdated;
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, "Failed to open events cache file");
			}
		}

		private async Task SaveEventItemsToCacheAsync()
		{
			try
			{
				if (m_storage == null)
					InitializeStorage();

				if (m_storage != null)
				{
					List<StorageEventItem> storageItems = new(m_eventItemsDictionary.Count);

					// Only the 100 items with the highest tid are written, while the dictionary
					// keeps all of them; for example, with 150 in memory the 50 with the lowest
					// tid are not saved.
					foreach (EventItem eventItem in m_eventItemsDictionary.Values.OrderByDescending(i => i.Tid).Take(ITEMS_SAVE_COUNT))
						storageItems.Add(new StorageEventItem()
						{
							ModuleId = eventItem.ModuleId,
							RecordId = eventItem.RecordId,
							Tid = eventItem.Tid,
							IsDeleted = eventItem.IsDeleted,
							IsFavorite = eventItem.IsFavorite,
							IsTimeout = eventItem.IsTimeout,
							IsClosed = eventItem.IsClosed,
							IsUnimportant = eventItem.IsUnimportant,
							IsPriority = eventItem.IsPriority,
							IsAuthor = eventItem.IsAuthor,
							IsResponsible = eventItem.IsResponsible,
							IsAssignPersonal = eventItem.IsAssignPersonal,
							Title = eventItem.Title,
							Url = eventItem.Url,
							Status = eventItem.Status,
							Icon = eventItem.Icon.ToString(),
							Color = eventItem.Color,
							Date = eventItem.Date,
						});

					await m_storage.UpdateAsync(storageItems, m_applicationTokens.Stopping)
						.ConfigureAwait(false);
				}
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, "Error saving event items");
			}
		}

		private void InitializeStorage()
		{
			byte[] userHash = GetUserHash();

			if (userHash != null)
				m_storage = new EncryptedArrayStorage(m_cacheFilePath, m_filePrefix, FILE_VERSION, STORAGE_NAME_TO_LOG, userHash, m_cryptoService, m_logger);
		}
	}
}
