/*
 * Keeps a recycled list of header and item views stacked vertically in an AbsoluteLayout inside a
 * ScrollView. Inserts, removes and rebinds by index only edit m_viewList, the caches or the add
 * queue, and they raise m_isChanged. UpdatePositions then schedules one main-thread pass at a
 * time. That pass builds elements for queued containers, hides cached ones and places listed ones
 * by TranslationY. Removed containers go to per-kind stacks and stay children of the layout, so
 * later inserts of that kind reuse them. Scroll offset and height changes are reported through
 * ScrolledTo and HeightChanged.
 */
using System.Collections.Concurrent;

using Microsoft.Extensions.Logging;

using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.Controls.Primitives.GaltevanCollection;
using GalteVan.Communicator.Pages;

namespace GalteVan.Communicator.Controls.Primitives.GaltevanCollection;

public class GaltevanCollectionViewService : IGaltevanCollectionViewService<VisualElement>
{
  private readonly ScrollView m_scrollView;

  private readonly AbsoluteLayout m_absoluteLayout;

  /// <summary>
  /// Ordered containers currently shown, top to bottom. Guarded by m_mutex because index edits and
  /// the main-thread layout pass both touch it.
  /// </summary>
  private readonly List<ViewContainer<VisualElement>> m_viewList;

  /// <summary>
  /// Containers created without a visual element. UpdateOnMainThread dequeues them and builds their
  /// element from the matching template.
  /// </summary>
  private readonly ConcurrentQueue<ViewContainer<VisualElement>> m_addQueue;

  /// <summary>
  /// Removed header containers kept for reuse. Their elements stay in the layout and are hidden on
  /// the next update pass.
  /// </summary>
  private readonly ConcurrentStack<ViewContainer<VisualElement>> m_headersCache = new();

  /// <summary>
  /// Same as m_headersCache, for item containers.
  /// </summary>
  private readonly ConcurrentStack<ViewContainer<VisualElement>> m_itemsCache = new();

  private readonly object m_mutex;

  /// <summary>
  /// Set by any change that needs a layout pass and cleared at the start of that pass. It is
  /// volatile because caller threads write it and the main thread reads it.
  /// </summary>
  private volatile bool m_isChanged;

  /// <summary>
  /// A 0 or 1 flag swapped with Interlocked, so at most one UpdateOnMainThread is queued at a time.
  /// </summary>
  private int m_isUpdateScheduled;

  private Jobs? m_jobs;

  private DataTemplate? m_itemTemplate;

  private DataTemplate? m_headerTemplate;

  /// <summary>
  /// Y of the first row. Together with m_headerHeight and m_itemHeight it decides every row's
  /// TranslationY.
  /// </summary>
  private int m_firstItemOffset;

  private int m_headerHeight;

  private int m_itemHeight;

  private ILogger? m_logger;

  private string? m_collectionName;

  /// <summary>
  /// Last known vertical scroll offset, from either ScrollTo or the Scrolled event.
  /// </summary>
  private int m_scrolledTo;

  /// <summary>
  /// Applied to the layout's HeightRequest on the next pass.
  /// </summary>
  private int m_contentHeight;

  public GaltevanCollectionViewService(ScrollView scrollView, AbsoluteLayout absoluteLayout)
  {
    m_scrollView = scrollView;
    m_absoluteLayout = absoluteLayout;

    // Start keeps the layout top-aligned at its own requested height rather than filling the
    // ScrollView.
    m_absoluteLayout.VerticalOptions = LayoutOptions.Start;

    m_viewList = new List<ViewContainer<VisualElement>>();
    m_addQueue = new ConcurrentQueue<ViewContainer<VisualElement>>();
    m_mutex = new object();

    m_scrollView.Scrolled += OnScrollViewScrolled;
    m_scrollView.SizeChanged += OnScrollViewSizeChanged;
  }

  public IReadOnlyList<ViewContainer<VisualElement>>? Views => m_viewList;

