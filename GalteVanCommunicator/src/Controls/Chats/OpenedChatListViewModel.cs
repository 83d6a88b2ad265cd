/*
 * Presents the user's opened chats as date-grouped, filterable list items and keeps them in step
 * with chat, presence and filter changes. UpdateOnMainThread is the single rebuild path. It
 * filters chats by type and by search text, groups them by day of last change, merges the result
 * into the live observable groups by date and chat id, then initializes the items and marks the
 * active one. Chat updates, type filter changes and the text command all lead into it, and
 * background events are posted to the main thread first. Dispose removes the three event handlers
 * and sets a flag that makes queued chat-update callbacks do nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Primitives.RangeObservable;

namespace GalteVan.Communicator.Controls.Chats
{
    /// <summary>
    /// All changes to ChatListGroups are expected on the main thread; the public update methods log
    /// and return when called from another thread.
    /// </summary>
    public class OpenedChatListViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// The type filter is given RefreshChatListOnMainThread, so changing the type selection
        /// rebuilds the list.
        /// </summary>
        public OpenedChatListViewModel(ChatService chatService, Jobs jobs, ILogger<OpenedChatListViewModel> logger, PhotoService photoService, GaltevanUrlService galtevanUrlService, UserService userService)
        {
            m_chatService = chatService;
            m_logger = logger;
            ChatListGroups = new RangeObservableCollection<OpenedChatListGroupViewModel>();
            m_jobs = jobs;
            m_photoService = photoService;
            m_galtevanUrlService = galtevanUrlService;
            m_userService = userService;

            m_userService.OnlineUsersChanged += OnOnlineUsersChanged;

            ChatListGroups.CollectionChanged += OnChatListGroupsChanged;

            TextChangedCommand = new Command<string>(OnTextChangedCommand);
            ClearTextCommand = new Command(OnClearTextCommand);

            ChatTypeFilter = new ChatTypeFilterViewModel(RefreshChatListOnMainThread);

            m_chatService.ChatUpdated += OnChatUpdated;
        }

        public RangeObservableCollection<OpenedChatListGroupViewModel> ChatListGroups { get; }

        /// <summary>
        /// Zero when no chat is active; GetActiveChatIndex treats zero as no selection.
        /// </summary>
        public long ActiveChatId => m_activeChat?.Id ?? 0;

        public ChatTypeFilterViewModel ChatTypeFilter { get; }

        /// <summary>
        /// Items receive whichever open and close commands are assigned at the moment
        /// UpdateOnMainThread builds them, so set these before the first update.
        /// </summary>
        public Command<ChatInfo> OpenChatCommand { get; set; }

        public Command<ChatInfo> CloseChatCommand { get; set; }

        public ICommand GoToNextChatCommand { get; set; }

        public ICommand GoToPreviousChatCommand { get; set; }

        public Command<string> TextChangedCommand { get; }

        public ICommand ClearTextCommand { get; }

        public ICommand OpenCreatingChatFormCommand { get; set; }

        /// <summary>
        /// Setting the text only raises PropertyChanged; the list is filtered again the next time
        /// UpdateOnMainThread runs, for example through TextChangedCommand.
        /// </summary>
        public string FilterText
        {
            get => m_filterText;
            set
            {
                if (m_filterText != value)
                {
                    m_filterText = value;
                    PropertyChanged?.Invoke(this, new(nameof(FilterText)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void Dispose()
        {
            try
            {
                // Set first so that callbacks already queued on the main thread see it and return
                // without touching the list.
                m_isDisposed = true;

                m_chatService.ChatUpdated -= OnChatUpdated;
                m_userService.OnlineUsersChanged -= OnOnlineUsersChanged;
                ChatListGroups.CollectionChanged -= OnChatListGroupsChanged;

                // Only the items are disposed here, not the group view models.
                foreach (var chat in ChatListGroups
                    .SelectMany(g => g))
                    chat.Dispose();
            }
            catch (Exception exc)
            {
                m_logger?.LogError(exc, "Error disposing 'OpenedChatListViewModel': " + exc.Message);
            }
        }

        public void ClearStateOnMainThread()
        {
            try
            {
                if (!MainThread.IsMainThread)
                {
                    m_logger?.LogError("Attempt to clear chats in 'OpenedChatListViewModel' on thread that is not Main.");
                    return;
                }

                ChatListGroups.ClearByRemove();

                ChatTypeFilter.ClearMarkers();
            }
            catch (Exception exc)
            {
                m_logger?.LogError(exc, "Failed to clear opened chat list on main thread");
            }
        }

        public void UpdateOnMainThread(IEnumerable<ChatInfo> openedChats, ChatInfo activeChat)
        {
            try
            {
                if (!MainThread.IsMainThread)
                {
                    m_logger?.LogError("Attempt to update chats in 'OpenedChatListViewModel' on thread that is not Main.");
                    return;
                }

                // Captured before m_activeChat changes, so the end of the method can tell whether
                // the active chat or its position moved.
                var prevActiveChatId = ActiveChatId;
                int prevActiveChatIndex = GetActiveChatIndex();

                m_activeChat = activeChat;

                // Markers are computed from the full list before the type filter narrows it, so
                // they reflect all opened chats.
                ChatTypeFilter.UpdateMarkers(openedChats);
                openedChats = openedChats.Where(ChatTypeFilter.Matches);
                
                // Matching is case-insensitive on topic, contact, client, company, email, author
                // or any assigned user's name; a null field fails to match instead of throwing.
                if (!string.IsNullOrEmpty(m_filterText))
                {
                    openedChats = openedChats.Where(c => c.Topic?.Contains(m_filterText, StringComparison.OrdinalIgnoreCase) == true ||
                        c.PublicUserInfo?.ContactName?.Contains(m_filterText, StringComparison.OrdinalIgnoreCase) == true ||
                        c.PublicUserInfo?.ClientName?.Contains(m_filterText, StringComparison.OrdinalIgnoreCase) == true ||
                        c.PublicUserInfo?.Company?.Contains(m_filterText, StringComparison.OrdinalIgnoreCase) == true ||
                        c.PublicUserInfo?.Email?.Contains(m_filterText, StringComparison.OrdinalIgnoreCase) == true ||
                        c.AuthorName?.Contains(m_filterText, StringComparison.OrdinalIgnoreCase) == true ||
                        c.AssignedIds?.Any(id => m_userService.GetUser(id)?.Name?.Contains(m_filterText, StringComparison.OrdinalIgnoreCase) == true) == true
                        );
                }

                // Chats are sorted newest first and grouped by calendar day of last change. Chats
                // changed on two different days form two groups, the later day first, each with
                // its most recent chat on top. Fresh item view models are built for every chat on
                // each call.
                var chatGroups = openedChats
                    .OrderByDescending(c => c.LastTimeModified)
                    .GroupBy(c => c.LastTimeModified.Date)
                    .Select(g =>
                        new OpenedChatListGroupViewModel(
                            DateOnly.FromDateTime(g.Key),
                            [.. g.Select(c => new OpenedChatListItemViewModel(c, OpenChatCommand, CloseChatCommand, m_chatService, m_jobs, m_logger, m_photoService, m_galtevanUrlService, m_userService))],
                            m_logger
                            )
                        )
                    .ToArray();

                // Merges by date into the live collection, so an existing group object is reused
                // where its date is already shown.
                ChatListGroups.Update(chatGroups, g => g.Date);

                foreach (var group in chatGroups)
                {
                    // Online status is set on the newly built items before they are merged.
                    foreach (var chat in group)
                        chat.UpdateOnlineStatus();

                    // Finds the group now in the collection for this date, which may be an older
                    // instance kept by the merge; First throws if none exists, and the catch below
                    // logs it.
                    var existingGroup = ChatListGroups.First(g => g.Date == group.Date);
                    // Items are merged into the live group by chat id in the same way.
                    existingGroup.Update(group, c => c.ChatId);

                    // New items that the live group does not contain after the merge are disposed,
                    // so only displayed items stay alive.
                    foreach (var chat in group.Where(c => !existingGroup.Contains(c)))
                        chat.Dispose();

                }

                // Iterates the live collection, so kept older items are also initialized and every
                // item's active flag is set again, not only the new ones.
                foreach (var chat in ChatListGroups.SelectMany(g => g))
                {
                    chat.Initialize();
                    chat.SetActive(chat.ChatId == activeChat?.Id);
                }

                // Also raised when only the position changes. If the active chat stays the same
                // but moves from index 0 to index 2 because other chats moved above it, listeners
                // are still notified.
                if ((prevActiveChatId != ActiveChatId) || (prevActiveChatIndex != GetActiveChatIndex()))
                    PropertyChanged?.Invoke(this, new(nameof(ActiveChatId)));
            }
            catch (Exception exc)
            {
                m_logger?.LogError(exc, "Failed to update opened chat list view model");
            }
        }

        private void OnChatUpdated(ChatInfo chat)
        {
            try
            {
                // The chat argument is not read; any update triggers a full reread on the main
                // thread.
                if (!m_isDisposed)
                    MainThread.BeginInvokeOnMainThread(OnChatUpdatedOnMainThread);
            }
            catch (Exception exc)
            {
                m_logger?.LogError(exc, "Failed to handle opened chat update");
            }
        }

        private void OnChatUpdatedOnMainThread()
        {
            try
            {
                // Checked again because Dispose may run between posting and execution.
                if (m_isDisposed)
                    return;

                // With all types selected, only the type markers are refreshed and the visible
                // list is not rebuilt.
                if (ChatTypeFilter.IsAllSelected)
                {
                    ChatTypeFilter.UpdateMarkers(m_chatService.GetOpenedChatList());
                    return;
                }

                RefreshChatListOnMainThread();
            }
            catch (Exception exc)
            {
                m_logger?.LogError(exc, "Failed to update opened chat categories on main thread");
            }
        }

        private void RefreshChatListOnMainThread()
        {
            try
            {
                if (m_isDisposed)
                    return;

                // Reuses the last active chat, so a refresh keeps the current selection.
                UpdateOnMainThread(m_chatService.GetOpenedChatList(), m_activeChat);
            }
            catch (Exception exc)
            {
                m_logger?.LogError(exc, "Failed to refresh opened chat list on main thread");
            }
        }

        /// <summary>
        /// Returns the flat position of the active chat across all groups in display order, or -1
        /// when there is no active chat or it is not listed. With groups of 2 and 3 items, the
        /// second item of the second group gives 3.
        /// </summary>
        private int GetActiveChatIndex()
        {
            if (ActiveChatId == 0)
                return -1;

            int index = 0;

            foreach (var item in ChatListGroups.SelectMany(g => g))
            {
                if (item.ChatId == ActiveChatId)
                    return index;

                index++;
            }

            return -1;
        }

        private void OnOnlineUsersChanged()
        {
            try
            {
                // Marshalled to the main thread, where all list changes are made.
                MainThread.BeginInvokeOnMainThread(OnOnlineUsersChangedOnMainThread);
            }
            catch (Exception exc)
            {
                m_logger?.LogError(exc, "Failed to handle online users changed in opened chat list");
            }
        }

        private void OnOnlineUsersChangedOnMainThread()
        {
            try
            {
                // Refreshes only the online status of items already shown; the list is not
                // rebuilt.
                foreach (var group in ChatListGroups)
                {
                    foreach (var item in group)
                        item.UpdateOnlineStatus();
                }
            }
            catch (Exception exc)
            {
                m_logger.LogError(exc, "Failed to update online users in opened chat list view model");
            }
        }

        private void OnChatListGroupsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                // Only Remove notifications are handled: their OldItems carry the removed groups,
                // whose items are disposed. A Reset notification carries no old items, so groups
                // must be cleared by removal for their items to be disposed.
                if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    foreach (var item in e.OldItems)
                    {
                        if (item is OpenedChatListGroupViewModel group)
                        {
                            foreach (var chat in group)
                                chat.Dispose();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                m_logger.LogError(exc, "Failed on chat list groups changed");
            }
        }

        private void OnTextChangedCommand(string text)
        {
            try
            {
                // Rebuilds from the current opened chats using the stored FilterText; the text
                // argument is not read.
                var chats = m_chatService.GetOpenedChatList();

                UpdateOnMainThread(chats, m_activeChat);
            }
            catch (Exception exc)
            {
                m_logger.LogError(exc, "Error on text changed in opened chat list view model");
            }
        }

        private void OnClearTextCommand()
        {
            try
            {
                // Only changes FilterText and raises PropertyChanged; no rebuild happens here.
                FilterText = "";              
            }
            catch (Exception exc)
            {
                m_logger.LogError(exc, "Error on text changed in opened chat list view model");
            }
        }

        private readonly ChatService m_chatService;
        private readonly ILogger<OpenedChatListViewModel> m_logger;
        private readonly Jobs m_jobs;
        private readonly PhotoService m_photoService;
        private readonly GaltevanUrlService m_galtevanUrlService;
        private readonly UserService m_userService;

        private string m_filterText;

        /// <summary>
        /// Last active chat passed to UpdateOnMainThread, reused by the event-driven refreshes.
        /// </summary>
        private ChatInfo m_activeChat;

        /// <summary>
        /// Set by Dispose; the chat-update handlers check it both before and after posting to the
        /// main thread.
        /// </summary>
        private bool m_isDisposed;
    }
}
