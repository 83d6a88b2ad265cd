using System.Diagnostics;

using Microsoft.Extensions.Logging;

using GalteVan.Communicator.Behaviors;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.Controls.BackgroundFrames;
using GalteVan.Communicator.Controls.Headers;

using GlobalStopwatch = GalteVan.Communicator.BusinessLogic.GlobalStopwatch;
#if WINDOWS
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;
#endif

namespace GalteVan.Communicator.Pages;

/// <summary>
/// Главная страница.
/// </summary>
public class MainPage : ContentPage
{
	/// <summary>
	/// Конструктор.
	/// </summary>
	/// <param name="applicationLifetime"></param>
	/// <param name="jobs"></param>
	/// <param name="logger"></param>
	/// <param name="mainPageViewModel"></param>
	public MainPage(
		ApplicationLifetime applicationLifetime,
		Jobs jobs,
		ILogger<MainPage> logger,
		MainPageViewModel mainPageViewModel)
	{
		logger.LogDebug($"MainPage ctr (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");

		m_applicationLifetime = applicationLifetime;
		m_jobs = jobs;
		m_logger = logger;
		m_mainPageViewModel = mainPageViewModel;
		m_filterPanelView = new();
		m_tabsView = new();
		// The binding context is set before InitializeComponent, so the bindings typed on
		// MainPageViewModel resolve when they are created.
		BindingContext = m_mainPageViewModel;

		InitializeComponent();

		Loaded += OnLoaded;
		SizeChanged += OnSizeChanged;
		m_mainPageViewModel.MainCallActionsViewModel.MainCallViewTypeChanged += OnMainCallViewTypeChanged;
		m_mainPageViewModel.ContactsListViewModel.InitialRealDataUpdated += OnInitialContactsDataUpdated;
		m_mainPageViewModel.TabsViewModel.TabChanged += OnTabChanged;

		// Typing while the page has focus is routed to the filter entry.
		Behaviors.Add(new TypingFocusBehavior() { TargetEntry = m_filterPanelView.FilterEntry });

		// View-model initialization runs on a pool thread so the constructor returns at once. The
		// task is registered in m_jobs.
		m_jobs.Add(nameof(MainPage) + ".ctr", Task.Run(m_mainPageViewModel.Initialize));

		UILogger.LogDebug($"MainPage ctr end (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");
	}

	private void InitializeComponent()
	{
		m_mainLayout = new GridWithClickableLayout()
		{
			RowDefinitions =
			{
				new RowDefinition() { Height = GridLength.Auto }, // Изменения в фильтрах
				new RowDefinition() { Height = GridLength.Auto }, // Ошибки
				new RowDefinition() { Height = GridLength.Auto }, // Текущий пользователь
				new RowDefinition() { Height = GridLength.Auto }, // Разделитель
				new RowDefinition() { Height = GridLength.Star }, // Списки
				new RowDefinition() { Height = GridLength.Auto }, // Панель ввода
				new RowDefinition() { Height = GridLength.Auto }, // Кеипад
				new RowDefinition() { Height = GridLength.Auto }, // Панель переключения дополнительных вкладок
			}
		};

		InitializeMainLayout(m_mainLayout);

		Content = m_mainLayout;

	}

