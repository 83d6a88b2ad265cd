/*
 * Shows a journal of chats grouped by the local day of their last change, filtered by search text
 * and an optional calendar date, and fetched page by page from ChatService. Each change of filter
 * text or date replaces m_query with a new ChatListQuery, and every async step checks
 * IsCurrentQuery so that results started for an older query are dropped. LoadChatsAsync fetches up
 * to 50 chats older than query.To and stores them in the m_loadedChats cache, which is kept across
 * queries. It then rebuilds the visible groups through UpdateChatGroups, and a failed fetch is
 * retried after a rate-limit delay. ChatUpdated and ChatRemoved events queue chats for background
 * jobs that patch the visible groups. A one-slot semaphore and a lock on the collection's
 * SynchronizationRoot keep these group rebuilds from overlapping.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Filters;
using GalteVan.Communicator.Controls.Menu;
using GalteVan.Communicator.Controls.Models;
using GalteVan.Communicator.Controls.Primitives;
using GalteVan.Communicator.Controls.Primitives.RangeObservable;
using GalteVan.Communicator.Pages;

namespace GalteVan.Communicator.Controls.Chats
{
    public class ChatJournalViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Page size for each server request; a page shorter than this marks the query as fully
        /// loaded.
        /// </summary>
        private const int CHATS_COUNT_IN_REQUEST = 50;

        private readonly ApplicationTokens m_applicationTokens;
        private readonly ChatService m_chatService;
        private readonly Debouncer m_debouncer;
        private readonly ILogger m_logger;
        private readonly UserService m_userService;
        private readonly RateLimitService m_rateLimitService;
        private readonly Microsoft.Maui.Controls.Command<long> m_openChatCommand;
        /// <summary>
        /// Chats from ChatUpdated that wait for ProcessChatToUpdateQueueAsync; one run drains every
        /// chat queued so far.
        /// </summary>
        private readonly ConcurrentQueue<ChatInfo> m_chatToUpdateQueue;
        /// <summary>
        /// Replaced as a whole on each filter or date change and set to null by Dispose; readers
        /// copy it to a local first, so all their checks use one instance.
        /// </summary>
        private volatile ChatListQuery m_query;
        /// <summary>
        /// Every chat received so far, by id, whatever query fetched it; GetLoadedChats filters it
        /// locally to show matches before the server answers.
        /// </summary>
        private ConcurrentDictionary<long, ChatInfo> m_loadedChats;
        private bool m_isCalendarOpened;
        private bool m_isVisible;
        private ConcurrentQueue<ChatInfo> m_chatToRemoveQueue;
        private DateOnly? m_calendarDate;
        private NullablePoint m_calendarPosition;
        /// <summary>
        /// Count of one, so UpdateChatsInternalAsync, ProcessChatToUpdateQueueAsync and
        /// ProcessChatToRemoveQueueAsync rebuild ChatJournalGroups one at a time.
        /// </summary>
        private SemaphoreSlim m_chatJournalGroupsSemaphore;

        public event PropertyChangedEventHandler PropertyChanged;

        public RangeObservableCollection<ChatJournalGroupViewModel> ChatJournalGroups { get; }

        public ILoggerFactory LoggerFactory { get; }

        public Jobs Jobs { get; }

        public FilterPanelViewModel FilterPanelViewModel { get; }

        public ICommand LoadDataCommand { get; }

        public bool IsCalendarOpened
        {
            get => m_isCalendarOpened;
            set
            {
                if (m_isCalendarOpened != value)
                {
                    m_isCalendarOpened = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCalendarOpened)));
                }
            }
        }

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

        public DateOnly? CalendarDate
        {
            get => m_calendarDate;
            // Set only by OnOpenCalendarCommand and OnDateSelectedCommand.
            private set
            {
                if (m_calendarDate != value)
                {
                    m_calendarDate = value;
                    m_logger.LogDebug($"Calendar date set in chat jounrnal: {m_calendarDate}");
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CalendarDate)));
                }
            }
        }

        public ICommand BackgroundClickedCommand { get; }

        public Microsoft.Maui.Controls.Command<Communicator.Behaviors.ClickWithPositionArgument> OpenCalendarCommand { get; }

        public ChatJournalContextMenuViewModel ContextMenuViewModel { get; }

        public Microsoft.Maui.Controls.Command<DateOnly> DateSelectedCommand { get; }

        public NullablePoint CalendarPosition
        {
            get => m_calendarPosition;
            set
            {
                if (m_calendarPosition != value)
                {
                    m_calendarPosition = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CalendarPosition)));
                }
            }
        }

        public ChatJournalViewModel(ApplicationTokens applicationTokens, ChatService chatService, CallsService callsService, UserService userService, Jobs jobs,
            PageNavigator pageNavigator, RateLimitService rateLimitService, ILoggerFactory loggerFactory, ILogger<ChatJournalViewModel> logger,
            ChatJournalContextMenuViewModel contextMenuViewModel)
        {
            m_applicationTokens = applicationTokens;
            m_chatService = chatService;
            m_userService = userService;
            Jobs = jobs;
            m_logger = logger;
            ContextMenuViewModel = contextMenuViewModel;
            // Filter text reaches OnFilterTextChangingFinished through this debouncer, while
            // OnFilterTextChanged replaces the query at once.
            m_debouncer = new Debouncer(OnFilterTextChangingFinished, logger, 200);
            ChatJournalGroups = new RangeObservableCollection<ChatJournalGroupViewModel>();
            m_loadedChats = new ConcurrentDictionary<long, ChatInfo>();
            m_chatToRemoveQueue = new ConcurrentQueue<ChatInfo>();
            m_chatJournalGroupsSemaphore = new SemaphoreSlim(1);
            m_rateLimitService = rateLimitService;
            m_rateLimitService.LogMessage = "chat service";
            m_chatToUpdateQueue = new ConcurrentQueue<ChatInfo>();

            m_openChatCommand = new Microsoft.Maui.Controls.Command<long>(OnOpenChatCommand);
            FilterPanelViewModel = new FilterPanelViewModel(callsService, new CommonMenuViewModel(pageNavigator), Jobs, m_logger)
            {
                Placeholder = "Search chat list",
                OnTextChanged = OnFilterTextChanged
            };
            // CalendarDate is still null here, so the first query has no date and its To starts at
            // the current UTC time.
            m_query = new ChatListQuery(FilterPanelViewModel.Text, CalendarDate);
            LoadDataCommand = new Microsoft.Maui.Controls.Command(OnLoadDataCommand);
            BackgroundClickedCommand = new Microsoft.Maui.Controls.Command(OnBackgroundClickedCommand);
            OpenCalendarCommand = new Microsoft.Maui.Controls.Command<Communicator.Behaviors.ClickWithPositionArgument>(OnOpenCalendarCommand);
            DateSelectedCommand = new Microsoft.Maui.Controls.Command<DateOnly>(OnDateSelectedCommand);
            LoggerFactory = loggerFactory;

            // Both handlers are removed again in Dispose.
            m_chatService.ChatUpdated += OnChatUpdated;
            m_chatService.ChatRemoved += OnChatRemoved;
        }

        /// <summary>
        /// Starts the first page load; the query built in the constructor still has NeedsRefresh
        /// set, so cached matches are shown first.
        /// </summary>
        public void Initialize()
        {
            Jobs.Add(nameof(ChatJournalViewModel) + "." + nameof(Initialize),
                UpdateChatsAsync());
        }

        public void Dispose()
        {
            // With a null query IsCurrentQuery fails for every pending load and queue job, and
            // date or text changes return early.
            m_query = null;
            m_debouncer.Dispose();
            m_chatService.ChatUpdated -= OnChatUpdated;
            m_chatService.ChatRemoved -= OnChatRemoved;
        }

        /// <summary>
        /// Paging for LoadDataCommand: it loads the next page only after the current query's first
        /// page has arrived and more may exist; otherwise it completes at once.
        /// </summary>
        private Task LoadAdditionalDataAsync()
        {
            var query = m_query;
            return query is { NeedsRefresh: false, IsAllLoaded: false }
                ? LoadChatsAsync(query)
                : Task.CompletedTask;
        }

        private Task UpdateChatsAsync()
        {
            return LoadChatsAsync(m_query);
        }

        private async Task LoadChatsAsync(ChatListQuery query)
        {
            // The CompareExchange sets IsLoading from 0 to 1, so only one load runs per query; a
            // second call returns at once instead of waiting.
            if (!IsCurrentQuery(query) || query.IsAllLoaded || Interlocked.CompareExchange(ref query.IsLoading, 1, 0) != 0)
            {
                return;
            }

            bool retry = false;
            // Upper bound of this page, kept so the retry check below can tell whether another
            // load has moved query.To in the meantime.
            var toDateTime = query.To;

            try
            {
                // On a query's first load, cached chats that match are shown at once, replacing
                // the groups, before the server answers.
                if (query.NeedsRefresh)
                {
                    await UpdateChatsInternalAsync(GetLoadedChats(query.Text, query.Date).AsReadOnly(), query).ConfigureAwait(false);
                }

                if (!IsCurrentQuery(query))
                {
                    return;
                }

                var chats = await m_chatService.GetChatListAsync(DateTime.MinValue, toDateTime, CHATS_COUNT_IN_REQUEST, query.Text).ConfigureAwait(false);

                if (!IsCurrentQuery(query))
                {
                    return;
                }

                // A null list counts as a failure and leads to a delayed retry.
                if (chats == null)
                {
                    retry = true;
                }
                else
                {
                    // The first server page is passed with append false, so it replaces the cached
                    // preview; later pages keep what is already visible and add to it.
                    await UpdateChatsInternalAsync(chats, query, append: !query.NeedsRefresh).ConfigureAwait(false);

                    if (!IsCurrentQuery(query))
                    {
                        return;
                    }

                    if (chats.Count > 0)
                    {
                        // The next page asks for chats up to the oldest change time in this page;
                        // chats seen twice across pages are merged by DistinctBy in
                        // UpdateChatGroups.
                        query.To = chats.Min(c => c.LastTimeModified);
                    }

                    // For example, a page of 37 chats ends paging; a full page of 50 leads to one
                    // more request, and an empty answer to that one ends paging too.
                    query.IsAllLoaded = chats.Count < CHATS_COUNT_IN_REQUEST;
                    query.NeedsRefresh = false;
                    // Clears the failure count that LoadChatsWithDelayAsync raises before each
                    // retry.
                    m_rateLimitService.ResetFailCount();
                }
            }
            catch (OperationCanceledException) when (m_applicationTokens.Stopping.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                retry = true;
                m_logger.LogError(exception, "Failed to load chat journal for filter='{0}', date='{1}'", query.Text, query.Date);
            }
            finally
            {
                // Runs on every exit, including the early returns, so a query is never left marked
                // as loading.
                Volatile.Write(ref query.IsLoading, 0);
            }

            // Retries only while the query is current, no other load has moved its bound and more
            // chats may remain.
            if (retry && IsCurrentQuery(query) && query.To == toDateTime && !query.IsAllLoaded)
            {
                Jobs.Add(nameof(ChatJournalViewModel) + "." + nameof(LoadChatsWithDelayAsync),
                    LoadChatsWithDelayAsync(query, toDateTime));
            }
        }

        /// <summary>
        /// Raises the failure count, waits as the rate-limit service decides, then checks again
        /// because the query may have changed during the wait.
        /// </summary>
        private async Task LoadChatsWithDelayAsync(ChatListQuery query, DateTime toDateTime)
        {
            try
            {
                m_rateLimitService.IncrementFailCount();
                await m_rateLimitService.DelayIfRequired(m_applicationTokens.Stopping).ConfigureAwait(false);
                if (IsCurrentQuery(query) && query.To == toDateTime)
                {
                    await LoadChatsAsync(query).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (m_applicationTokens.Stopping.IsCancellationRequested) { }
            catch (Exception exception)
            {
                m_logger.LogError(exception, "Failed to retry loading chat journal");
            }
        }

        /// <summary>
        /// True only for the same instance as m_query while the application is not stopping and the
        /// filter panel still shows the query's text; a null m_query fails for every query.
        /// </summary>
        private bool IsCurrentQuery(ChatListQuery query) =>
            query != null && ReferenceEquals(query, m_query) && !m_applicationTokens.Stopping.IsCancellationRequested && query.Text == FilterPanelViewModel.Text;

        /// <summary>
        /// Filters the cache locally. A date keeps chats whose last change falls on or before that
        /// local day. Text keeps chats whose author or any assignee is a matching active user other
        /// than the current one, or public chats with a nonzero ClientId whose client name contains
        /// the text.
        /// </summary>
        private ChatInfo[] GetLoadedChats(string filterText, DateOnly? calendarDate)
        {
            IEnumerable<ChatInfo> chats = m_loadedChats.Values.AsEnumerable();

            if (calendarDate.HasValue)
            {
                chats = chats.Where(c => DateOnly.FromDateTime(c.LastTimeModified.ToLocalTime()) <= calendarDate.Value);
            }

            if (!string.IsNullOrEmpty(filterText))
            {
                var words = GetSearchWords(filterText);
                var userIds = new HashSet<long>(m_userService.GetUsers()
                    .Where(u => u.Id != m_userService.CurrentUserId && u.Status && MatchesSearchWords(u, words))
                    .Select(u => u.Id));

                chats = chats.Where(c =>
                    userIds.Contains(c.AuthorId)
                    || c.AssignedIds.Any(userIds.Contains)
                    || (c.PublicUserInfo is { ClientId: not 0 } && ContainsSearchWord(c.PublicUserInfo.ClientName, filterText)));
            }

            return chats.ToArray();
        }

        // A space or a tab separates words; at most two words of at most 63 characters each are taken.
        private static string[] GetSearchWords(string text)
        {
            var words = new List<string>(2);

            int index = 0;
            while (words.Count < 2)
            {
                while (index < text.Length && (text[index] == ' ' || text[index] == '\t'))
                {
                    index++;
                }

                int start = index;
                // The 63-character cap splits a longer run: a run of 70 letters gives a first word
                // of 63 characters and a second word of the remaining 7.
                while (index < text.Length && text[index] != ' ' && text[index] != '\t' && index - start < 63)
                {
                    index++;
                }

                // Text that is empty or only spaces and tabs gives no words.
                if (index == start)
                {
                    break;
                }

                words.Add(text.Substring(start, index - start));
            }

            return words.ToArray();
        }

        // Users of other types match when every search word appears in the name. A user of type User with two search words
        // matches only when, at every space of the name, the words are found one on each side.
        private static bool MatchesSearchWords(User user, string[] words)
        {
            // Without words no user matches, so only the client-name test of GetLoadedChats can
            // still select chats.
            if (words.Length == 0)
            {
                return false;
            }

            if (user.Type != UserType.User)
            {
                return words.All(word => ContainsSearchWord(user.Name, word));
            }

            if (words.Length == 1)
            {
                return ContainsSearchWord(user.Name, words[0]);
            }

            // With two words, every space in the name splits it into two parts. For "Ann Marie
            // Lee" with words "ann" and "lee", both splits have one word on each side, so it
            // matches; with "marie" and "lee", the first split gives "Ann" and "Marie Lee", so it
            // fails.
            int i = user.Name?.IndexOf(' ') ?? -1;
            if (i < 0)
            {
                return false;
            }

            while (i >= 0)
            {
                string firstPart = user.Name[..i];
                string secondPart = user.Name[(i + 1)..];
                if (!(ContainsSearchWord(firstPart, words[0]) && ContainsSearchWord(secondPart, words[1])
                    || ContainsSearchWord(firstPart, words[1]) && ContainsSearchWord(secondPart, words[0])))
                {
                    return false;
                }

                i = user.Name.IndexOf(' ', i + 1);
            }

            return true;
        }

        /// <summary>
        /// Ordinal and case-insensitive; a null text never matches.
        /// </summary>
        private static bool ContainsSearchWord(string text, string word) =>
            text?.Contains(word, StringComparison.OrdinalIgnoreCase) == true;

        private async Task ProcessChatToUpdateQueueAsync()
        {
            // User data must be ready before matching, since GetLoadedChats reads the user list.
            await m_userService.InitializeAsync().ConfigureAwait(false);
            await m_chatJournalGroupsSemaphore.WaitAsync().ConfigureAwait(false);

            try
            {
                var query = m_query;
                // When the query is not current, queued chats stay in the queue for a later run.
                if (!IsCurrentQuery(query) || m_chatToUpdateQueue.IsEmpty)
                {
                    return;
                }

                var localMatchIds = GetLoadedChats(query.Text, query.Date).Select(c => c.Id).ToHashSet();
                var visibleIds = ChatJournalGroups.SelectMany(g => g).Select(c => c.ChatId).ToHashSet();

                // A chat that matches now becomes visible, and one that matched at the last
                // rebuild but no longer does is hidden. Any other chat keeps its visibility, so a
                // chat that only the server search returned stays shown.
                while (m_chatToUpdateQueue.TryDequeue(out var chat))
                {
                    if (localMatchIds.Contains(chat.Id))
                    {
                        visibleIds.Add(chat.Id);
                    }
                    else if (query.LocalMatchIds.Contains(chat.Id))
                    {
                        visibleIds.Remove(chat.Id);
                    }
                }

                // The date is checked again because an update can move a chat's last change past
                // the selected day.
                UpdateChatGroups(m_loadedChats.Values
                    .Where(c => visibleIds.Contains(c.Id) && (!query.Date.HasValue || DateOnly.FromDateTime(c.LastTimeModified.ToLocalTime()) <= query.Date.Value)), query);
            }
            catch (Exception exception)
            {
                m_logger.LogError(exception, "Failed to update chats in chat journal");
            }
            finally
            {
                m_chatJournalGroupsSemaphore.Release();
            }
        }

        /// <summary>
        /// Rebuilds the visible groups without the queued removed chats. Filtering by removedIds
        /// also keeps a chat out if an update put it back in the cache before this run.
        /// </summary>
        private async Task ProcessChatToRemoveQueueAsync()
        {
            await m_chatJournalGroupsSemaphore.WaitAsync().ConfigureAwait(false);

            try
            {
                if (m_query == null || m_chatToRemoveQueue.IsEmpty)
                {
                    return;
                }

                HashSet<long> removedIds = new();

                while (m_chatToRemoveQueue.TryDequeue(out var chat))
                {
                    removedIds.Add(chat.Id);
                }

                var visibleIds = ChatJournalGroups.SelectMany(g => g).Select(c => c.ChatId).ToHashSet();
                UpdateChatGroups(m_loadedChats.Values
                    .Where(c => visibleIds.Contains(c.Id) && !removedIds.Contains(c.Id)), m_query);
            }
            catch (Exception exception)
            {
                m_logger.LogError(exception, "Failed to remove chats from chat journal");
            }
            finally
            {
                m_chatJournalGroupsSemaphore.Release();
            }
        }

        /// <summary>
        /// Stores the chats in the cache, then rebuilds the groups from them alone, or from them
        /// plus the chats already visible when append is true.
        /// </summary>
        private async Task UpdateChatsInternalAsync(IReadOnlyList<ChatInfo> chats, ChatListQuery query, bool append = false)
        {
            await m_chatJournalGroupsSemaphore.WaitAsync().ConfigureAwait(false);

            try
            {
                if (!IsCurrentQuery(query))
                {
                    return;
                }

                foreach (var chat in chats)
                {
                    m_loadedChats[chat.Id] = chat;
                }

                var visibleIds = append
                    ? ChatJournalGroups.SelectMany(g => g).Select(c => c.ChatId).ToHashSet()
                    : new HashSet<long>();
                UpdateChatGroups(m_loadedChats.Values.Where(c => visibleIds.Contains(c.Id)).Concat(chats), query);
            }
            finally
            {
                m_chatJournalGroupsSemaphore.Release();
            }
        }

        /// <summary>
        /// Rebuilds the groups newest first, with ties broken by descending id, and groups them by
        /// local day. Item view models are reused by ChatId, so existing items are updated in
        /// place. The whole rebuild runs under the collection's lock and stops if the query has
        /// become stale.
        /// </summary>
        private void UpdateChatGroups(IEnumerable<ChatInfo> chats, ChatListQuery query)
        {
            Dictionary<long, ChatJournalItemViewModel> existingItems;

            lock (ChatJournalGroups.SynchronizationRoot)
            {
                if (!IsCurrentQuery(query))
                {
                    return;
                }

                // ToDictionary throws when two visible items share a ChatId, which fails the whole
                // rebuild; DistinctBy below puts each chat into at most one new group.
                existingItems = ChatJournalGroups.SelectMany(g => g)
                    .ToDictionary(c => c.ChatId);

                var journalGroups = chats
                    .DistinctBy(c => c.Id)
                    .OrderByDescending(c => c.LastTimeModified)
                    .ThenByDescending(c => c.Id)
                    .GroupBy(c => DateOnly.FromDateTime(c.LastTimeModified.ToLocalTime()))
                    .Select(g => new ChatJournalGroupViewModel(
                        g.Key,
                        g
                            .Select(chat =>
                            {
                                if (existingItems.TryGetValue(chat.Id, out var existing))
                                {
                                    UpdateChatViewModel(existing, chat);
                                    return existing;
                                }

                                return ToChatJournalItemViewModel(chat);
                            })
                            .ToArray(),
                        ChatJournalGroups.SynchronizationRoot,
                        OpenCalendarCommand))
                    .ToArray();

                // Groups are matched by Date first, and then each group's items are matched by
                // ChatId in the loop below.
                ChatJournalGroups.Update(journalGroups, g => g.Date);

                foreach (var group in journalGroups)
                {
                    ChatJournalGroups.First(g => g.Date == group.Date).Update(group, c => c.ChatId);
                }

                // Records which cached chats match now; ProcessChatToUpdateQueueAsync uses this
                // set to hide chats that have stopped matching.
                query.LocalMatchIds = GetLoadedChats(query.Text, query.Date).Select(c => c.Id).ToHashSet();
            }
        }

        private void OnBackgroundClickedCommand()
        {
            IsCalendarOpened = false;
        }

        private void OnOpenCalendarCommand(Communicator.Behaviors.ClickWithPositionArgument clickArgument)
        {
            // Only clicks whose parameter is a date open the calendar.
            if (clickArgument.Parameter is not DateOnly date)
            {
                return;
            }

            // Opens only for the date already selected or for the first (newest) group's date; the
            // popup is placed just below the clicked header, with no X position given.
            if (CalendarDate == date || date == ChatJournalGroups.FirstOrDefault()?.Date)
            {
                CalendarDate = date;
                CalendarPosition = new NullablePoint(null, clickArgument.AbsolutePosition.Y + clickArgument.Height);
                IsCalendarOpened = true;
            }
        }

        /// <summary>
        /// A chosen date starts a new query with the current text, so work still pending for the
        /// old query is dropped and the list reloads up to that day.
        /// </summary>
        private void OnDateSelectedCommand(DateOnly date)
        {
            if (m_query == null)
            {
                return;
            }

            CalendarDate = date;
            m_query = new ChatListQuery(FilterPanelViewModel.Text, date);
            Jobs.Add(nameof(ChatJournalViewModel) + "." + nameof(OnDateSelectedCommand),
                UpdateChatsAsync());
            IsCalendarOpened = false;
        }

        private void OnLoadDataCommand()
        {
            Jobs.Add(nameof(ChatJournalViewModel) + "." + nameof(LoadAdditionalDataAsync),
                LoadAdditionalDataAsync());
        }

        private void OnOpenChatCommand(long chatId)
        {
            Jobs.Add("OpenChatAsync",
                m_chatService.OpenChatAsync(chatId, openedByUser: true));
        }

        private ChatJournalItemViewModel ToChatJournalItemViewModel(ChatInfo chatInfo)
        {
            // New item for a chat that was not yet visible; the chat is active unless closed and
            // waiting when its status is Waiting.
            var result = new ChatJournalItemViewModel(OpenContextMenu, m_logger)
            {
                ChatId = chatInfo.Id,
                AuthorId = chatInfo.AuthorId,
                OpenChatCommand = m_openChatCommand,
                ParticipantIds = chatInfo.ParticipantIds,
                IsPublic = chatInfo.IsPublic
            };

            var (title, subtitle, secondLineText) = GetTitles(chatInfo);
            result.Update(title, subtitle, secondLineText, isActive: !chatInfo.IsClosed,
                isWaiting: chatInfo.Status == ChatStatus.Waiting, sortDate: chatInfo.LastTimeModified);
            return result;
        }

        /// <summary>
        /// Keeps the existing item; only the participants and the values given to Update are
        /// refreshed, while AuthorId and IsPublic stay as first set.
        /// </summary>
        private void UpdateChatViewModel(ChatJournalItemViewModel existingChat, ChatInfo chatInfo)
        {
            var (title, subtitle, secondLineText) = GetTitles(chatInfo);
            existingChat.ParticipantIds = chatInfo.ParticipantIds;
            existingChat.Update(title, subtitle, secondLineText, isActive: !chatInfo.IsClosed,
                isWaiting: chatInfo.Status == ChatStatus.Waiting, sortDate: chatInfo.LastTimeModified);
        }

        private void OpenContextMenu(ChatJournalItemViewModel chatJournalItemViewModel, Microsoft.Maui.Graphics.Point? point)
        {
            // The menu is adapted to the item before it opens, so its actions apply to that chat.
            ContextMenuViewModel.AdaptForChat(chatJournalItemViewModel);
            ContextMenuViewModel.OpenMenu(point);
        }

        /// <summary>
        /// The query is replaced at once, so loads for the old text stop at their next check; the
        /// server request waits for the debouncer.
        /// </summary>
        private void OnFilterTextChanged(string text)
        {
            if (m_query == null)
            {
                return;
            }

            m_query = new ChatListQuery(text, m_query.Date);
            m_debouncer.SetValue(text);
        }

        private void OnFilterTextChangingFinished(string text)
        {
            var query = m_query;
            // Loads only if the current query still has this text and has not yet had a successful
            // first page.
            if (query is { NeedsRefresh: true } && query.Text == text)
            {
                Jobs.Add(nameof(ChatJournalViewModel) + "." + nameof(OnFilterTextChangingFinished),
                    LoadChatsAsync(query));
            }
        }

        /// <summary>
        /// The cache is updated at once, and the queue is processed on the thread pool; each event
        /// starts a job, and a job that finds the queue already drained returns.
        /// </summary>
        private void OnChatUpdated(ChatInfo chat)
        {
            m_loadedChats[chat.Id] = chat;
            m_chatToUpdateQueue.Enqueue(chat);
            Jobs.Add(nameof(ChatJournalViewModel) + "." + nameof(ProcessChatToUpdateQueueAsync),
                Task.Run(ProcessChatToUpdateQueueAsync));
        }

        private void OnChatRemoved(ChatInfo chat)
        {
            // Chats not in the cache were never shown, so their removal is ignored.
            if (m_loadedChats.TryRemove(chat.Id, out _))
            {
                m_chatToRemoveQueue.Enqueue(chat);
                Jobs.Add(nameof(ChatJournalViewModel) + "." + nameof(ProcessChatToRemoveQueueAsync),
                    Task.Run(ProcessChatToRemoveQueueAsync));
            }
        }

        private sealed class ChatListQuery
        {
            public ChatListQuery(string text, DateOnly? date)
            {
                Text = text;
                Date = date;
                // With a date, the bound is the end of that local day (23:59:59.999999) converted
                // to UTC; without one, it is the current UTC time.
                To = date?.ToDateTime(new TimeOnly(23, 59, 59, 999, 999), DateTimeKind.Local).ToUniversalTime() ?? DateTime.UtcNow;
            }

            public string Text { get; }
            public DateOnly? Date { get; }
            public DateTime To { get; set; }

            /// <summary>
            /// Stays true until the first server page for this query succeeds.
            /// </summary>
            public volatile bool NeedsRefresh = true;
            public volatile bool IsAllLoaded;
            /// <summary>
            /// An int so that Interlocked can switch it; 1 while a load runs, 0 otherwise.
            /// </summary>
            public int IsLoading;
            /// <summary>
            /// Ids of cached chats that matched at the last group rebuild.
            /// </summary>
            public HashSet<long> LocalMatchIds = new();
        }

        private (string, string, string) GetTitles(ChatInfo chatInfo)
        {
            // The "[No topic]" placeholder counts as no topic, so no second line is shown.
            var topic = string.IsNullOrEmpty(chatInfo.Topic) || chatInfo.Topic == "[No topic]" ? null : chatInfo.Topic;

            // Public chat: the client, contact or company name is the title and the author the subtitle;
            // without any of them the author is the title.
            if (chatInfo.IsPublic)
            {
                string subtitle = chatInfo.AuthorName;
                string title = null;
                if (!string.IsNullOrEmpty(chatInfo.PublicUserInfo?.ClientName))
                {
                    title = chatInfo.PublicUserInfo.ClientName;
                }
                else if (!string.IsNullOrEmpty(chatInfo.PublicUserInfo?.ContactName))
                {
                    title = chatInfo.PublicUserInfo.ContactName;
                }
                else if (!string.IsNullOrEmpty(chatInfo.PublicUserInfo?.Company))
                {
                    title = chatInfo.PublicUserInfo.Company;
                }
                else
                {
                    title = subtitle;
                    subtitle = null;
                }

                return (title, subtitle, topic);
            }

            // Non-public chats take their title from the participant string, with no subtitle.
            return (m_chatService.GetParticipantString(chatInfo), null, topic);
        }
    }
}
