/*
 * Holds the main page's child view models and decides, from the selected tab and the call view
 * type, which list is visible and which filter panel is current. Tab changes and call view changes
 * both feed into UpdateVisibility, which sets the four IsVisible flags and the current
 * FilterPanelViewModel. Initialize runs once and loads the current user and contacts. OnLoaded,
 * called later from MainPage's start-up tail, starts the chat, events, call-journal and tab work
 * and registers the async parts in Jobs. Dispose removes the two event subscriptions made in the
 * constructor and disposes the keypad.
 */
using System.ComponentModel;

using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;

using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.Calls;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Alerts;
using GalteVan.Communicator.Controls.Calls;
using GalteVan.Communicator.Controls.CallsJournal;
using GalteVan.Communicator.Controls.Chats;
using GalteVan.Communicator.Controls.Contacts;
using GalteVan.Communicator.Controls.Events;
using GalteVan.Communicator.Controls.Filters;
using GalteVan.Communicator.Controls.Headers;
using GalteVan.Communicator.Controls.Tabs;

using GlobalStopwatch = GalteVan.Communicator.BusinessLogic.GlobalStopwatch;

namespace GalteVan.Communicator.Pages;

/// <summary>
/// ViewModel главной страницы.
/// </summary>
public class MainPageViewModel : INotifyPropertyChanged, IDisposable
{
	/// <summary>
	/// Конструктор.
	/// </summary>
	/// <param name="alertMessageListViewModel"></param>
	/// <param name="callsContainerViewModel"></param>
	/// <param name="callsJournalViewModel"></param>
	/// <param name="callsService"></param>
	/// <param name="callsJournalService"></param>
	/// <param name="deviceService"></param>
	/// <param name="chatJournalViewModel"></param>
	/// <param name="contactsListViewModel"></param>
	/// <param name="eventsViewModel"></param>
	/// <param name="eventsService"></param>
	/// <param name="tabsViewModel"></param>
	/// <param name="mainCallActionsViewModel"></param>
	/// <param name="currentUserViewModel"></param>
	/// <param name="aboutWindowPageViewModel"></param>
	/// <param name="jobs"></param>
	/// <param name="logger"></param>
	public MainPageViewModel(
		AlertMessageListViewModel alertMessageListViewModel,
		CallsContainerViewModel callsContainerViewModel,
		CallsJournalViewModel callsJournalViewModel,
		CallsService callsService,
		CallsJournalService callsJournalService,
		DeviceService deviceService,
		ChatJournalViewModel chatJournalViewModel,
		ContactsListViewModel contactsListViewModel,
		EventsViewModel eventsViewModel,
		EventsService eventsService,
		TabsViewModel tabsViewModel,
		MainCallActionsViewModel mainCallActionsViewModel,
		CurrentUserViewModel currentUserViewModel,
		AboutWindowPageViewModel aboutWindowPageViewModel,
		Jobs jobs,
		ILogger<MainPageViewModel> logger)
	{
		AlertMessageListViewModel = alertMessageListViewModel;
		CallsContainerViewModel = callsContainerViewModel;
		CallsJournalViewModel = callsJournalViewModel;
		m_callsService = callsService;
		m_callsJournalService = callsJournalService;
		ChatJournalViewModel = chatJournalViewModel;
		ContactsListViewModel = contactsListViewModel;
		EventsViewModel = eventsViewModel;

		TabsViewModel = tabsViewModel;
		// Each tab change stores the new tab and recomputes visibility; Dispose removes this
		// handler.
		TabsViewModel.TabChanged += OnTabChanged;

		m_eventsService = eventsService;
		m_jobs = jobs;
		m_logger = logger;
		MainCallActionsViewModel = mainCallActionsViewModel;
		// A change of call view type also recomputes visibility, because an active call view
		// overrides the selected tab.
		MainCallActionsViewModel.MainCallViewTypeChanged += OnMainCallActionModeChanged;

		// Contacts is the starting tab, so the UpdateVisibility call at the end of the constructor
		// has a defined tab to apply.
		m_currentTab = TabsEnum.Contacts;

		// Dialing from the keypad starts a call through CallsService as a tracked job, and text
		// typed on the keypad is copied into the current filter panel's text.
		CallKeypadViewModel = new CallKeypadViewModel(
			m_callsService,
			deviceService,
			m_logger,
			onCall: OnKeypadCall,
			onTextChanged: OnKeypadTextChanged);

		// One command instance is shared by all four filter panels; its string argument becomes
		// the keypad's number.
		m_openKeypadCommand = new Command<string>(OnOpenKeypadCommand);

		CurrentUserViewModel = currentUserViewModel;

		AboutWindowPageViewModel = aboutWindowPageViewModel;

		// Every filter panel gets the same command, so whichever panel is current can open the
		// keypad with its own text.
		ContactsListViewModel.FilterPanelViewModel.OpenKeypadCommand = m_openKeypadCommand;
		CallsJournalViewModel.FilterPanelViewModel.OpenKeypadCommand = m_openKeypadCommand;
		ChatJournalViewModel.FilterPanelViewModel.OpenKeypadCommand = m_openKeypadCommand;
		EventsViewModel.FilterPanelViewModel.OpenKeypadCommand = m_openKeypadCommand;
		// Sets the initial flags and FilterPanelViewModel here, so the filter panel binding in
		// MainPage finds a value as soon as the page is built.
		UpdateVisibility();
	}