	private void InitializeMainLayout(Grid parent)
	{
		var mainContainerSeparatorBoxView = new BoxView()
		{
			BackgroundColor = Application.Current!.Resources.TryGetOrDefault<Color>("TablesSeparator"),
			HeightRequest = 1
		};

		Grid.SetRow(mainContainerSeparatorBoxView, 0);

		parent.Children.Add(mainContainerSeparatorBoxView);

		var currentUserView = new CurrentUserView()
		{
			BindingContext = m_mainPageViewModel.CurrentUserViewModel
		};

		Grid.SetRow(currentUserView, 2);

		parent.Children.Add(currentUserView);

		var currentUserSeparatorBoxView = new BoxView()
		{
			BackgroundColor = Application.Current!.Resources.TryGetOrDefault<Color>("TablesSeparator"),
			HeightRequest = 1,
			VerticalOptions = LayoutOptions.Start,
		};

		currentUserSeparatorBoxView.SetBinding(
			VisualElement.IsVisibleProperty,
			static (MainPageViewModel viewModel) => viewModel.CurrentUserViewModel.IsVisible);

		Grid.SetRow(currentUserSeparatorBoxView, 3);

		parent.Children.Add(currentUserSeparatorBoxView);

		m_listsGrid = [];

		// A top margin of -1 pulls the contacts list up by one unit into the row above.
		m_listsGrid.Children.Add(new Controls.Contacts.ContactsListView()
		{
			BindingContext = m_mainPageViewModel.ContactsListViewModel,
			Margin = new Thickness(0, -1, 0, 0),
		});

		Grid.SetRow(m_listsGrid, 4);

		parent.Children.Add(m_listsGrid);

		m_tabsView.BindingContext = m_mainPageViewModel.TabsViewModel;

		Grid.SetRow(m_tabsView, 3);

		parent.Children.Add(m_tabsView);

		// The filter panel's context follows FilterPanelViewModel, which the view model swaps per
		// tab.
		m_filterPanelView.SetBinding(
			BindingContextProperty,
			static (MainPageViewModel viewModel) => viewModel.FilterPanelViewModel);

		Grid.SetRow(m_filterPanelView, 5);

		parent.Children.Add(m_filterPanelView);

		var controlPanelSeparatorBoxView = new BoxView()
		{
			BackgroundColor = Application.Current!.Resources.TryGetOrDefault<Color>("TablesSeparator"),
			HeightRequest = 1,
			VerticalOptions = LayoutOptions.Start
		};

		Grid.SetRow(controlPanelSeparatorBoxView, 5);

		parent.Children.Add(controlPanelSeparatorBoxView);
	}

	private void AddMinorViews()
	{
		var alertMessageList = new Controls.Alerts.AlertMessageList()
		{
			BindingContext = m_mainPageViewModel.AlertMessageListViewModel
		};

		Grid.SetRow(alertMessageList, 1);

		m_mainLayout.Children.Add(alertMessageList);

		m_listsGrid.Children.Add(new Controls.Chats.ChatJournalView()
		{
			BindingContext = m_mainPageViewModel.ChatJournalViewModel
		});

		m_listsGrid.Children.Add(new Controls.CallsJournal.CallsJournalView()
		{
			BindingContext = m_mainPageViewModel.CallsJournalViewModel
		});

		m_listsGrid.Children.Add(new Controls.Events.EventsView()
		{
			BindingContext = m_mainPageViewModel.EventsViewModel
		});

		var callKeypadView = new Controls.Calls.DesktopCallKeypadView()
		{
			BindingContext = m_mainPageViewModel.CallKeypadViewModel
		};

		Grid.SetRow(callKeypadView, 5);

		m_mainLayout.Children.Add(callKeypadView);

		var callsContainerView = new Controls.Calls.CallsContainerView()
		{
			BackgroundColor = Microsoft.Maui.Graphics.Colors.White,
			BindingContext = m_mainPageViewModel.CallsContainerViewModel
		};

		Grid.SetRow(callsContainerView, 2);

		m_mainLayout.Children.Add(callsContainerView);
	}

	private void OnMainCallViewTypeChanged(MainCallViewType newValue)
	{
		// The event may be raised off the UI thread, so the change to IsVisible is dispatched.
		Dispatcher.Dispatch(UpdateTabsVisibility);
	}

	private void UpdateTabsVisibility()
	{
		// Tabs show only while no call view is active.
		m_tabsView.IsVisible = m_mainPageViewModel.MainCallActionsViewModel.MainCallViewType == MainCallViewType.None;
	}

