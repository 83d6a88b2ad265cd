/*
 * Keeps a virtualized collection view's render input in sync with its items source, grouping mode,
 * sizes and viewport, and passes each change on to a render coordinator. Most changes run under
 * one lock in the same order: invalidate the coordinator, replace the immutable render input
 * record with an edited copy, then call UpdateViewport or UpdateCollection with the current scroll
 * offset. Collection change events are turned into a flat row position and row count. In flat mode
 * the source itself goes to the group handler; in grouped mode the outer list and each inner list
 * are watched separately. A dictionary caches each list's last known count so that Reset events,
 * which carry no old items, can report how many rows went away.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.Pages;

namespace GalteVan.Communicator.Controls.Primitives.GaltevanCollection
{
	/// <summary>
	/// Service for working with collections for GaltevanCollectionView.
	/// Core coordinates the reactions and interactions between the parts. The rendering work is delegated to the render coordinator.
	/// </summary>
	internal class GaltevanCollectionService<TView> where TView : Microsoft.Maui.IView
	{
		#region Private Fields

		private readonly IGaltevanCollectionViewService<TView> m_viewService;
		/// <summary>
		/// Last known Count of each watched list, keyed by the list object: every group list and,
		/// after SetItemsSource or an IsGrouped change, the source itself. The Reset branch of the
		/// group handler reads it to size the removal.
		/// </summary>
		private readonly Dictionary<object, int> m_mapGroupToCounts;
		private readonly GaltevanCollectionRenderCoordinator<TView> m_renderCoordinator;
		/// <summary>
		/// Guards all state below. CaptureRenderInput takes it again while callers already hold it,
		/// which works because C# lock is reentrant on the same thread.
		/// </summary>
		private readonly object m_manipulationSync = new();

		private bool m_isGrouped;
		private ILogger m_logger;
		/// <summary>
		/// Starts with an empty list accessor, so reads made before SetItemsSource see an empty
		/// list rather than null.
		/// </summary>
		private GaltevanCollectionRenderInput m_renderInput
			= new(0, 1, 0, 0, new ListAccessor(new List<object>()));
		private IList m_itemSource;
		private string m_collectionName;

		#endregion

		#region Init

		public GaltevanCollectionService(IGaltevanCollectionViewService<TView> viewService,
			IGaltevanCollectionScheduler scheduler)
		{
			m_viewService = viewService;
			m_mapGroupToCounts = new Dictionary<object, int>();
			m_renderCoordinator = new GaltevanCollectionRenderCoordinator<TView>(m_viewService, scheduler);

			// View-side height and scroll events drive viewport recalculation from here on.
			m_viewService.HeightChanged += OnViewServiceHeightChanged;
			m_viewService.ScrolledTo += OnViewServiceScrolled;
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Returns the accessor of the current snapshot; RefreshListAccessor swaps in a new one, so
		/// a reference kept by a caller goes stale after any source or grouping change.
		/// </summary>
		public IGroupListAccessor GetListAccessor() => CaptureRenderInput().ListAccessor;

		public GaltevanCollectionRenderPlan GetLastAppliedRenderPlan() =>
			m_renderCoordinator.GetLastAppliedRenderPlan();

		public bool IsGrouped
		{
			get
			{
				lock (m_manipulationSync)
					return m_isGrouped;
			}
			set
			{
				lock (m_manipulationSync)
				{
					if (m_isGrouped != value)
					{
						// Must run before m_isGrouped changes, because unsubscribing picks which
						// handler to detach from m_isGrouped; in the other order the wrong handler
						// would be removed and the old one would keep firing.
						UnsubscribeItemsSourceChanges(m_itemSource, GetListAccessor());
						m_renderCoordinator.Invalidate();

						// Recache
						m_isGrouped = value;
						RefreshListAccessor();

						SubscribeItemsSourceChanges(m_itemSource, GetListAccessor());
						// The flat-mode handler looks up the source's own count on Reset, so the
						// count is cached again after switching mode.
						if (m_itemSource != null)
							m_mapGroupToCounts[m_itemSource] = m_itemSource.Count;
						m_renderCoordinator.UpdateViewport(m_viewService.GetScrolledTo(),
							CaptureRenderInput());
					}
				}
			}
		}

		#endregion

		#region Public Methods

		public void SetAdditionalViewCount(int additionalViewCount)
		{
			lock (m_manipulationSync)
			{
				GaltevanCollectionRenderInput originalRenderCalculationInput = CaptureRenderInput();
				// Setting the same value is a no-op, so the coordinator is not invalidated without
				// need.
				if (originalRenderCalculationInput.AdditionalViewCount != additionalViewCount)
				{
					m_renderCoordinator.Invalidate();

					GaltevanCollectionRenderInput renderCalculationInput = originalRenderCalculationInput with
					{
						AdditionalViewCount = additionalViewCount,
					};
					m_renderInput = renderCalculationInput;
					m_renderCoordinator.UpdateViewport(m_viewService.GetScrolledTo(), renderCalculationInput);
				}
			}
		}

		public void SetHeaderHeight(int height)
		{
			lock (m_manipulationSync)
			{
				GaltevanCollectionRenderInput originalRenderCalculationInput = CaptureRenderInput();
				if (originalRenderCalculationInput.HeaderHeight != height)
				{
					m_renderCoordinator.Invalidate();

					GaltevanCollectionRenderInput renderCalculationInput = originalRenderCalculationInput with
					{
						HeaderHeight = height,
					};
					m_renderInput = renderCalculationInput;
					m_renderCoordinator.UpdateViewport(m_viewService.GetScrolledTo(), renderCalculationInput);
				}
			}
		}

		public void SetItemHeight(int height)
		{
			lock (m_manipulationSync)
			{
				GaltevanCollectionRenderInput originalRenderCalculationInput = CaptureRenderInput();
				if (originalRenderCalculationInput.ItemHeight != height)
				{
					m_renderCoordinator.Invalidate();

					GaltevanCollectionRenderInput renderCalculationInput = originalRenderCalculationInput with
					{
						ItemHeight = height,
					};
					m_renderInput = renderCalculationInput;
					m_renderCoordinator.UpdateViewport(m_viewService.GetScrolledTo(), renderCalculationInput);
				}
			}
		}

		public void SetItemsSource(IList list)
		{
			try
			{
				lock (m_manipulationSync)
				{
					// Assigning the same list instance again does nothing, even if its contents
					// changed, because the check compares references.
					if (ReferenceEquals(m_itemSource, list))
						return;

					m_renderCoordinator.Invalidate();
					// Runs before m_itemSource is replaced, so the handlers come off the old
					// source and the groups of the old accessor.
					UnsubscribeItemsSourceChanges(m_itemSource, GetListAccessor());

					// A null source becomes an empty list, so later code never has to handle a
					// null m_itemSource.
					if (list is null)
						list = new List<object>();
					m_itemSource = list;
					m_mapGroupToCounts.Clear();
					// Only elements that are themselves lists are cached; in grouped mode these
					// are the groups whose Reset needs an old count.
					foreach (object item in m_itemSource)
					{
						if (item is IList groupItems)
							m_mapGroupToCounts[item] = groupItems.Count;
					}
					// In flat mode the source itself goes through the group handler, so its
					// size is cached too.
					m_mapGroupToCounts[m_itemSource] = m_itemSource.Count;

					RefreshListAccessor();
					SubscribeItemsSourceChanges(m_itemSource, GetListAccessor());
					// A new source is reported as a Reset with position and length 0, leaving the
					// coordinator to rebuild from the new input.
					m_renderCoordinator.UpdateCollection(
						m_viewService.GetScrolledTo(),
						CaptureRenderInput(),
						NotifyCollectionChangedAction.Reset,
						0,
						0);
				}
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex,
					"[{CollectionName}] Error setting items source: {ErrorMessage}",
					GetCollectionNameForLog(),
					ex.Message);
			}
		}

		public void SetLoadCommand(ICommand command) => m_renderCoordinator.SetLoadCommand(command);

		public void SetLogger(ILogger logger)
		{
			m_logger = logger;
			m_renderCoordinator.SetLogger(m_logger);
		}

		/// <summary>
		/// Attaches diagnostic name to background service log.
		/// </summary>
		public void SetCollectionName(string collectionName)
		{
			m_collectionName = collectionName;
			m_renderCoordinator.SetCollectionName(collectionName);
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Handles changes inside one group in grouped mode, and changes to the whole source in
		/// flat mode. The +1 in each position skips the group's header row: a group whose header
		/// sits at flat index 5, losing two items from index 2, gives pos 8 and length 2.
		/// </summary>
		private void OnGroupCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			try
			{
				NotifyCollectionChangedAction action = e.Action;
				int pos = 0;
				int length = 0;
				lock (m_manipulationSync)
				{
					m_renderCoordinator.Invalidate();

					RefreshListAccessor();
					IGroupListAccessor listAccessor = GetListAccessor();
					// Taken after the refresh, so the group's header index reflects the current
					// list.
					int groupFlatIndex = listAccessor.IndexOf(sender);

					if (e.Action == NotifyCollectionChangedAction.Remove)
					{
						pos = groupFlatIndex + e.OldStartingIndex + 1;
						length = e.OldItems.Count;
						m_logger?.LogTrace("[{CollectionName}] {RemovedItemsCount} items were removed from {GroupFlatIndex} group collection at {Position} position",
							GetCollectionNameForLog(),
							e.OldItems.Count,
							groupFlatIndex,
							e.OldStartingIndex);
					}
					else if (e.Action == NotifyCollectionChangedAction.Add)
					{
						pos = groupFlatIndex + e.NewStartingIndex + 1;
						length = e.NewItems.Count;
						m_logger?.LogTrace("[{CollectionName}] {AddedItemsCount} items were added to {GroupFlatIndex} group collection at {Position} position",
							GetCollectionNameForLog(),
							e.NewItems.Count,
							groupFlatIndex,
							e.NewStartingIndex);
					}
					else if (e.Action == NotifyCollectionChangedAction.Reset)
					{
						// Reset carries no OldItems, so the cached count stands for what was
						// there, and the event is passed on as a Remove of that many rows just
						// after the header. For example, header 10 with a cached count of 4
						// removes rows 11 to 14.
						int removedItemsCount = m_mapGroupToCounts[sender];
						action = NotifyCollectionChangedAction.Remove;
						pos = groupFlatIndex + 1;
						length = removedItemsCount;
						if (removedItemsCount > 0)
						{
							m_logger?.LogTrace("[{CollectionName}] {GroupFlatIndex} group was reset, {RemovedItemsCount} items were removed",
							GetCollectionNameForLog(), groupFlatIndex, removedItemsCount);
						}
					}
					else
					{
						// For Replace and Move the count is still recached and the coordinator
						// still gets an update, with the original action and position and length
						// 0.
						m_logger?.LogWarning("[{CollectionName}] {Action} action not implemented for group collections in GaltevanCollection",
							GetCollectionNameForLog(),
							e.Action);
					}

					// Recache
					m_mapGroupToCounts[sender] = (sender as IList).Count;

					m_renderCoordinator.UpdateCollection(
						m_viewService.GetScrolledTo(),
						CaptureRenderInput(),
						action,
						pos,
						length);
				}
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex,
					"[{CollectionName}] Error processing group collection changed: {ErrorMessage}",
					GetCollectionNameForLog(),
					ex.Message);
			}
		}


		private void OnMainCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			try
			{
				int pos = 0;
				int length = 0;
				lock (m_manipulationSync)
				{
					m_renderCoordinator.Invalidate();

					// The old accessor is kept so that a Reset can unsubscribe from the groups it
					// still lists.
					IGroupListAccessor listAccessorOld = GetListAccessor();
					RefreshListAccessor();
					IGroupListAccessor listAccessorNew = GetListAccessor();

					if (e.Action == NotifyCollectionChangedAction.Remove)
					{
						m_logger?.LogTrace("[{CollectionName}] {RemovedItemsCount} items were removed from main collection at {Position} position",
							GetCollectionNameForLog(),
							e.OldItems.Count,
							e.OldStartingIndex);
						pos = 0;
						// Removed rows start right after the last row of the group before them: if
						// that group's header is at 3 and it has 2 items, pos is 3 + 2 + 1 = 6.
						// Removal at index 0 starts at row 0.
						if (e.OldStartingIndex > 0)
						{
							IList groupItems = listAccessorNew.GetGroup(e.OldStartingIndex - 1) as IList;
							pos = listAccessorNew.IndexOf(groupItems) + groupItems.Count + 1;
						}
						// Each removed element takes one header row plus its items if it is a
						// list; removing groups of 3 and 0 items gives 4 + 1 = 5 rows.
						length = e.OldItems.Cast<object>().Sum(g => 1 + (g is IList list ? list.Count : 0));
						foreach (object item in e.OldItems)
						{
							UnsubscribeGroupChanges(item);
							m_mapGroupToCounts.Remove(item);
						}
					}
					else if (e.Action == NotifyCollectionChangedAction.Add)
					{
						m_logger?.LogTrace("[{CollectionName}] {AddedItemsCount} items were added to main collection at {Position} position",
							GetCollectionNameForLog(),
							e.NewItems.Count,
							e.NewStartingIndex);
						// Position is the flat header index of the first new group in the
						// refreshed accessor.
						pos = listAccessorNew.IndexOf(e.NewItems[0]);
						length = e.NewItems.Cast<object>().Sum(g => 1 + (g is IList list ? list.Count : 0));
						foreach (object item in e.NewItems)
						{
							SubscribeGroupChanges(item);
							if (item is IList groupItems)
								m_mapGroupToCounts[item] = groupItems.Count;
						}
					}
					else if (e.Action == NotifyCollectionChangedAction.Replace)
					{
						// Replace only moves subscriptions and cache entries; position and length
						// stay 0.
						foreach (object item in e.OldItems)
						{
							UnsubscribeGroupChanges(item);
							m_mapGroupToCounts.Remove(item);
						}
						foreach (object item in e.NewItems)
						{
							SubscribeGroupChanges(item);
							if (item is IList groupItems)
								m_mapGroupToCounts[item] = groupItems.Count;
						}
					}
					else if (e.Action == NotifyCollectionChangedAction.Reset)
					{
						// The old groups are gone from the outer list, so handlers come off the
						// groups of the old accessor and go onto the groups now present.
						UnsubscribeGroupChanges(listAccessorOld);
						m_mapGroupToCounts.Clear();
						SubscribeGroupChanges(listAccessorNew);
						foreach (GroupListItem item in listAccessorNew)
						{
							if (item.IsGroup)
							{
								if (item.Item is IList groupItems)
									m_mapGroupToCounts[item.Item] = groupItems.Count;
							}
						}
					}
					else if (e.Action != NotifyCollectionChangedAction.Move)
					{
						m_logger?.LogWarning("[{CollectionName}] {Action} action not implemented for main collection in GaltevanCollection",
							GetCollectionNameForLog(),
							e.Action);
					}

					m_renderCoordinator.UpdateCollection(
						m_viewService.GetScrolledTo(),
						CaptureRenderInput(),
						e.Action,
						pos,
						length);
				}
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex,
					"[{CollectionName}] Error processing main collection changed: {ErrorMessage}",
					GetCollectionNameForLog(),
					ex.Message);
			}
		}

		/// <summary>
		/// Stores the new viewport height and updates the rendered viewport.
		/// </summary>
		private void OnViewServiceHeightChanged(int height)
		{
			try
			{
				m_logger?.LogTrace("[{CollectionName}] Height changed: {Height}", GetCollectionNameForLog(), height);
				lock (m_manipulationSync)
				{
					// Only Height changes; the rest of the snapshot is kept.
					GaltevanCollectionRenderInput renderCalculationInput
						= CaptureRenderInput() with
						{
							Height = height,
						};
					m_renderInput = renderCalculationInput;
					m_renderCoordinator.UpdateViewport(m_viewService.GetScrolledTo(), renderCalculationInput);
				}
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex,
					"[{CollectionName}] Error processing view service height changed: {ErrorMessage}",
					GetCollectionNameForLog(),
					ex.Message);
			}
		}

		/// <summary>
		/// Rebinds data items to views members on scrolling.
		/// </summary>
		private void OnViewServiceScrolled(int scrollY)
		{
			try
			{
				// Scrolling fires often, so the trace call is skipped entirely unless trace
				// logging is on.
				if (m_logger?.IsEnabled(LogLevel.Trace) == true)
					m_logger?.LogTrace("[{CollectionName}] Scrolled: {ScrollY}",
						GetCollectionNameForLog(),
						scrollY);
				// No outer lock here; the snapshot is read under the lock inside
				// CaptureRenderInput.
				m_renderCoordinator.UpdateViewport(scrollY, CaptureRenderInput());
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex,
					"[{CollectionName}] Error processing view service scrolled {ScrollY}: {ErrorMessage}",
					GetCollectionNameForLog(),
					scrollY,
					ex.Message);
			}
		}

		private void SubscribeItemsSourceChanges(IList itemSource, IGroupListAccessor listAccessor)
		{
			try
			{
				// A source that does not implement INotifyCollectionChanged gets no handler, so
				// its later changes are never seen.
				if (itemSource is INotifyCollectionChanged notifyCollectionChanged)
				{
					// Grouped mode watches the outer list for added or removed groups and each
					// group for item changes; flat mode treats the whole source as one group.
					if (m_isGrouped)
					{
						notifyCollectionChanged.CollectionChanged += OnMainCollectionChanged;
						SubscribeGroupChanges(listAccessor);
					}
					else
					{
						notifyCollectionChanged.CollectionChanged += OnGroupCollectionChanged;
					}
				}
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex,
					"[{CollectionName}] Error subscribing items source changed: {ErrorMessage}",
					GetCollectionNameForLog(),
					ex.Message);
			}
		}

		private void UnsubscribeItemsSourceChanges(IList itemSource, IGroupListAccessor listAccessor)
		{
			try
			{
				if (itemSource != null)
				{
					if (itemSource is INotifyCollectionChanged notifyCollectionChanged)
					{
						if (m_isGrouped)
						{
							notifyCollectionChanged.CollectionChanged -= OnMainCollectionChanged;
							UnsubscribeGroupChanges(listAccessor);
						}
						else
						{
							notifyCollectionChanged.CollectionChanged -= OnGroupCollectionChanged;
						}
					}
				}
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex,
					"[{CollectionName}] Error unsubscribing items source changed: {ErrorMessage}",
					GetCollectionNameForLog(),
					ex.Message);
			}
		}

		/// <summary>
		/// Walks the flat rows and subscribes only to header rows whose item raises change
		/// notifications.
		/// </summary>
		private void SubscribeGroupChanges(IGroupListAccessor listAccessor)
		{
			foreach (GroupListItem item in listAccessor)
			{
				if (item.IsGroup)
				{
					SubscribeGroupChanges(item.Item);
				}
			}
		}

		private void SubscribeGroupChanges(object group)
		{
			if (group is INotifyCollectionChanged notifyCollectionChanged)
				notifyCollectionChanged.CollectionChanged += OnGroupCollectionChanged;
		}

		private void UnsubscribeGroupChanges(IGroupListAccessor listAccessor)
		{
			foreach (GroupListItem item in listAccessor)
			{
				if (item.IsGroup)
				{
					UnsubscribeGroupChanges(item.Item);
				}
			}
		}

		private void UnsubscribeGroupChanges(object group)
		{
			if (group is INotifyCollectionChanged notifyCollectionChanged)
				notifyCollectionChanged.CollectionChanged -= OnGroupCollectionChanged;
		}

		/// <summary>
		/// Recalculates <see cref="m_renderInput"/> basing on current <see cref="m_itemSource"/> and <see cref="m_isGrouped"/> fields.
		/// </summary>
		private void RefreshListAccessor()
		{
			IGroupListAccessor listAccessor;
			// Callers hold m_manipulationSync around this read-modify-write of m_renderInput, so
			// the swap cannot interleave with another update.
			if (!m_isGrouped)
			{
				listAccessor = new ListAccessor(m_itemSource);
			}
			else
			{
				listAccessor = new GroupListAccessor(m_itemSource);
			}

			// Replace old prepared render input with new `ListAccessor`
			m_renderInput = CaptureRenderInput() with
			{
				ListAccessor = listAccessor,
			};
		}

		#endregion

		/// <summary>
		/// The record is replaced and never edited in place, so a returned snapshot stays
		/// consistent after later changes.
		/// </summary>
		private GaltevanCollectionRenderInput CaptureRenderInput()
		{
			lock (m_manipulationSync)
				return m_renderInput;
		}

		/// <summary>
		/// A null or blank name is logged as "Unnamed".
		/// </summary>
		private string GetCollectionNameForLog() =>
			!string.IsNullOrWhiteSpace(m_collectionName) ? m_collectionName : "Unnamed";
	}
}
