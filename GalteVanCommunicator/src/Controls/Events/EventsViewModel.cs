using System.Collections.Concurrent;
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models.Events;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.Controls.Filters;
using GalteVan.Communicator.Controls.Menu;
using GalteVan.Communicator.Controls.Notifications;
using GalteVan.Communicator.Controls.Primitives.RangeObservable;
using GalteVan.Communicator.Pages;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace GalteVan.Communicator.Controls.Events;

/// <summary>
///     Represents the view model for the events page.
/// </summary>
/// <seealso cref="System.ComponentModel.INotifyPropertyChanged" />
///
public class EventsViewModel : INotifyPropertyChanged, IDisposable
{
	/// <summary>
	///     Initializes a new instance of the <see cref="EventsViewModel" /> class.
	/// </summary>
	/// <param name="callsService">The service for working with the Call History.</param>
	/// <param name="eventsService">The service for working with events.</param>
	/// <param name="jobs">The container for managing jobs execution.</param>
	/// <param name="loggerFactory">The logger factory.</param>
	/// <param name="pageNavigator">The page navigator.</param>
	/// <param name="logger">The logger.</param>
	public EventsViewModel(
		ApplicationTokens applicationTokens,
		CallsService callsService,
		EventsService eventsService,
		Jobs jobs,
		ILoggerFactory loggerFactory,
		PageNavigator pageNavigator,
		ILogger<EventsViewModel> logger)
	{
		m_applicationTokens = applicationTokens;
		m_eventsService = eventsService;
		m_jobs = jobs;
		m_logger = logger;
		m_semaphore = new SemaphoreSlim(1);

		LoggerFactory = loggerFactory;

		EventItems = [];
		m_eventsQueue = [];

		FilterPanelViewModel = new FilterPanelViewModel(callsService, new CommonMenuViewModel(pageNavigator), m_jobs, m_logger)
		{
			Placeholder = "Search events list",
			OnTextChanged = FilterTextChanged
		};

		// The view binds to a single group; every other method reads and edits EventItems.First(),
		// so this one group must exist before any job runs.
		EventItems.Add(new EventsGroupViewModel(EventItems.SynchronizationRoot));
	}

	/// <summary>
	///     Gets the events items.
	/// </summary>
	/// <value>The events items.</value>
	public RangeObservableCollection<EventsGroupViewModel> EventItems { get; private init; }

	/// <summary>
	///     Gets or sets the filter panel view model.
	/// </summary>
	/// <value>The filter panel view model.</value>
	public FilterPanelViewModel FilterPanelViewModel { get; private init; }

	/// <summary>
	///     Gets or sets the visibility of the events page.
	/// </summary>
	/// <value><c>true</c> if the page visible; otherwise, <c>false</c>.</value>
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
	///     Gets the logger factory.
	/// </summary>
	/// <value>The logger factory.</value>
	public ILoggerFactory LoggerFactory { get; }

	/// <summary>
	///     Gets the jobs.
	/// </summary>
	/// <value>The jobs.</value>
	public Jobs Jobs => m_jobs;

	/// <summary>
	///     Occurs when property has been changed.
	/// </summary>
	public event PropertyChangedEventHandler PropertyChanged;

	/// <summary>
	///     Performs initialization operations.
	/// </summary>
	public void Initialize()
	{
		m_jobs.Add("EventsViewModel.InitializeAsync", InitializeAsync());
	}

	/// <summary>
	///    Disposes the instance.
	/// </summary>
	public void Dispose()
	{
		// Only unsubscribes; jobs already queued can still run after this.
		m_eventsService.EventsReceived -= OnEventsReceived;
		m_eventsService.NewWasReset -= OnNewWasReset;
	}