	private void OnTabChanged(TabsEnum tabEnum)
	{
		// Focus is queued only when the filter entry already has a WinUI TextBox behind it. The
		// dispatched call checks again, because the handler can change before it runs.
#if WINDOWS
		if (m_filterPanelView.FilterEntry?.Handler?.PlatformView is TextBox)
		{
			Dispatcher.Dispatch(FocusAndSelectAll);
		}
#endif
	}

	private void FocusAndSelectAll()
	{
#if WINDOWS
		if (m_filterPanelView.FilterEntry?.Handler?.PlatformView is TextBox textBox)
		{
			textBox.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
			textBox.SelectAll();
		}
#endif
	}

	private void OnSizeChanged(object? sender, EventArgs e)
	{
		// The page can report a zero or negative size before layout. Those reports are ignored
		// until a real size arrives.
		if (Width <= 0 || Height <= 0)
		{
			return;
		}

		// This is one-shot. Later resizes must not set the flag again or re-enter the start-up
		// tail.
		SizeChanged -= OnSizeChanged;

		m_logger.LogDebug($"MainPage size changed (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");

		lock (m_initialTailSync)
		{
			m_hasPositiveSize = true;
		}

		TryStartInitialTail();
	}

	private void OnInitialContactsDataUpdated()
	{
		// The handler unsubscribes first, so only the initial contacts update counts toward
		// start-up.
		m_mainPageViewModel.ContactsListViewModel.InitialRealDataUpdated -= OnInitialContactsDataUpdated;

		lock (m_initialTailSync)
		{
			m_isInitialContactsDataUpdated = true;
		}

		TryStartInitialTail();
	}

	/// <summary>
	/// Запускает хвост старта, когда и данные обновились, и окно показано на экране.
	/// </summary>
	private async Task StartInitialTailAsync()
	{
		// The 200 ms pause runs on a pool thread. ConfigureAwait(false) keeps the lifetime and
		// view-model calls below off the UI thread.
		await Task.Delay(200).ConfigureAwait(false);

		m_logger.LogDebug($"Main page initial tail started (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");

		m_applicationLifetime.OnLoaded();
		m_mainPageViewModel.OnLoaded();
		// AddMinorViews changes the visual tree, so it is sent back through the dispatcher.
		// Alerts, the chat, call and event journals, the keypad and the calls container stay
		// absent until then.
		Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(200), AddMinorViews);

		m_logger.LogDebug($"Main page initial tail finished (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");
	}

	private void TryStartInitialTail()
	{
		lock (m_initialTailSync)
		{
			// The start-up tail runs exactly once, and only after two things: the window has a
			// positive size and the first real contacts data has arrived. These can come in either
			// order and from different threads, so both flags and the started flag are read and
			// set under one lock. Only one caller can pass this check.
			if (!m_hasPositiveSize || !m_isInitialContactsDataUpdated || m_isInitialTailStarted)
				return;

			m_isInitialTailStarted = true;
		}

		m_jobs.Add(nameof(MainPage) + "." + nameof(TryStartInitialTail), Task.Run(StartInitialTailAsync));
	}

	private void OnLoaded(object? sender, EventArgs e)
	{
		m_logger.LogDebug($"MainPage loaded (from start: {GlobalStopwatch.Stopwatch.ElapsedMilliseconds})");

		Loaded -= OnLoaded;
	}

	private bool m_hasPositiveSize;
	private bool m_isInitialContactsDataUpdated;
	private bool m_isInitialTailStarted;
	private readonly object m_initialTailSync = new object();
	private readonly ApplicationLifetime m_applicationLifetime;
	private readonly Jobs m_jobs;
	private readonly ILogger m_logger;
	private readonly MainPageViewModel m_mainPageViewModel;
	private readonly Controls.Filters.FilterPanelView m_filterPanelView;
	private readonly Controls.Tabs.TabsView m_tabsView;
	private Grid m_mainLayout;
	private Grid m_listsGrid;
}