  public event Action<int>? HeightChanged;

  public event Action<int>? ScrolledTo;

  /// <summary>
  /// Pops a cached header container and rebinds it. If none is cached and a header template is set,
  /// it queues a new container whose element the next update pass builds. Returns null when nothing
  /// is cached and no template is set, or on error.
  /// </summary>
  private ViewContainer<VisualElement>? CreateHeaderView(object? bindingContext)
  {
    try
    {
      if (m_headersCache.TryPop(out var viewContainer))
      {
        SetBindingContext(viewContainer, bindingContext);
        return viewContainer;
      }

      if (m_headerTemplate == null)
        return null;

      var container = new ViewContainer<VisualElement>
      {
        IsHeader = true,
        BindingContext = bindingContext
      };

      // The container is not in m_viewList yet; InsertViewAt adds it, and the flag it raises makes
      // the next pass build the element.
      m_addQueue.Enqueue(container);
      return container;
    }
    catch (Exception ex)
    {
      m_logger?.LogError(ex, "[{CollectionName}] Error creating header view: {ErrorMessage}",
          GetCollectionNameForLog(),
          ex.Message);
      return null;
    }
  }

  /// <summary>
  /// Same flow as CreateHeaderView, using the item cache and item template.
  /// </summary>
  private ViewContainer<VisualElement>? CreateItemView(object? bindingContext)
  {
    try
    {
      if (m_itemsCache.TryPop(out var viewContainer))
      {
        SetBindingContext(viewContainer, bindingContext);
        return viewContainer;
      }

      if (m_itemTemplate == null)
        return null;

      var container = new ViewContainer<VisualElement>
      {
        IsHeader = false,
        BindingContext = bindingContext
      };

      m_addQueue.Enqueue(container);
      return container;
    }
    catch (Exception ex)
    {
      m_logger?.LogError(ex, "[{CollectionName}] Error creating item view: {ErrorMessage}",
          GetCollectionNameForLog(),
          ex.Message);
      return null;
    }
  }

  /// <summary>
  /// Prefers the element's own BindingContext once the element exists. Before the first update pass
  /// it falls back to the container's pending value.
  /// </summary>
  public object? GetBindingContext(ViewContainer<VisualElement>? viewContainer)
  {
    try
    {
      var visualElement = viewContainer?.VisualElement;
      if (visualElement is not null)
        return visualElement.BindingContext;

      return viewContainer?.BindingContext;
    }
    catch (Exception ex)
    {
      m_logger?.LogError(ex, "[{CollectionName}] Error getting binding context: {ErrorMessage}",
          GetCollectionNameForLog(),
          ex.Message);
      return null;
    }
  }

  public int GetScrolledTo()
  {
    return m_scrolledTo;
  }

  /// <summary>
  /// Reuses the container at viewIndex when its kind matches the new entry. Otherwise it swaps it
  /// for a container of the other kind at the same index.
  /// </summary>
  public void Rebind(int viewIndex, GroupListItem groupListItem)
  {
    ViewContainer<VisualElement>? viewContainer = null;
    lock (m_mutex)
    {
      // The List indexer throws ArgumentOutOfRangeException when viewIndex is outside the list.
      viewContainer = m_viewList[viewIndex];
    }

    if (groupListItem.IsGroup == viewContainer.IsHeader)
    {
      SetBindingContext(viewContainer, groupListItem.Item);
      return;
    }

    // Removing first makes the insert land at the same index, and the old container goes to its
    // kind's cache.
    RemoveViewAt(viewIndex);
    InsertViewAt(viewIndex, groupListItem.IsGroup, groupListItem.Item);
  }

  private void ReturnToCache(ViewContainer<VisualElement> viewContainer)
  {
    if (viewContainer.IsHeader)
      m_headersCache.Push(viewContainer);
    else
      m_itemsCache.Push(viewContainer);
  }