	/// <summary>
	/// # <inheritdoc cref="AlertMessageListViewModel"/>
	/// </summary>
	public AlertMessageListViewModel AlertMessageListViewModel { get; }

	/// <summary>
	/// # <inheritdoc cref="CallKeypadViewModel"/>
	/// </summary>
	public CallKeypadViewModel CallKeypadViewModel { get; }

	/// <summary>
	/// # <inheritdoc cref="CallsContainerViewModel"/>
	/// </summary>
	public CallsContainerViewModel CallsContainerViewModel { get; }

	/// <summary>
	/// # <inheritdoc cref="CallsJournalViewModel"/>
	/// </summary>
	public CallsJournalViewModel CallsJournalViewModel { get; }

	/// <summary>
	/// # <inheritdoc cref="ChatJournalViewModel"/>
	/// </summary>
	public ChatJournalViewModel ChatJournalViewModel { get; }

	/// <summary>
	/// # <inheritdoc cref="ContactsListViewModel"/>
	/// </summary>
	public ContactsListViewModel ContactsListViewModel { get; }

	/// <summary>
	/// # <inheritdoc cref="EventsViewModel"/>
	/// </summary>
	public EventsViewModel EventsViewModel { get; }

	/// <summary>
	/// # <inheritdoc cref="FilterPanelViewModel"/>
	/// </summary>
	public FilterPanelViewModel FilterPanelViewModel
	{
		get => m_filterPanelViewModel;
		set
		{
			// Assigning the panel that is already current raises no PropertyChanged, so repeated
			// visibility updates on the same tab do not rebind the filter panel.
			if (m_filterPanelViewModel != value)
			{
				m_filterPanelViewModel = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FilterPanelViewModel)));
			}
		}
	}

	/// <summary>
	/// # <inheritdoc cref="CurrentUserViewModel"/>
	/// </summary>
	public CurrentUserViewModel CurrentUserViewModel { get; }

	public AboutWindowPageViewModel AboutWindowPageViewModel { get; }

	/// <summary>
	/// # <inheritdoc cref="Tabs.TabsViewModel"/>
	/// </summary>
	public TabsViewModel TabsViewModel { get; }

	/// <summary>
	///  # <inheritdoc cref="MainCallActionsViewModel"/>
	/// </summary>
	public MainCallActionsViewModel MainCallActionsViewModel { get; }

	/// <summary>
	/// # <inheritdoc cref="PropertyChanged"/>
	/// </summary>
	public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>
	/// Инициализация.
	/// </summary>
	public void Initialize()
	{
		// Exchange returns the previous value. The first caller sees 0 and proceeds, while any
		// later or concurrent caller sees 1 and returns, which matters because MainPage starts
		// this method with Task.Run.
		if (Interlocked.Exchange(ref m_isInitialized, 1) != 0)
		{
			return; // Уже инициализировано, повторная инициализация не требуется.
		}

		m_logger?.LogDebug($"{nameof(MainPageViewModel)}: initialization started (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");

		// Re-applies the Contacts tab through the same path as a real tab change, so the flags and
		// the filter panel match the starting tab.
		OnTabChanged(TabsEnum.Contacts);
		CurrentUserViewModel.Initialize();
		ContactsListViewModel.Initialize();

		m_logger?.LogDebug($"{nameof(MainPageViewModel)}: initialization finished (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");
	}

	/// <summary>
	/// Вызывается при загрузке страницы.
	/// </summary>
	public void OnLoaded()
	{
		// Only exceptions thrown synchronously are caught here. The tasks handed to m_jobs are not
		// awaited, so their later failures do not reach this catch.
		try
		{
			m_logger?.LogDebug($"{nameof(MainPageViewModel)}: OnLoaded started (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");

			ChatJournalViewModel.Initialize();
			EventsViewModel.Initialize();

			// Each job name combines the owning type with the method started, so entries in m_jobs
			// can be told apart.
			m_jobs.Add(nameof(CallsJournalViewModel) + "." + nameof(CallsJournalService.LoadNewCallsAsync), m_callsJournalService.LoadNewCallsAsync());
			m_jobs.Add(nameof(TabsViewModel) + "." + nameof(TabsViewModel.InitializeAsync), TabsViewModel.InitializeAsync());

			m_logger?.LogDebug($"{nameof(MainPageViewModel)}: OnLoaded finished (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, $"Failed on loaded in main page view model");
		}
	}

	/// <summary>
	/// # <inheritdoc cref="IDisposable.Dispose"/>
	/// </summary>
	public void Dispose()
	{
		TabsViewModel.TabChanged -= OnTabChanged;
		MainCallActionsViewModel.MainCallViewTypeChanged -= OnMainCallActionModeChanged;
		// Disposes the keypad created in the constructor; the child view models passed in are not
		// disposed here.
		CallKeypadViewModel?.Dispose();
	}

	private void OnMainCallActionModeChanged(MainCallViewType mainCallActionMode)
	{
		UpdateVisibility();
	}

	private void OnTabChanged(TabsEnum currentTab)
	{
		m_currentTab = currentTab;

		UpdateVisibility();
	}

	private void UpdateVisibility()
	{
		try
		{
			// During any call view only the contacts list is shown, with its filter panel.
			// m_currentTab is left unchanged, so returning to None restores the selected tab.
			// Context menus are not closed in this branch.
			if (MainCallActionsViewModel.MainCallViewType != MainCallViewType.None)
			{
				CallsJournalViewModel.IsVisible = false;
				ChatJournalViewModel.IsVisible = false;
				ContactsListViewModel.IsVisible = true;
				EventsViewModel.IsVisible = false;

				FilterPanelViewModel = ContactsListViewModel.FilterPanelViewModel;
			}
			else
			{
				// Leaving the events list calls ResetNew before the switch hides it. Example: the
				// Events tab is shown and Calls is chosen, so EventsViewModel.IsVisible is true,
				// m_currentTab is Calls, ResetNew runs, and the Calls case then hides the events
				// list.
				if (EventsViewModel.IsVisible && m_currentTab != TabsEnum.Events)
				{
					m_eventsService.ResetNew();
				}

				// There is no default case, so a tab value outside these four leaves the flags and
				// the filter panel as they were.
				switch (m_currentTab)
				{
					case TabsEnum.Contacts:
						CallsJournalViewModel.IsVisible = false;
						ChatJournalViewModel.IsVisible = false;
						ContactsListViewModel.IsVisible = true;
						EventsViewModel.IsVisible = false;

						FilterPanelViewModel = ContactsListViewModel.FilterPanelViewModel;
						break;

					case TabsEnum.Calls:
						CallsJournalViewModel.IsVisible = true;
						ChatJournalViewModel.IsVisible = false;
						ContactsListViewModel.IsVisible = false;
						EventsViewModel.IsVisible = false;
						FilterPanelViewModel = CallsJournalViewModel.FilterPanelViewModel;
						break;

					case TabsEnum.Chats:
						CallsJournalViewModel.IsVisible = false;
						ChatJournalViewModel.IsVisible = true;
						ContactsListViewModel.IsVisible = false;
						EventsViewModel.IsVisible = false;
						FilterPanelViewModel = ChatJournalViewModel.FilterPanelViewModel;
						break;

					case TabsEnum.Events:
						CallsJournalViewModel.IsVisible = false;
						ChatJournalViewModel.IsVisible = false;
						ContactsListViewModel.IsVisible = false;
						EventsViewModel.IsVisible = true;

						FilterPanelViewModel = EventsViewModel.FilterPanelViewModel;
						break;
				}

				// After any tab change, the context menus of these three lists are closed, so no
				// menu stays open over a list that is now hidden.
				CallsJournalViewModel.ContextMenuViewModel.CloseMenu();
				ChatJournalViewModel.ContextMenuViewModel.CloseMenu();
				ContactsListViewModel.ContextMenuViewModel.CloseMenu();
			}
		}
		catch (Exception ex)
		{
			// Errors are logged and swallowed, so a failure part way through can leave the
			// visibility flags only partly updated.
			m_logger?.LogError(ex, "Error while updating visibility in MainPageViewModel: " + ex.Message);
		}
	}

	private void OnKeypadCall(string number)
	{
		// The started call is registered in m_jobs under the method name and is not awaited here.
		m_jobs.Add(nameof(CallsService.StartCallAsync), m_callsService.StartCallAsync(number));
	}

	private void OnKeypadTextChanged(string text)
	{
		// Writes into whichever filter panel is current at the time, so keypad text follows tab
		// changes.
		FilterPanelViewModel.Text = text;
	}

	private void OnOpenKeypadCommand(string text)
	{
		// Number is set before IsOpened, so the keypad already holds the text when it opens.
		CallKeypadViewModel.Number = text;
		CallKeypadViewModel.IsOpened = true;
	}

	private readonly CallsService m_callsService;
	private readonly CallsJournalService m_callsJournalService;
	private readonly Command<string> m_openKeypadCommand;
	private readonly EventsService m_eventsService;
	private readonly ILogger<MainPageViewModel> m_logger;
	/// <summary>
	/// Stays null until the first UpdateVisibility assigns a panel.
	/// </summary>
	private FilterPanelViewModel? m_filterPanelViewModel;
	private TabsEnum m_currentTab;
	private Jobs m_jobs;
	/// <summary>
	/// An int rather than a bool, because Interlocked.Exchange works on it; 0 means not initialized
	/// and 1 means initialized.
	/// </summary>
	private int m_isInitialized;
}