	/// <summary>
	///     Performs initialization for the events view model asynchronously.
	/// </summary>
	private async Task InitializeAsync()
	{
		try
		{
			// Runs before subscribing, so the handlers are attached only after this call succeeds;
			// if it throws, no events are received.
			await m_eventsService.GetLastEventTidAsync().ConfigureAwait(false);

			m_eventsService.EventsReceived += OnEventsReceived;
			m_eventsService.NewWasReset += OnNewWasReset;

			IReadOnlyList<EventItem> savedItems = m_eventsService.GetEventItems();

			// Saved items go through the same queue as live ones, so they are shown marked as new
			// and deduplicated the same way.
			m_eventsQueue.Enqueue(savedItems);

			await OnEventsReceivedAsync().ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			m_logger?.LogError(exception, "Error while initializing EventsViewModel: " + exception.Message);
		}
	}

	/// <summary>
	///     Called when all events are received.
	/// </summary>
	/// <param name="eventItems">The event items.</param>
	private void OnEventsReceived(EventItem[] eventItems)
	{
		// The queue is concurrent because the service may raise this on any thread while a job is
		// draining it.
		m_eventsQueue.Enqueue(eventItems);
		m_jobs.Add("EventsViewModel.OnEventsReceived", OnEventsReceivedAsync());
	}

	/// <summary>
	///     Called when all events are received.
	/// </summary>
	private async Task OnEventsReceivedAsync()
	{
		m_logger?.LogDebug("Processing events received in events view model started, queue: {}.", m_eventsQueue.Count);

		// Checked per item; on shutdown the loop returns mid-batch and the finally block still
		// releases the semaphore.
		CancellationToken localCancellationToken = m_applicationTokens.Stopping;

		// The semaphore serializes this method with filtering and new-mark reset, so only one of
		// them edits the group at a time.
		await m_semaphore.WaitAsync().ConfigureAwait(false);

		m_logger?.LogDebug("Event item count on start: {}.", EventItems.First().Count);

		try
		{
			List<NotificationItemViewModel> newItemsToAdd = [];

			// Drains every queued batch, including ones enqueued by callbacks whose own job is
			// still waiting on the semaphore; those jobs then find the queue empty.
			while (m_eventsQueue.TryDequeue(out IReadOnlyList<EventItem>? eventItems))
			{
				foreach (EventItem eventItem in eventItems)
				{
					if (localCancellationToken.IsCancellationRequested)
					{
						return;
					}

					// If event exists in the list - remove it.
					NotificationItemViewModel? existingItem = EventItems.First().FirstOrDefault(i =>
						i.EventItem.ModuleId == eventItem.ModuleId && i.EventItem.RecordId == eventItem.RecordId);

					if (existingItem != null)
					{
						EventItems.First().Remove(existingItem);
					}

					newItemsToAdd.RemoveAll(i =>
						i.EventItem.ModuleId == eventItem.ModuleId && i.EventItem.RecordId == eventItem.RecordId);

					// If this is not a deleted event, and the event matches the filter - add it to the list as a new event.
					if (!eventItem.IsDeleted && IsItemFiltered(eventItem, FilterPanelViewModel.Text))
					{
						NotificationItemViewModel itemViewModel = new NotificationItemViewModel(eventItem, OnItemClicked)
						{
							IsNew = true
						};

						// Inserting at the head reverses arrival order, so the last received item
						// ends on top; for batches [A,B] then [C] the list gets C,B,A.
						newItemsToAdd.Insert(0, itemViewModel);
					}
				}
			}

			// Add new items to the list.
			if (newItemsToAdd.Count > 0)
			{
				// One range insert instead of per-item inserts keeps the collection to a single
				// change notification.
				EventItems.First().InsertRange(0, newItemsToAdd);
			}

			m_logger?.LogDebug("Event item count on the end: {}.", EventItems.First().Count);
		}
		catch (Exception exception)
		{
			m_logger?.LogError(exception, "Error while processing received items: " + exception.Message);
		}
		finally
		{
			m_semaphore.Release();
		}

		m_logger?.LogDebug("Processing events received in events view model finished.");
	}

	/// <summary>
	///     Called when the filter text has changed.
	/// </summary>
	/// <param name="text">The new filter text.</param>
	private void FilterTextChanged(string text)
	{
		m_jobs.Add("OnEventsReceivedAsync", FilterItemsAsync());
	}