  /// <summary>
  /// Accepts only offsets within the current scroll range; for example, content 1000 and view 400
  /// allow 0..600. The offset is stored and reported at once, and the actual scroll runs later on
  /// the main thread. Out-of-range values return false and change nothing.
  /// </summary>
  public bool ScrollTo(int scrollTo)
  {
    double maxScrollY = Math.Max(0, m_scrollView.Content.Height - m_scrollView.Height);
    if (scrollTo >= 0 && scrollTo <= maxScrollY)
    {
      m_scrolledTo = scrollTo;
      ScrolledTo?.Invoke(m_scrolledTo);
      m_jobs.Add("GaltevanCollectionViewService.ScrollToAsync", MainThread.InvokeOnMainThreadAsync(StartScrollAsync));
      return true;
    }

    return false;
  }

  /// <summary>
  /// Only stores the value on the container; the element's BindingContext is synced in the next
  /// update pass. The same reference skips both the write and the flag.
  /// </summary>
  public void SetBindingContext(ViewContainer<VisualElement> viewContainer, object? bindingContext)
  {
    try
    {
      if (viewContainer.BindingContext == bindingContext)
        return;

      viewContainer.BindingContext = bindingContext;
      m_isChanged = true;
    }
    catch (Exception ex)
    {
      m_logger?.LogError(ex, "[{CollectionName}] Error setting binding context", GetCollectionNameForLog());
    }
  }

  /// <summary>
  /// Skips the write when the requested height already matches.
  /// </summary>
  public void SetHeight(int height)
  {
    if (m_scrollView.HeightRequest != height)
      m_scrollView.HeightRequest = height;
  }

  /// <summary>
  /// Only recorded here; the layout's HeightRequest changes on the next update pass.
  /// </summary>
  public void SetContentHeight(int height)
  {
    if (m_contentHeight == height)
      return;

    m_contentHeight = height;
    m_isChanged = true;
  }

  /// <summary>
  /// Produces one line per view: its binding context text, or an empty line when that is null.
  /// </summary>
  public string ViewsToString()
  {
    var delimiter = Environment.NewLine;
    var result = Views?.Select(v => GetBindingContext(v)?.ToString() ?? string.Empty);
    return string.Join(delimiter, result);
  }

  /// <summary>
  /// The List indexer throws for an index outside the list. The removed container is cached rather
  /// than dropped, and its element is hidden on the next pass.
  /// </summary>
  public void RemoveViewAt(int index)
  {
    ViewContainer<VisualElement>? viewContainer = null;
    lock (m_mutex)
    {
      viewContainer = m_viewList[index];
      m_viewList.RemoveAt(index);
    }

    ReturnToCache(viewContainer);
    m_isChanged = true;
  }

  /// <summary>
  /// When no container can be made, nothing is inserted and no change is flagged.
  /// </summary>
  public void InsertViewAt(int index, bool isHeader, object? bindingContext)
  {
    var viewContainer = isHeader
      ? CreateHeaderView(bindingContext)
      : CreateItemView(bindingContext);
    if (viewContainer == null)
      return;

    lock (m_mutex)
    {
      m_viewList.Insert(index, viewContainer);
    }
    m_isChanged = true;
  }

  /// <summary>
  /// Stores the row geometry on every call. It schedules a pass only if the geometry changed or an
  /// earlier edit is still pending, which makes this the call that turns flagged edits into a
  /// visible update.
  /// </summary>
  public void UpdatePositions(int firstItemOffset, int headerHeight, int itemHeight)
  {
    var isChanged = m_firstItemOffset != firstItemOffset
                    || m_headerHeight != headerHeight
                    || m_itemHeight != itemHeight;

    m_firstItemOffset = firstItemOffset;
    m_headerHeight = headerHeight;
    m_itemHeight = itemHeight;

    if (isChanged)
      m_isChanged = true;

    if (!m_isChanged)
      return;

    ScheduleUpdateOnMainThread();
  }

