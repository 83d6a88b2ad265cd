/*
 * Supplies the quick-reply phrases for the current public chat. Initialize fetches phrase groups
 * over HTTP and parses each phrase into parts, caching them by group id. It then renders the
 * phrases for the chat, filling placeholders from the current user and the chat, and caches the
 * strings by chat id. The rendered strings are copied into Phrases on the main thread. Closing a
 * public chat evicts its rendered phrases. A private stub instance skips all of this and only
 * offers an empty Phrases collection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.BusinessLogic.NetworkClients;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Models;

namespace GalteVan.Communicator.Controls.Chats
{
	public class FastPhrasesViewModel : INotifyPropertyChanged, IDisposable
	{
		private readonly ApplicationTokens m_applicationTokens;
		private readonly ChatService m_chatService;
		private readonly FastPhrasesService m_fastPhrasesService;
		private readonly Microsoft.Extensions.Logging.ILogger m_logger;
		private readonly GalteVanHttpClient m_galteVanHttpClient;
		private readonly UserService m_userService;
		/// <summary>
		/// Parsed phrases per group, filled only by Initialize. An entry is never replaced once
		/// added.
		/// </summary>
		private readonly ConcurrentDictionary<long, IEnumerable<IEnumerable<FastPhrasePart>>> m_groupIdToPhrasePartListsMap;
		/// <summary>
		/// Rendered phrases per chat. This is what UpdateOnMainThread shows, and OnChatUpdated
		/// removes entries from it.
		/// </summary>
		private readonly ConcurrentDictionary<long, IReadOnlyList<string>> m_chatIdToPhrasesMap;
		private readonly bool m_isStub;

		private bool m_isOpened;
		private NullablePoint m_fastPhrasesPosition;
		private ChatInfo? m_chatInfo;

		/// <summary>
		/// Set after a fetch for group 0 succeeds. From then on, group-0 chats can render from the
		/// cache before the request returns.
		/// </summary>
		private bool m_isAllLoaded;

		public FastPhrasesViewModel(
			ApplicationTokens applicationTokens,
			ChatService chatService,
			FastPhrasesService fastPhrasesService,
			Microsoft.Extensions.Logging.ILogger<FastPhrasesViewModel> logger,
			GalteVanHttpClient galteVanHttpClient,
			UserService userService)
		{
			m_applicationTokens = applicationTokens;
			m_chatService = chatService;
			m_fastPhrasesService = fastPhrasesService;
			m_logger = logger;
			m_galteVanHttpClient = galteVanHttpClient;
			m_userService = userService;
			m_groupIdToPhrasePartListsMap = new ConcurrentDictionary<long, IEnumerable<IEnumerable<FastPhrasePart>>>();
			m_chatIdToPhrasesMap = new ConcurrentDictionary<long, IReadOnlyList<string>>();
			Phrases = new ObservableCollection<FastPhrasesItemViewModel>();

			m_chatService.ChatUpdated += OnChatUpdated;
		}

		/// <summary>
		/// A stub leaves all services null. Initialize and Dispose return early for it, so nothing
		/// touches them.
		/// </summary>
		private FastPhrasesViewModel()
		{
			Phrases = new ObservableCollection<FastPhrasesItemViewModel>();
			m_isStub = true;
		}

		public bool IsOpened
		{
			get => m_isOpened;
			set
			{
				if (m_isOpened != value)
				{
					m_isOpened = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOpened)));
				}
			}
		}

		public NullablePoint FastPhrasesPosition
		{
			get => m_fastPhrasesPosition;
			set
			{
				if (m_fastPhrasesPosition != value)
				{
					m_fastPhrasesPosition = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FastPhrasesPosition)));
				}
			}
		}

		public Microsoft.Maui.Controls.Command<string> ClickPhraseCommand { get; set; }
		public ObservableCollection<FastPhrasesItemViewModel> Phrases { get; }

		public event PropertyChangedEventHandler? PropertyChanged;

		public static FastPhrasesViewModel CreateStub()
		{
			return new FastPhrasesViewModel();
		}

		public async Task Initialize(ChatInfo? chatInfo)
		{
			if (m_isStub)
				return;

			try
			{
				// Null chats, private chats and a repeat call with the same chat object are
				// ignored.
				if (chatInfo == null || m_chatInfo == chatInfo || !chatInfo.IsPublic)
					return;
				m_chatInfo = chatInfo;

				// Cached phrases are shown at once. The request below still runs, to add groups
				// that are not cached yet.
				if (m_groupIdToPhrasePartListsMap.ContainsKey(m_chatInfo.GroupId) || (m_isAllLoaded && m_chatInfo.GroupId == 0))
				{
					InitializeChatPhrases();
				}

				ActionResult<PhraseGroup[]> result = await m_galteVanHttpClient.GetFastPhrasesAsync(m_chatInfo.GroupId, m_applicationTokens.Stopping).ConfigureAwait(false);
				if (result.IsSuccess)
				{
					foreach (PhraseGroup phraseGroup in result.Result)
					{
						List<List<FastPhrasePart>> phraseParts = phraseGroup.Phrases.Select(p => m_fastPhrasesService.Parse(p)).ToList();
						// TryAdd keeps an existing entry, so a refetch never changes the parts
						// already stored for a group.
						m_groupIdToPhrasePartListsMap.TryAdd(phraseGroup.GroupId, phraseParts);
					}

					if (chatInfo.GroupId == 0)
					{
						m_isAllLoaded = true;
					}

					// m_chatInfo may have been replaced by a later call during the await.
					// Rendering only happens if the fetched chat is still the current one.
					if (m_chatInfo.Id == chatInfo.Id)
					{
						InitializeChatPhrases();
					}
				}
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"Error initializing chat in fast phrases view model");
			}
		}

		public void Dispose()
		{
			if (m_isStub)
				return;

			m_chatService.ChatUpdated -= OnChatUpdated;
		}

		private void InitializeChatPhrases()
		{
			long chatId = m_chatInfo.Id;

			// Rendering happens once per chat. A cached list, even an empty one, is reused until
			// OnChatUpdated removes it.
			if (!m_chatIdToPhrasesMap.ContainsKey(chatId))
			{
				List<string> phraseRenders = new List<string>();
				IEnumerable<IEnumerable<FastPhrasePart>>? phraseParts = null;
				if (m_chatInfo.GroupId == 0)
				{
					// GroupId 0 combines the phrases of every cached group, in the dictionary's
					// enumeration order.
					phraseParts = m_groupIdToPhrasePartListsMap.SelectMany(p => p.Value);
				}
				else
				{
					m_groupIdToPhrasePartListsMap.TryGetValue(m_chatInfo.GroupId, out phraseParts);
				}
				if (phraseParts != null)
				{
					foreach (IEnumerable<FastPhrasePart> phrasePartsList in phraseParts)
					{
						string render = m_fastPhrasesService.Render(phrasePartsList, GetPlaceholderValue);
						phraseRenders.Add(render);
					}
				}
				m_chatIdToPhrasesMap.TryAdd(chatId, phraseRenders);
			}

			// Initialize continues after ConfigureAwait(false) and may not be on the UI thread.
			// Phrases is bound to the view, so it is rebuilt on the main thread.
			MainThread.BeginInvokeOnMainThread(UpdateOnMainThread);
		}

		private void UpdateOnMainThread()
		{
			try
			{
				// m_chatInfo is read when this runs, not when it was queued, so the chat current
				// at that moment is the one shown.
				if (m_chatIdToPhrasesMap.TryGetValue(m_chatInfo.Id, out IReadOnlyList<string>? render))
				{
					Phrases.Clear();
					foreach (string phrase in render)
					{
						Phrases.Add(new FastPhrasesItemViewModel(phrase, ClickPhraseCommand));
					}
				}
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"Error updating in fast phrases view model");
			}
		}

		private string? GetPlaceholderValue(string placeholder)
		{
			try
			{
				// Unrecognised placeholders give null. If a lookup throws, for example when the
				// chat has no public user info, the error is logged and null is returned.
				return placeholder switch
				{
					"#fullname#" => m_userService.GetCurrentUser().Name,
					"#company#" => "QuasaVo Ltd.",
					"#department#" => m_userService.GetCurrentUser().DepartmentName,
					"#replyname#" => m_chatInfo.AuthorName,
					"#replycompany#" => m_chatInfo.PublicUserInfo.Company,
					"#replyemail#" => m_chatInfo.PublicUserInfo.Email,
					_ => null
				};
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"Error getting value for placeholder '{placeholder}' in fast phrases view model");
			}
			return null;
		}

		private void OnChatUpdated(ChatInfo chatInfo)
		{
			// Only closed public chats lose their cached rendering. The next InitializeChatPhrases
			// call for that chat renders it again.
			if (chatInfo.IsPublic && chatInfo.IsClosed)
			{
				m_chatIdToPhrasesMap.TryRemove(chatInfo.Id, out _);
			}
		}
	}
}