	/// <summary>
	///     Filters the events items asynchronously.
	/// </summary>
	private async Task FilterItemsAsync()
	{
		await m_semaphore.WaitAsync().ConfigureAwait(false);
		try
		{
			string text = FilterPanelViewModel.Text;
			// Filtering rebuilds from the service's full list, so items built here are not marked
			// new; newest tid first.
			List<NotificationItemViewModel> filteredItems = m_eventsService.GetEventItems()
				.Where(e => !e.IsDeleted && IsItemFiltered(e, text))
				.Select(e => new NotificationItemViewModel(e, OnItemClicked))
				.OrderByDescending(e => e.EventItem.Tid)
				.ToList();

			// Update merges by EventItem rather than replacing the collection.
			EventItems.First().Update(filteredItems, i => i.EventItem);

			m_logger.LogDebug("Filtering event items completed. Filter text: '{0}', items count: {1}, filtered items count: {2}",
				text, EventItems.First().Count, filteredItems.Count);
		}
		catch (Exception exception)
		{
			m_logger?.LogError(exception, "Error while filtering items: " + exception.Message);
		}
		finally
		{
			m_semaphore.Release();
		}
	}

	/// <summary>
	///     Determines whether the event item passes the filter.
	/// </summary>
	/// <param name="eventItem">The event item.</param>
	/// <param name="text">The filter text.</param>
	/// <returns>
	///     <c>true</c> if the item passes the filter; otherwise, <c>false</c>.
	/// </returns>
	private bool IsItemFiltered(EventItem eventItem, string text)
	{
		// Null or empty filter text matches every item; a null title never matches non-empty text.
		if (string.IsNullOrEmpty(text))
		{
			return true;
		}

		return eventItem.Title?.Contains(text, StringComparison.OrdinalIgnoreCase) == true;
	}

	/// <summary>
	///     Called when the item is clicked.
	/// </summary>
	/// <param name="eventItemViewModel">The event item view model.</param>
	private void OnItemClicked(NotificationItemViewModel eventItemViewModel)
	{
		try
		{
			m_eventsService.ProcessItemClick(eventItemViewModel.EventItem);
			eventItemViewModel.IsClicked = true;

			// Clearing the marks goes through the service; the list is updated when the service
			// raises NewWasReset.
			m_eventsService.ResetNew();
		}
		catch (Exception exception)
		{
			m_logger.LogError(exception, "Error while processing item clicked: " + exception.Message);
		}
	}

	/// <summary>
	///     Called when the new mark has been reset.
	/// </summary>
	private void OnNewWasReset()
	{
		m_jobs.Add("EventsViewModel.OnNewWasResetAsync", OnNewWasResetAsync());
	}

	/// <summary>
	///     Called when the new mark has been reset.
	/// </summary>
	private async Task OnNewWasResetAsync()
	{
		await m_semaphore.WaitAsync().ConfigureAwait(false);
		try
		{
			foreach (NotificationItemViewModel itemViewModel in EventItems.First())
			{
				itemViewModel.IsNew = false;
			}
		}
		catch (Exception exception)
		{
			m_logger?.LogError(exception, "Error while resetting new items in EventsViewModel: " + exception.Message);
		}
		finally
		{
			m_semaphore.Release();
		}
	}

	private readonly ApplicationTokens m_applicationTokens;

	/// <summary>
	///     The service for working with events.
	/// </summary>
	private readonly EventsService m_eventsService;

	/// <summary>
	///     Jobs.
	/// </summary>
	private readonly Jobs m_jobs;

	/// <summary>
	///     The logger.
	/// </summary>
	private readonly ILogger m_logger;

	/// <summary>
	///     The semaphore.
	/// </summary>
	private readonly SemaphoreSlim m_semaphore;

	/// <summary>
	///     Indicator whether the page is visible.
	/// </summary>
	private bool m_isVisible;

	//Events queue, filled in event callback and emptied in job
	private readonly ConcurrentQueue<IReadOnlyList<EventItem>> m_eventsQueue;
}