  private void ScheduleUpdateOnMainThread()
  {
    // Exchange returns the previous value, so only the caller that flips 0 to 1 schedules a pass.
    // The flag is reset when the pass finishes.
    if (Interlocked.Exchange(ref m_isUpdateScheduled, 1) == 1)
      return;

    // With a Jobs tracker, the marshal to the main thread is registered as a tracked task. Without
    // one, it is posted to the main thread untracked.
    if (m_jobs is not null)
      m_jobs.Add("GaltevanCollectionViewService.UpdatePositions", Task.Run(async () =>
      {
        await MainThread.InvokeOnMainThreadAsync(UpdateOnMainThread).ConfigureAwait(false);
      }));
    else
      MainThread.BeginInvokeOnMainThread(UpdateOnMainThread);
  }

  public void SetItemTemplate(DataTemplate dataTemplate)
  {
    m_itemTemplate = dataTemplate;
  }

  public void SetHeaderTemplate(DataTemplate dataTemplate)
  {
    m_headerTemplate = dataTemplate;
  }

  public void SetJobs(Jobs jobs)
  {
    m_jobs = jobs;
  }

  public void SetLogger(ILogger logger)
  {
    m_logger = logger;
  }

  public void SetCollectionName(string? collectionName)
  {
    m_collectionName = collectionName;
  }

  private void OnScrollViewScrolled(object? sender, ScrolledEventArgs e)
  {
    try
    {
      // The cast truncates toward zero for both storage and the event.
      var scrollPosition = (int)e.ScrollY;

      // The IsEnabled check avoids building the log call's arguments on every scroll event.
      if (m_logger?.IsEnabled(LogLevel.Trace) == true)
        m_logger?.LogTrace("[{CollectionName}] ScrollView scrolled to: {ScrollY}",
          GetCollectionNameForLog(),
          e.ScrollY);

      m_scrolledTo = scrollPosition;
      ScrolledTo?.Invoke(scrollPosition);
    }
    catch (Exception ex)
    {
      m_logger?.LogError(ex, "[{CollectionName}] Error processing scroll view scrolled: {ErrorMessage}",
          GetCollectionNameForLog(),
          ex.Message);
    }
  }

  private void OnScrollViewSizeChanged(object? sender, EventArgs e)
  {
    try
    {
      m_logger?.LogTrace("[{CollectionName}] ScrollView resized to: {Height}",
          GetCollectionNameForLog(),
          m_scrollView.Height);
      HeightChanged?.Invoke((int)m_scrollView.Height);
    }
    catch (Exception ex)
    {
      m_logger?.LogError(ex, "[{CollectionName}] Error processing scroll view size changed: {ErrorMessage}",
          GetCollectionNameForLog(),
          ex.Message);
    }
  }

