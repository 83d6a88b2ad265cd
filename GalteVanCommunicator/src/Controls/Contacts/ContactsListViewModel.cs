/*
 * Keeps the contact list as a collection of department groups, each holding contact view models,
 * and rebuilds it whenever the command settings, online users or filter text change. UpdateView
 * queues UpdateViewAsync through Jobs. That method waits for the user service and then queues
 * either the unfiltered or the filtered rebuild. Each rebuild takes m_contactsGroupSemaphore and
 * builds fresh group view models off to the side. It then merges them into ContactGroupViewModels
 * under its SynchronizationRoot lock, disposing the new copies that were merged into existing
 * instances. After a merge, a background loop initializes contacts that are not yet initialized,
 * two at a time. Groups removed from the collection are disposed by its CollectionChanged handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Communicator.BusinessLogic;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Filters;
using GalteVan.Communicator.Controls.Menu;
using GalteVan.Communicator.Controls.Primitives.RangeObservable;
using GalteVan.Communicator.Pages;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace GalteVan.Communicator.Controls.Contacts
{
    /// <summary>
    /// The view model works with two guards. The semaphore serializes rebuilds, checked-state
    /// updates, chat-mode updates and the snapshot of uninitialized contacts. The
    /// SynchronizationRoot lock guards every enumeration or change of the group collection.
    /// </summary>
    public class ContactsListViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Used as MaxDegreeOfParallelism in InitializeContactsAsync, so at most two
        /// ContactViewModel.InitializeAsync calls run at the same time.
        /// </summary>
        private const int MAX_PARALLEL_CONTACT_INITIALIZATIONS = 2;
        /// <summary>
        /// Delay before a newly started initialization loop runs after an unfiltered rebuild. The
        /// filtered rebuild requests initialization with no delay.
        /// </summary>
        private const int CONTACTS_INITIALIZATION_DELAY_MS = 200;

        private readonly ContactCommandsViewModel m_contactCommandsViewModel;
        private readonly ContactGroupViewModelComparer m_groupViewModelComparer;
        private readonly ContactViewModelComparer m_contactViewModelComparer;
        private readonly MainCallActionsViewModel m_mainCallActionsViewModel;
        private readonly Jobs m_jobs;
        private readonly PhotoService m_photoService;
        private readonly UserService m_userService;
        /// <summary>
        /// Used as a once-flag through Interlocked.Exchange. It is 0 until the first rebuild
        /// reaches its notify step and 1 afterwards.
        /// </summary>
        private int m_initialRealDataUpdated;
        private bool m_isVisible;
        private ILogger<ContactsListViewModel> m_logger;
        private bool m_isChatModeEnabled;
        /// <summary>
        /// Null until SetChatMode is called. It is handed to every group and contact view model
        /// that is created later.
        /// </summary>
        private Command<long> m_switchParticipantCommand;
        /// <summary>
        /// Initial count 1, so only one holder at a time. It is awaited rather than locked, so
        /// waiting callers do not block a thread.
        /// </summary>
        private readonly SemaphoreSlim m_contactsGroupSemaphore;
        /// <summary>
        /// Last id array passed to UpdateCheckedAsync. It holds user ids for contacts and
        /// department ids for groups. While it is null, newly built groups and contacts start
        /// unchecked.
        /// </summary>
        private long[]? m_checked;

        /// <summary>
        /// Set by every request and cleared at the start of each loop pass. A request arriving
        /// during a pass therefore causes one more pass.
        /// </summary>
        private bool m_contactsInitializationRequested;
        /// <summary>
        /// True while InitializeContactsLoopAsync is running, so that only one loop exists. Both
        /// flags are read and written only under m_contactsInitializationSync.
        /// </summary>
        private bool m_contactsInitializationRunning;

        private readonly object m_contactsInitializationSync = new object();

        /// <summary>
        /// Builds the menus and the filter panel. It does not subscribe to service events;
        /// Initialize does that. SubMenuViewModel is created first because its items are shared
        /// with the context menu and the Contacts menu entry.
        /// </summary>
        public ContactsListViewModel(
            CallsService callsService,
            ContactCommandsViewModel contactCommandsViewModel,
            ILoggerFactory loggerFactory,
            MainCallActionsViewModel mainCallActionsViewModel,
            Jobs jobs,
            PageNavigator pageNavigator,
            PhotoService photoService,
            GaltevanUrlService galtevanUrlService,
            UserService userService)
        {
            m_jobs = jobs;
            m_userService = userService;
            m_photoService = photoService;
            m_contactCommandsViewModel = contactCommandsViewModel;
            m_groupViewModelComparer = new ContactGroupViewModelComparer();
            m_contactViewModelComparer = new ContactViewModelComparer(m_userService);
            m_mainCallActionsViewModel = mainCallActionsViewModel;
            m_contactsGroupSemaphore = new SemaphoreSlim(1);

            SubMenuViewModel = new SubMenuViewModel(m_contactCommandsViewModel);
            ContextMenuViewModel =
                new ContextMenuViewModel(
                    SubMenuViewModel.MenuItemViewModels,
                    m_contactCommandsViewModel,
                    galtevanUrlService,
                    m_userService,
                    m_jobs);
            // A single Contacts entry whose sub-items are the same array the context menu
            // receives.
            MenuItemViewModel[] menuItemViewModels =
                [
                    new MenuItemViewModel
                    {
                        Image = "contacts.svg",
                        Text = "Contacts",
                        HasBorder = true,
                        SubItems = SubMenuViewModel.MenuItemViewModels,
                    }
                ];

            FilterPanelViewModel = new FilterPanelViewModel(
                callsService,
                new CommonMenuViewModel(pageNavigator),
                Jobs,
                m_logger)
            {
                Placeholder = "Search contacts list",
                OnTextChanged = FilterTextChanged,
            };

            // Union places the Contacts entry before the common menu's existing items and drops
            // any item equal to one already taken.
            FilterPanelViewModel.CommonMenuViewModel.MenuItemViewModels =
                menuItemViewModels
                    .Union(FilterPanelViewModel.CommonMenuViewModel.MenuItemViewModels)
                    .ToArray();

            ContactGroupViewModels = [];
            // This handler disposes groups when they are removed from the collection. Every path
            // that drops a group from the collection relies on it.
            ContactGroupViewModels.CollectionChanged += OnContactGroupViewModelsChanged;

            LoggerFactory = loggerFactory;
            m_logger = loggerFactory.CreateLogger<ContactsListViewModel>();
        }

        #region Properties

        public RangeObservableCollection<ContactGroupViewModel> ContactGroupViewModels { get; }
        public FilterPanelViewModel FilterPanelViewModel { get; }
        public ContextMenuViewModel ContextMenuViewModel { get; }
        public SubMenuViewModel SubMenuViewModel { get; }
        public Microsoft.Extensions.Logging.ILoggerFactory LoggerFactory { get; }

        /// <summary>
        /// PropertyChanged is raised only when the value actually changes.
        /// </summary>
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

        /// <summary>
        /// Occurs when the contact list has initialized with real user/group data after startup.
        /// </summary>
        public event Action? InitialRealDataUpdated;

        #endregion

        #region Public

        public event PropertyChangedEventHandler? PropertyChanged;

        public Jobs Jobs => m_jobs;

        /// <summary>
        /// Subscribes to the settings, online-user and user-change events, then queues the first
        /// rebuild. Pair it with ClearStateOnMainThread or Dispose, which remove the same three
        /// handlers.
        /// </summary>
        public void Initialize()
        {
            m_contactCommandsViewModel.Changed += UpdateView;
            m_userService.OnlineUsersChanged += OnOnlineUsersChanged;
            m_userService.OnUserChanged += OnUserChanged;
            UpdateView();
            m_logger?.LogDebug("ContactsListViewModel initialized.");
        }

        /// <summary>
        /// Unsubscribes first, so no rebuild is queued by these events while the list is emptied.
        /// The collection handler disposes groups only for Remove actions, not Reset ones.
        /// </summary>
        public void ClearStateOnMainThread()
        {
            m_contactCommandsViewModel.Changed -= UpdateView;
            m_userService.OnlineUsersChanged -= OnOnlineUsersChanged;
            m_userService.OnUserChanged -= OnUserChanged;

            lock (ContactGroupViewModels.SynchronizationRoot)
            {
                ContactGroupViewModels.ClearByRemove();
            }
        }

        /// <summary>
        /// Starts or stops persisting filter/visibility settings.
        /// </summary>
        public void SetSavingSettingsEnabled(bool enabled)
        {
            m_contactCommandsViewModel.SetSavingSettingsEnabled(enabled);
        }

        /// <summary>
        /// Switches chat mode on or off.
        /// </summary>
        /// <param name="isChatMode"><c>true</c> to open chat mode; otherwise <c>false</c>.</param>
        /// <param name="switchParticipantCommand">The command that creates or switches chat participant.</param>
        public void SetChatMode(bool isChatMode, Command<long> switchParticipantCommand)
        {
            m_isChatModeEnabled = isChatMode;
            m_switchParticipantCommand = switchParticipantCommand;
            // Fire-and-forget through Jobs. Several quick calls each queue an update, and every
            // update applies whatever the fields hold when it runs.
            m_jobs.Add("ContactsListViewModel.UpdateChatModeAsync", UpdateChatModeAsync());
        }

        /// <summary>
        /// Stores the ids before waiting on the semaphore, so a rebuild that runs next also creates
        /// view models with the new state. Every group and contact is then set or cleared. For
        /// example, with ids [5, 12], the group with GroupId 12 and any contact with UserId 5
        /// become checked and all others unchecked. Failures are logged, not thrown.
        /// </summary>
        public async Task UpdateCheckedAsync(long[] userIds)
        {
            m_checked = userIds;

            await m_contactsGroupSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                lock (ContactGroupViewModels.SynchronizationRoot)
                {
                    foreach (var contactGroupVm in ContactGroupViewModels)
                    {
                        contactGroupVm.IsChecked = userIds.Contains(contactGroupVm.GroupId);
                        foreach (var contactVm in contactGroupVm)
                        {
                            contactVm.IsChecked = userIds.Contains(contactVm.UserId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, "Failed to update checked state");
            }
            finally
            {
                // Released in finally, so an exception cannot leave rebuilds waiting forever.
                m_contactsGroupSemaphore.Release();
            }
        }

        /// <summary>
        /// Unsubscribes and disposes the sub menu. It does not clear ContactGroupViewModels.
        /// </summary>
        public void Dispose()
        {
            m_contactCommandsViewModel.Changed -= UpdateView;
            m_userService.OnlineUsersChanged -= OnOnlineUsersChanged;
            m_userService.OnUserChanged -= OnUserChanged;
            SubMenuViewModel?.Dispose();
        }

        #endregion

        #region Private

        #region UpdateChatModeAsync

        /// <summary>
        /// Updates chat mode and switch participant command for all <see cref="ContactViewModel"/>s.
        /// </summary>
        private async Task UpdateChatModeAsync()
        {
            // Taken so that the mode is not pushed while a rebuild is swapping groups in the
            // collection.
            await m_contactsGroupSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                lock (ContactGroupViewModels.SynchronizationRoot)
                {
                    foreach (var contactGroupViewModel in ContactGroupViewModels)
                    {
                        contactGroupViewModel.SetChatMode(m_isChatModeEnabled, m_switchParticipantCommand);
                    }
                }
            }
            finally
            {
                m_contactsGroupSemaphore.Release();
            }
        }
        #endregion

        #region OpenContextMenuForContact

        /// <summary>
        /// Opens <see cref="ContextMenuViewModel"/> for specific <see cref="ContactViewModel"/>.
        /// </summary>
        /// <param name="contactViewModel"/>
        /// <param name="point">A relative point within UI element where you want to show the menu.</param>
        private void OpenContextMenuForContact(
            ContactViewModel contactViewModel,
            Point? point)
        {
            // The menu is adapted before it is opened, so it shows the items for this contact.
            ContextMenuViewModel.AdaptForContact(contactViewModel);
            ContextMenuViewModel.OpenMenu(point);
        }
        #endregion

        #region OpenContextMenuForGroup

        /// <summary>
        /// Opens <see cref="ContextMenuViewModel"/> for specific <see cref="ContactGroupViewModel"/>.
        /// </summary>
        /// <param name="contactGroupViewModel"/>
        /// <param name="point">A relative point within UI element where you want to show the menu.</param>
        private void OpenContextMenuForGroup(
            ContactGroupViewModel contactGroupViewModel,
            Point? point)
        {
            ContextMenuViewModel.AdaptForGroup(contactGroupViewModel);
            ContextMenuViewModel.OpenMenu(point);
        }
        #endregion

        #region OnContactSelected

        /// <summary>
        /// Single selects contacts: unselects all other contacts.
        /// </summary>
        private void OnContactSelected(ContactViewModel contactViewModel)
        {
            lock (ContactGroupViewModels.SynchronizationRoot)
            {
                foreach (var group in ContactGroupViewModels)
                {
                    group.IsSelected = false;

                    foreach (var user in group)
                    {
                        // Compared by UserId, so the same person shown both in Favorites and in a
                        // department keeps the selection in both places.
                        if (user.UserId != contactViewModel.UserId && user.IsSelected)
                        {
                            user.IsSelected = false;
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Refreshes the online flag of the contacts already shown. It then queues a full rebuild,
        /// which adds or removes contacts when only online users are shown.
        /// </summary>
        private void OnOnlineUsersChanged()
        {
            lock (ContactGroupViewModels.SynchronizationRoot)
            {
                foreach (var group in ContactGroupViewModels)
                {
                    foreach (var contact in group)
                    {
                        contact.UserPreviewViewModel.IsOnline = m_userService.IsUserOnline(contact.UserId);
                    }
                }
            }
            UpdateView();
        }

        /// <summary>
        /// Snapshots the matching contacts under the lock and updates them outside it. One user can
        /// match two view models, in Favorites and in a department.
        /// </summary>
        private void OnUserChanged(User user)
        {
            ContactViewModel[] contactVms;
            lock (ContactGroupViewModels.SynchronizationRoot)
            {
                contactVms = ContactGroupViewModels
                    .SelectMany(c => c)
                    .Where(c => c.UserId == user.Id)
                    .ToArray();
            }

            foreach (var contactVm in contactVms)
            {
                contactVm.UserPreviewViewModel.SetStatusMessage(user.StatusMessage);
            }

            // All matching contacts reload their photos together as one job, so one failing contact
            // does not stop the others from being started. (InitializeAsync runs once per contact,
            // so it would keep the old photo.)
            m_jobs.Add(
                nameof(OnUserChanged),
                Task.WhenAll(
                    contactVms.Select(contactViewModel => contactViewModel.UserPreviewViewModel.UserPhotoViewModel.ReloadAsync())));
        }

        /// <summary>
        /// Every call queues a separate rebuild. The semaphore makes these rebuilds run one after
        /// another.
        /// </summary>
        private void UpdateView()
        {
            m_jobs.Add(nameof(ContactsListViewModel) + "." + nameof(UpdateViewAsync), UpdateViewAsync());
        }

        #region UpdateViewAsync

        /// <summary>
        /// Creates <see cref="ContactViewModel"/>s and updates contact list.
        /// </summary>
        private async Task UpdateViewAsync()
        {
            // The user service must be initialized before users are read. The filter text is
            // checked only after that wait, so the branch follows the text current at that moment.
            await m_userService.InitializeAsync().ConfigureAwait(false);

            if (string.IsNullOrWhiteSpace(FilterPanelViewModel.Text))
            {
                m_jobs.Add(
                    $"{nameof(ContactsListViewModel)}.{nameof(UpdateViewWithoutFilterAsync)}",
                    UpdateViewWithoutFilterAsync());
            }
            else
            {
                m_jobs.Add(
                    $"{nameof(ContactsListViewModel)}.{nameof(UpdateViewWithFilterAsync)}",
                    UpdateViewWithFilterAsync());
            }
        }

        #region UpdateViewWithoutFilter

        /// <summary>
        /// Builds groups from all regular users except the current one, applying the only-online
        /// and hidden settings. It then merges the result into the shown collection and requests
        /// background initialization of new contacts.
        /// </summary>
        private async Task UpdateViewWithoutFilterAsync()
        {
            m_logger?.LogDebug(
                $"Updating view without filter in contacts list started " +
                $"(from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");
            await m_contactsGroupSemaphore.WaitAsync().ConfigureAwait(false);

            try
            {
                var currentUser = m_userService.GetCurrentUser();

                // Only users of type User are listed, and the current user is left out.
                var users = m_userService
                    .GetUsers()
                    .Where(u => u.Type == UserType.User)
                    .Where(u => u != currentUser);

                if (m_contactCommandsViewModel.IsOnlyOnlineShown)
                {
                    users = users.Where(u => m_userService.IsUserOnline(u.Id));
                }

                // Favorites are taken after the only-online filter but before the hidden filter. A
                // hidden contact who is a favorite therefore still appears in Favorites.
                var favoriteUsers = users
                    .Where(u => m_contactCommandsViewModel.FavoriteUserIds.Contains(u.Id))
                    .ToArray();

                if (m_contactCommandsViewModel.HiddenContactIds.Any())
                {
                    // HiddenContactIds hides both single users by id and whole departments by
                    // DepartmentId.
                    users = users
                        .Where(u => !m_contactCommandsViewModel.HiddenContactIds.Contains(u.Id) &&
                                    !m_contactCommandsViewModel.HiddenContactIds.Contains(u.DepartmentId));
                }

                // Groups are keyed by department id and display name. Users with an empty or null
                // department name fall into a group named "Etc.".
                var groupViewModels = users
                    .GroupBy(u => new
                    {
                        u.DepartmentId,
                        DepartmentName = string.IsNullOrEmpty(u.DepartmentName) ? "Etc." : u.DepartmentName
                    })
                    .Select(g =>
                    {
                        // A toggled department gets an empty contact array, so no contact view
                        // models are created for its members.
                        return new ContactGroupViewModel(
                            g.Key.DepartmentName,
                            g.Key.DepartmentId,
                            m_isChatModeEnabled,
                            m_switchParticipantCommand,
                            m_contactCommandsViewModel.ToggledDepartmentIds.Contains(g.Key.DepartmentId)
                                ? []
                                : g.Select(u => CreateContactViewModel(u, isFavorite: false))
                                    .OrderBy(u => u, m_contactViewModelComparer)
                                    .ToArray(),
                            ContactGroupViewModels.SynchronizationRoot,
                            m_contactCommandsViewModel,
                            m_mainCallActionsViewModel,
                            OnGroupSelected,
                            OpenContextMenuForGroup,
                            m_logger)
                        {
                            // Restores the checked state last set through UpdateCheckedAsync.
                            IsChecked = m_checked?.Contains(g.Key.DepartmentId) ?? false
                        };
                    })
                    .OrderBy(g => g, m_groupViewModelComparer)
                    .ToList();

                if (favoriteUsers.Any())
                {
                    // Added only when at least one favorite survived the only-online filter.
                    InsertFavoriteGroup(favoriteUsers, groupViewModels);
                }

                lock (ContactGroupViewModels.SynchronizationRoot)
                {
                    // Merges the new list into the collection, matching groups by GroupName. For
                    // each new group, the instance actually in the collection is then looked up by
                    // GroupId. If it is an older instance, the new contacts are merged into it by
                    // UserId and only the new group object is disposed. First throws if no group
                    // with that id is present; the catch below logs it.
                    ContactGroupViewModels.Update(
                        groupViewModels,
                        g => g.GroupName);
                    foreach (var groupViewModel in groupViewModels)
                    {
                        var actualGroup = ContactGroupViewModels
                            .First(g => g.GroupId == groupViewModel.GroupId);
                        if (actualGroup != groupViewModel)
                        {
                            actualGroup.Update(groupViewModel, u => u.UserId);
                            groupViewModel.Dispose();
                        }
                    }
                }
                // The first rebuild to reach this step raises InitialRealDataUpdated. Later calls
                // do nothing.
                NotifyInitialRealDataUpdated();
                // The delay applies only if this request starts a new loop. A loop that is already
                // running just makes one more pass.
                RequestContactsInitialization(CONTACTS_INITIALIZATION_DELAY_MS);
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, "Error updating contact list without filter");
            }
            finally
            {
                m_contactsGroupSemaphore.Release();
            }

            m_logger?.LogDebug(
                $"Updating view without filter in contacts list finished " +
                $"(from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");
        }

        /// <summary>
        /// Requests contact-view-model initialization from a background queue.
        /// </summary>
        private void RequestContactsInitialization(int startDelayMs = 0)
        {
            bool shouldStartLoop = false;
            lock (m_contactsInitializationSync)
            {
                m_contactsInitializationRequested = true;
                if (!m_contactsInitializationRunning)
                {
                    m_contactsInitializationRunning = true;
                    shouldStartLoop = true;
                }
            }

            if (shouldStartLoop)
            {
                // Task.Run starts the loop on the thread pool instead of on the caller's context.
                m_jobs.Add("Await contacts", Task.Run(() => InitializeContactsLoopAsync(startDelayMs)));
            }
        }

        /// <summary>
        /// Iteratively initializes all contacts without recursive task scheduling.
        /// </summary>
        private async Task InitializeContactsLoopAsync(int startDelayMs)
        {
            if (startDelayMs > 0)
            {
                await Task.Delay(startDelayMs).ConfigureAwait(false);
            }

            while (true)
            {
                lock (m_contactsInitializationSync)
                {
                    if (!m_contactsInitializationRequested)
                    {
                        m_contactsInitializationRunning = false;
                        break;
                    }

                    // Cleared before the snapshot is taken. A rebuild that adds contacts during
                    // this pass sets the flag again, which causes another pass.
                    m_contactsInitializationRequested = false;
                }

                try
                {
                    var contacts = await GetNotInitializedContactsAsync().ConfigureAwait(false);
                    if (contacts.Length == 0)
                    {
                        // Goes back to the flag check rather than exiting. The loop ends only when
                        // no new request has arrived.
                        continue;
                    }

                    await InitializeContactsAsync(contacts).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Errors are logged and the loop keeps going, so the running flag is still
                    // cleared on exit.
                    m_logger?.LogError(ex, "Error initializing contact view models");
                }
            }
        }

        /// <summary>
        /// Returns snapshot of not initialized contacts in a safe way.
        /// </summary>
        private async Task<ContactViewModel[]> GetNotInitializedContactsAsync()
        {
            await m_contactsGroupSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                lock (ContactGroupViewModels.SynchronizationRoot)
                {
                    return ContactGroupViewModels
                        .SelectMany(g => g)
                        .Where(u => !u.IsDisposed && !u.IsInitialized)
                        .ToArray();
                }
            }
            finally
            {
                m_contactsGroupSemaphore.Release();
            }
        }

        /// <summary>
        /// Initializes contacts in parallel using a bounded multithreaded path.
        /// </summary>
        private Task InitializeContactsAsync(IEnumerable<ContactViewModel> contacts)
        {
            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = MAX_PARALLEL_CONTACT_INITIALIZATIONS
            };
            return Parallel.ForEachAsync(
                contacts,
                parallelOptions,
                InitializeContactAsync);
        }

        /// <summary>
        /// Skips contacts disposed since the snapshot, for example those dropped by a newer
        /// rebuild. Failures are logged per contact, so one error does not fault the whole
        /// ForEachAsync.
        /// </summary>
        private async ValueTask InitializeContactAsync(
            ContactViewModel contact,
            CancellationToken cancellationToken)
        {
            try
            {
                if (contact.IsDisposed)
                {
                    return;
                }

                await contact.InitializeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                m_logger.LogError(ex, "Failed to initialize contact in contacts list view model");
            }
        }
        #endregion

        #region UpdateViewWithFilter

        /// <summary>
        /// Applies filtering on <see cref="ContactGroupViewModels"/>.
        /// </summary>
        private async Task UpdateViewWithFilterAsync()
        {
            await m_contactsGroupSemaphore.WaitAsync().ConfigureAwait(false);
            var filterText = FilterPanelViewModel?.Text;

            try
            {
                // Splits on spaces and drops empty parts. For example, "jo  sm" becomes ["jo",
                // "sm"].
                var filterParts = filterText!
                    .Split(new []{' '}, StringSplitOptions.RemoveEmptyEntries);
                var currentUser = m_userService.GetCurrentUser();

                var requiredUsers = m_userService
                    .GetUsers()
                    .Where(u => u.Type == UserType.User)
                    .Where(u => u != currentUser);

                var groupViewModels = requiredUsers
                    .GroupBy(
                        u => new
                        {
                            u.DepartmentId,
                            DepartmentName = string.IsNullOrEmpty(u.DepartmentName) ? "Etc." : u.DepartmentName
                        })
                    .Select(
                        g => new ContactGroupViewModel(
                                g.Key.DepartmentName,
                                g.Key.DepartmentId,
                                m_isChatModeEnabled,
                                m_switchParticipantCommand,
                                g.Select(u => CreateContactViewModel(u, isFavorite: false))
                                    .OrderBy(u => u, m_contactViewModelComparer)
                                    .ToArray(),
                                ContactGroupViewModels.SynchronizationRoot,
                                m_contactCommandsViewModel,
                                m_mainCallActionsViewModel,
                                OnGroupSelected,
                                OpenContextMenuForGroup,
                                m_logger)
                            {
                                IsChecked = m_checked?.Contains(g.Key.DepartmentId) ?? false
                            })
                    .OrderBy(g => g, m_groupViewModelComparer)
                    .ToList();


                // A Favorites group is inserted whenever any favorite ids exist, even if no listed
                // user matches. The loop below removes it if neither its name nor any contact
                // passes the filter.
                if (m_contactCommandsViewModel.FavoriteUserIds.Any())
                {
                    var favoriteUsers = requiredUsers
                        .Where(u => m_contactCommandsViewModel.FavoriteUserIds.Contains(u.Id));
                    InsertFavoriteGroup(favoriteUsers, groupViewModels);
                }

                var groupsToRemove = new List<ContactGroupViewModel>();
                // A group whose name passes keeps all its contacts, or none if it is toggled. Any
                // other group keeps only the contacts whose name or position passes, and a group
                // left with none is removed. For example, with filter "sal", a group named "Sales"
                // keeps everyone, while in "Support" only a contact with a word starting "sal"
                // stays.
                foreach (var groupViewModel in groupViewModels)
                {
                    if (DoesTextSatisfyFilter(groupViewModel.GroupName, filterParts))
                    {
                        if (m_contactCommandsViewModel.ToggledDepartmentIds.Contains(groupViewModel.GroupId))
                        {
                            // Hides the contacts of the toggled group
                            groupViewModel.Clear();
                        }

                        continue;
                    }

                    var filteredContacts = groupViewModel
                        .Where(u => DoesUserSatisfyFilter(u.UserId, filterParts))
                        .ToArray();

                    if (!filteredContacts.Any())
                    {
                        groupsToRemove.Add(groupViewModel);
                        continue;
                    }

                    // Contacts are matched by UserId, so only the contacts that failed the filter
                    // are removed.
                    var contactsToRemove = groupViewModel
                        .Where(contactVm =>
                            !filteredContacts.Any(filteredContactVm => contactVm.UserId == filteredContactVm.UserId))
                        .ToArray();
                    foreach (var contactVmToRemove in contactsToRemove)
                    {
                        groupViewModel.Remove(contactVmToRemove);
                    }
                }

                // Removes groups without contacts
                foreach (var groupViewModel in groupsToRemove)
                {
                    groupViewModels.Remove(groupViewModel);
                    groupViewModel.DisposeContacts();
                    groupViewModel.Dispose();
                }

                // The same merge as on the unfiltered path: match groups by name, then merge
                // contacts by UserId into the instances already shown.
                lock (ContactGroupViewModels.SynchronizationRoot)
                {
                    ContactGroupViewModels.Update(groupViewModels, g => g.GroupName);
                    foreach (var groupViewModel in groupViewModels)
                    {
                        var actualGroup = ContactGroupViewModels
                            .First(g => g.GroupId == groupViewModel.GroupId);
                        if (actualGroup != groupViewModel)
                        {
                            actualGroup.Update(groupViewModel, u => u.UserId);
                            groupViewModel.Dispose();
                        }
                    }
                }
                NotifyInitialRealDataUpdated();
                // No delay here, so filtered results start initializing right away.
                RequestContactsInitialization();
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, $"Error updating contact list with filter '{filterText}': " + ex.Message);
            }
            finally
            {
                m_contactsGroupSemaphore.Release();
            }
        }
        #endregion

        #endregion

        #region OnGroupSelected

        /// <summary>
        /// Single selects group: unselects all other contacts.
        /// </summary>
        private void OnGroupSelected(ContactGroupViewModel contactGroupViewModel)
        {
            lock (ContactGroupViewModels.SynchronizationRoot)
            {
                foreach (var group in ContactGroupViewModels)
                {
                    if (group.GroupId != contactGroupViewModel.GroupId)
                    {
                        group.IsSelected = false;
                    }

                    foreach (var user in group)
                    {
                        user.IsSelected = false;
                    }
                }
            }
        }
        #endregion

        #region FilterTextChanged

        /// <summary>
        /// Handles <see cref="FilterPanelViewModel"/> changes.
        /// </summary>
        private void FilterTextChanged(string text)
        {
            // Any text change triggers a full rebuild, and the rebuild picks the filtered or
            // unfiltered path from the text.
            UpdateView();
        }
        #endregion

        /// <summary>
        /// Interlocked.Exchange returns the previous value, so only the first caller sees 0 and
        /// raises the event, even if rebuilds race. Handler exceptions are logged, not thrown.
        /// </summary>
        private void NotifyInitialRealDataUpdated()
        {
            if (Interlocked.Exchange(ref m_initialRealDataUpdated, 1) != 0)
            {
                return;
            }

            try
            {
                InitialRealDataUpdated?.Invoke();
            }
            catch (Exception ex)
            {
                m_logger?.LogError(ex, "Failed to notify initial contacts data update");
            }
        }

        #region CreateContactViewModel

        /// <summary>
        /// Each new contact starts with its checked state from m_checked and its online state from
        /// the user service.
        /// </summary>
        private ContactViewModel CreateContactViewModel(User user, bool isFavorite)
        {
            var contactViewModel = new ContactViewModel(
                m_jobs,
                user,
                m_isChatModeEnabled,
                m_switchParticipantCommand,
                m_photoService,
                m_logger,
                m_contactCommandsViewModel,
                m_mainCallActionsViewModel,
                OnContactSelected,
                OpenContextMenuForContact,
                isFavorite)
            {
                IsChecked = m_checked?.Contains(user.Id) ?? false
            };
            contactViewModel.UserPreviewViewModel.IsOnline =
                m_userService.IsUserOnline(contactViewModel.UserId);
            return contactViewModel;
        }
        #endregion

        #region DoesFullNameSatisfyFilter

        /// <summary>
        /// Checks filter parts against <see cref="User.Name"/> and <see cref="User.Position"/>.
        /// </summary>
        /// <param name="userId">The user id.</param>
        /// <param name="filterParts">The filter parts.</param>
        /// <returns><c>true</c> if user satisfies filter; otherwise false.</returns>
        private bool DoesUserSatisfyFilter(long userId, string[] filterParts)
        {
            var user = m_userService.GetUser(userId);
            if (user == null)
            {
                return false;
            }

            return DoesTextSatisfyFilter(user.Name, filterParts)
                || DoesTextSatisfyFilter(user.Position, filterParts);
        }

        /// <summary>
        /// This method checks that every part of filter is a part of text.
        /// That means text is split by space symbol and every part is checked against filters.
        /// </summary>
        /// <param name="text">Text tested against filter.</param>
        /// <param name="filterParts">Filter value also split by space symbol.</param>
        private bool DoesTextSatisfyFilter(string text, string[] filterParts)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            var textParts = text.Split(new []{' '}, StringSplitOptions.RemoveEmptyEntries);
            return filterParts.All(
                filterValue => textParts
                    .Any(textPart => textPart.StartsWith(filterValue, StringComparison.InvariantCultureIgnoreCase)));
        }
        #endregion

        #region InsertFavoriteGroup

        /// <summary>
        /// Creates and inserts group with favorite users.
        /// </summary>
        /// <param name="users">The users to be inserted.</param>
        /// <param name="groupViewModels">The group-view-models where favorites are inserted to.</param>
        private void InsertFavoriteGroup(IEnumerable<User> users, List<ContactGroupViewModel> groupViewModels)
        {
            var isToggled = m_contactCommandsViewModel.ToggledDepartmentIds.Contains(ContactGroupViewModel.DEPARTMENT_ID_FOR_FAVORITES);
            groupViewModels.Insert(
                0,
                new ContactGroupViewModel(
                    "Favorites",
                    groupId: ContactGroupViewModel.DEPARTMENT_ID_FOR_FAVORITES,
                    m_isChatModeEnabled,
                    m_switchParticipantCommand,
                    isToggled
                        ? []
                        : users
                            .Select(u => CreateContactViewModel(u, isFavorite: true))
                            .OrderBy(u => u, m_contactViewModelComparer)
                            .ToArray(),
                    ContactGroupViewModels.SynchronizationRoot,
                    m_contactCommandsViewModel,
                    m_mainCallActionsViewModel,
                    OnGroupSelected,
                    OpenContextMenuForGroup,
                    m_logger));
        }
        #endregion

        /// <summary>
        /// Disposes each removed group and its contacts. All other collection actions are ignored,
        /// and errors are logged so that they do not propagate into the collection change.
        /// </summary>
        private void OnContactGroupViewModelsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Remove:
                        foreach (var viewModel in e.OldItems)
                        {
                            if (viewModel is ContactGroupViewModel groupViewModel)
                            {
                                groupViewModel.DisposeContacts();
                                groupViewModel.Dispose();
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                m_logger.LogError(ex, "Failed on contact groups view models changed");
            }
        }
        #endregion
    }
}