  /// <summary>
  /// Runs inside one layout batch. It sets the content height, builds queued elements hidden and
  /// sized to the layout width, and hides cached elements. It then walks m_viewList, placing each
  /// element below the previous one. Example: offset 10, header 40, item 60 and list [header, item,
  /// item] give Y values of 10, 50 and 110.
  /// </summary>
  private void UpdateOnMainThread()
  {
    var isBatchStarted = false;
    try
    {
      m_logger?.LogDebug("[{CollectionName}] Galtevan collection started update on main thread.", GetCollectionNameForLog());

      if (!m_isChanged)
        return;

      // Cleared before the work, so edits made during the pass raise it again and trigger the
      // reschedule in finally.
      m_isChanged = false;

      m_absoluteLayout.BatchBegin();
      isBatchStarted = true;
      if (m_absoluteLayout.HeightRequest != m_contentHeight)
        m_absoluteLayout.HeightRequest = m_contentHeight;

      // Инициализируем новые элементы
      while (m_addQueue.TryDequeue(out var viewContainer))
      {
        // The element kind follows the container. A null template or non-VisualElement content
        // leaves it null, and the placement loop then skips the container.
        viewContainer.VisualElement = viewContainer.IsHeader
            ? m_headerTemplate?.CreateContent() as VisualElement
            : m_itemTemplate?.CreateContent() as VisualElement;

        if (viewContainer.VisualElement != null)
        {
          // Kept hidden until the placement loop positions it, so a new element does not appear
          // before it has its Y.
          viewContainer.VisualElement.IsVisible = false;

          // Устанавливаем ширину по ширине контейнера
          if (m_absoluteLayout.Width > 0)
            viewContainer.VisualElement.WidthRequest = m_absoluteLayout.Width;

          viewContainer.VisualElement.BindingContext = viewContainer.BindingContext;
          m_absoluteLayout.Add(viewContainer.VisualElement);
        }
      }

      // Скрываем элементы из кэшей
      foreach (var viewContainer in m_headersCache)
      {
        // Cached elements remain in the layout, so hiding them is what takes them out of view.
        if (viewContainer.VisualElement.IsVisible)
          viewContainer.VisualElement.IsVisible = false;
      }

      foreach (var viewContainer in m_itemsCache)
      {
        if (viewContainer.VisualElement.IsVisible)
          viewContainer.VisualElement.IsVisible = false;
      }

      // Обновляем вертикальные позиции элементов
      var nextY = m_firstItemOffset;
      lock (m_mutex)
      {
        foreach (var viewContainer in m_viewList)
        {
          // A skipped row adds no height, so later rows move up into its place.
          if (viewContainer.VisualElement is null)
            continue;

          if (viewContainer.VisualElement.TranslationY != nextY)
            viewContainer.VisualElement.TranslationY = nextY;

          // Picks up rebinds made through SetBindingContext, including those on reused cached
          // containers.
          if (viewContainer.VisualElement.BindingContext != viewContainer.BindingContext)
            viewContainer.VisualElement.BindingContext = viewContainer.BindingContext;

          if (!viewContainer.VisualElement.IsVisible)
            viewContainer.VisualElement.IsVisible = true;

          nextY += viewContainer.IsHeader ? m_headerHeight : m_itemHeight;
        }
      }
    }
    catch (Exception ex)
    {
      m_logger?.LogError(ex, "[{CollectionName}] Error updating galtevan collection on main thread", GetCollectionNameForLog());
    }
    finally
    {
      // Committing the batch and releasing the schedule flag in finally runs even after an
      // exception; without the release, no later pass could be scheduled.
      if (isBatchStarted)
        m_absoluteLayout.BatchCommit();

      Interlocked.Exchange(ref m_isUpdateScheduled, 0);

      m_logger?.LogDebug(
        "[{CollectionName}] Galtevan collection finished update on main thread (VisibleElements={VisibleElements}, HeaderCache={HeaderCache}, ItemsCache={ItemsCache}, TotalElements={TotalElements}).",
        GetCollectionNameForLog(),
        m_viewList.Count,
        m_headersCache.Count,
        m_itemsCache.Count,
        m_absoluteLayout.Children.Count);

      // Catches changes flagged during this pass, after the flag was cleared.
      if (m_isChanged)
        ScheduleUpdateOnMainThread();
    }
  }

  /// <summary>
  /// Scrolls without animation to m_scrolledTo as read when this runs, so a later ScrollTo made
  /// before it executes takes effect.
  /// </summary>
  private async Task StartScrollAsync()
  {
    try
    {
      await m_scrollView.ScrollToAsync(0, m_scrolledTo, false);
    }
    catch (Exception ex)
    {
      m_logger?.LogError(ex, "[{CollectionName}] Failed to start scroll in Galtevan collection view service: {ScrollY}",
        GetCollectionNameForLog(),
        m_scrolledTo);
    }
  }

  /// <summary>
  /// Falls back to a fixed label when the name is null, empty or whitespace.
  /// </summary>
  private string GetCollectionNameForLog()
  {
    if (!string.IsNullOrWhiteSpace(m_collectionName))
      return m_collectionName;

    return "Unnamed";
  }
}
