/*
 * Turns viewport and collection changes into render plans off the UI thread and applies the newest
 * plan on the UI thread. Callers publish a versioned request under m_renderRequestSync. At most
 * one background worker at a time takes the latest request, computes item offsets and the window
 * of positions to realize, and puts the plan in a single pending slot. At most one UI callback at
 * a time takes that plan, drops it if Invalidate has advanced the generation or the accessor
 * changed, and passes it to GaltevanCollectionManipulationService before recording it as last
 * applied. A load command fires when the viewport nears the content end.
 */
using System;
using System.Collections.Specialized;
using System.Threading;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using GalteVan.Communicator.Pages;

namespace GalteVan.Communicator.Controls.Primitives.GaltevanCollection;

internal sealed class GaltevanCollectionRenderCoordinator<TView> where TView : IView
{
    /// <summary>
    /// Distance between the viewport bottom and the content end below which the load command
    /// executes.
    /// </summary>
    private const int LOAD_THRESHOLD = 100;

    private readonly IGaltevanCollectionViewService<TView> m_viewService;
    private readonly IGaltevanCollectionScheduler m_scheduler;
    /// <summary>
    /// Guards m_pendingRenderPlan only.
    /// </summary>
    private readonly object m_renderPlanSync = new();
    /// <summary>
    /// Guards the requested render request, its version bump and m_lastAppliedRenderPlan.
    /// </summary>
    private readonly object m_renderRequestSync = new();
    private ILogger? m_logger;
    private ICommand? m_loadCommand;
    private string? m_collectionName;
    /// <summary>
    /// Latest published request, overwritten by each publish; version 0 means nothing published
    /// yet.
    /// </summary>
    private GaltevanCollectionRenderRequest m_requestedRenderRequest;
    /// <summary>
    /// Single slot between worker and UI callback; a newer plan replaces an unapplied one.
    /// </summary>
    private GaltevanCollectionRenderPlan? m_pendingRenderPlan;
    private IGroupListAccessor? m_layoutListAccessor;
    /// <summary>
    /// Prefix sums of row heights: entry i is the top of item i and entry m_layoutCount the total
    /// height. The array is reused and can be longer than m_layoutCount + 1.
    /// </summary>
    private int[] m_layoutOffsets = Array.Empty<int>();
    private GaltevanCollectionRenderPlan? m_lastAppliedRenderPlan;
    private int m_layoutCount;
    private int m_layoutHeaderHeight;
    private int m_layoutItemHeight;

    /// <summary>
    /// 0/1 flags swapped with Interlocked so at most one worker and one UI apply are queued at
    /// once.
    /// </summary>
    private int m_isWorkerScheduled;
    private int m_isRenderApplyScheduled;
    /// <summary>
    /// Content height of the latest computed plan, written by the worker and read by
    /// TryExecuteLoadCommand.
    /// </summary>
    private int m_latestContentHeight;
    /// <summary>
    /// Incremented by Invalidate; plans stamped with an older value are not applied.
    /// </summary>
    private long m_renderGeneration;
    private long m_renderRequestVersion;

    public GaltevanCollectionRenderCoordinator(IGaltevanCollectionViewService<TView> viewService, IGaltevanCollectionScheduler scheduler)
    {
        m_viewService = viewService;
        m_scheduler = scheduler;
    }

    public void SetLoadCommand(ICommand? command)
    {
        m_loadCommand = command;
    }

    public void SetLogger(ILogger? logger)
    {
        m_logger = logger;
    }

    public void SetCollectionName(string? collectionName)
    {
        m_collectionName = collectionName;
    }

    public void UpdateViewport(int scrollY, GaltevanCollectionRenderInput input)
    {
        lock (m_renderRequestSync)
        {
            PublishRenderRequest(scrollY, null, input);
        }

        ScheduleWorker();

        // Uses the last computed content height, not the plan this request will produce.
        TryExecuteLoadCommand(scrollY, Math.Max(0, input.Height), input.ListAccessor);
    }

    public void UpdateCollection(int scrollY, GaltevanCollectionRenderInput input, NotifyCollectionChangedAction action, int firstChangedItemIndex, int changedItemsCount)
    {
        lock (m_renderRequestSync)
        {
            long currentGeneration = Volatile.Read(ref m_renderGeneration);
            // An anchor is carried over only from a request published exactly one Invalidate ago,
            // so a request not yet processed keeps its intended top item.
            int? preservedAnchor = m_requestedRenderRequest.Version > 0L
                                   && m_requestedRenderRequest.Generation == currentGeneration - 1L
                ? m_requestedRenderRequest.AnchoredFirstVisibleIndex
                : null;
            // Top item to adjust: the carried anchor, else the applied plan's first visible item,
            // else 0.
            int preservedFirstVisibleIndex = preservedAnchor ?? m_lastAppliedRenderPlan?.FirstVisibleIndex ?? 0;
            int? anchoredFirstVisibleIndex = preservedAnchor;
            if (action == NotifyCollectionChangedAction.Reset)
            {
                anchoredFirstVisibleIndex = 0;
            }
            else if (m_lastAppliedRenderPlan == null || m_lastAppliedRenderPlan.Value.TargetViewCount <= 0)
            {
                // With nothing rendered there is no top item to hold, so the plan follows the
                // scroll offset.
                anchoredFirstVisibleIndex = null;
            }
            else if (action == NotifyCollectionChangedAction.Add && firstChangedItemIndex <= preservedFirstVisibleIndex)
            {
                // Example: top item 20 and 3 items added at index 5 give anchor 23, keeping the
                // same item on top.
                anchoredFirstVisibleIndex = preservedFirstVisibleIndex + changedItemsCount;
            }
            else if (action == NotifyCollectionChangedAction.Remove && firstChangedItemIndex <= preservedFirstVisibleIndex)
            {
                // Only items removed before the top shift it. Example: top 20 and 5 removed from
                // 18 give min(2, 5) = 2, so anchor 18; changes after the top keep the carried
                // anchor.
                int removedBeforeTop = Math.Min(preservedFirstVisibleIndex - firstChangedItemIndex, changedItemsCount);
                anchoredFirstVisibleIndex = preservedFirstVisibleIndex - removedBeforeTop;
            }

            PublishRenderRequest(scrollY, anchoredFirstVisibleIndex, input);
        }

        ScheduleWorker();
    }

    /// <summary>
    /// Called under m_renderRequestSync. Negative inputs are clamped to 0, and the version is
    /// written last with Volatile.Write because the worker compares it outside the lock.
    /// </summary>
    private void PublishRenderRequest(int scrollY, int? anchoredFirstVisibleIndex, GaltevanCollectionRenderInput input)
    {
        long version = m_renderRequestVersion + 1;
        m_requestedRenderRequest = new GaltevanCollectionRenderRequest(version, Volatile.Read(ref m_renderGeneration), Math.Max(0, scrollY), anchoredFirstVisibleIndex, Math.Max(0, input.Height), Math.Max(0, input.AdditionalViewCount), Math.Max(0, input.HeaderHeight), Math.Max(0, input.ItemHeight), input.ListAccessor);
        Volatile.Write(ref m_renderRequestVersion, version);
    }

    public void Invalidate()
    {
        // Makes any plan from the old generation fail the check in ApplyPendingRenderPlan; the
        // queued plan is also dropped.
        Interlocked.Increment(ref m_renderGeneration);
        lock (m_renderPlanSync)
        {
            m_pendingRenderPlan = null;
        }
    }

    private void ScheduleWorker()
    {
        // Only the caller that flips the flag from 0 to 1 queues the worker; a running worker
        // picks up newer versions itself.
        if (Interlocked.Exchange(ref m_isWorkerScheduled, 1) == 1)
            return;

        try
        {
            m_scheduler.ScheduleBackground(ProcessPendingRenderRequests);
        }
        catch (Exception e)
        {
            // Clears the flag so a later request can try scheduling again.
            Interlocked.Exchange(ref m_isWorkerScheduled, 0);
            m_logger?.LogError(e, "[{CollectionName}] Error scheduling collection background calculation: {ErrorMessage}", GetCollectionNameForLog(), e.Message);
        }
    }

    private void ProcessPendingRenderRequests()
    {
        long lastProcessedVersion = 0;
        try
        {
            while (true)
            {
                GaltevanCollectionRenderRequest request = CaptureRenderRequest();
                lastProcessedVersion = request.Version;
                if (lastProcessedVersion == 0L)
                    break;

                GaltevanCollectionRenderPlan plan = CreateRenderPlan(request);
                Volatile.Write(ref m_latestContentHeight, plan.ContentHeight);

                // If a newer request arrived while this plan was computed, the plan is discarded
                // and the loop recomputes.
                if (Volatile.Read(ref m_renderRequestVersion) == lastProcessedVersion)
                {
                    if (!IsAlreadyApplied(plan))
                        PublishRenderPlan(plan);

                    // Stops only if still the latest; otherwise loops for the newer request.
                    if (Volatile.Read(ref m_renderRequestVersion) == lastProcessedVersion)
                        break;
                }
            }
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, "[{CollectionName}] Error calculating collection viewport in background: {ErrorMessage}", GetCollectionNameForLog(), e.Message);
        }
        finally
        {
            Interlocked.Exchange(ref m_isWorkerScheduled, 0);
            // A request published after the last check but before the flag cleared found the flag
            // set and queued nothing, so it is picked up here.
            if (Volatile.Read(ref m_renderRequestVersion) != lastProcessedVersion)
                ScheduleWorker();
        }
    }

    private GaltevanCollectionRenderRequest CaptureRenderRequest()
    {
        lock (m_renderRequestSync)
        {
            return m_requestedRenderRequest;
        }
    }

    private GaltevanCollectionRenderPlan CreateRenderPlan(GaltevanCollectionRenderRequest request)
    {
        EnsureLayout(request);

        int layoutTotalHeight = m_layoutCount == 0 ? 0 : m_layoutOffsets[m_layoutCount];
        // An anchor overrides the scroll offset and maps to its item's top; either is capped at
        // the maximum scroll, total minus viewport height, or 0 when content is shorter.
        int clampedScrollY = Math.Min(request.AnchoredFirstVisibleIndex.HasValue
            ? m_layoutOffsets[Math.Clamp(request.AnchoredFirstVisibleIndex.Value, 0, m_layoutCount)]
            : request.ScrollY, Math.Max(0, layoutTotalHeight - request.Height));

        int firstVisibleIndex = 0;
        int firstBoundIndex = 0;
        int targetCount = 0;

        if (m_layoutCount > 0)
        {
            firstVisibleIndex = FindItemAtPosition(clampedScrollY, layoutTotalHeight);

            int itemsBelowOffset = clampedScrollY + request.Height;
            int itemsBelowIndex = FindItemAtPosition(itemsBelowOffset, layoutTotalHeight);

            // The item at the bottom edge counts only when it starts above that edge, so the index
            // becomes one past it.
            if (m_layoutOffsets[itemsBelowIndex] < itemsBelowOffset)
                itemsBelowIndex++;

            // Example: 100 items of 50, height 400, scroll 120, additional 2: first visible 2,
            // bottom 520 hits item 10 starting at 500, so 11; first bound 0, last bound 12, target
            // 13 views with 2 above the top.
            firstBoundIndex = Math.Max(0, firstVisibleIndex - request.AdditionalViewCount);

            int lastBoundIndex = Math.Min(itemsBelowIndex + request.AdditionalViewCount - 1, m_layoutCount - 1);
            targetCount = Math.Max(0, Math.Min(lastBoundIndex - firstBoundIndex + 1, m_layoutCount - firstBoundIndex));
        }

        int firstItemOffset = m_layoutOffsets.Length == 0 ? 0 : m_layoutOffsets[firstBoundIndex];
        // ShouldCorrectScroll is set whenever the anchor or the cap moved the scroll from the
        // requested value.
        return new GaltevanCollectionRenderPlan(request, clampedScrollY, layoutTotalHeight, firstVisibleIndex, firstVisibleIndex - firstBoundIndex, targetCount, firstItemOffset, clampedScrollY != request.ScrollY);
    }

    private void EnsureLayout(GaltevanCollectionRenderRequest request)
    {
        // Offsets are rebuilt only when the accessor reference or either row height differs from
        // the cached values.
        if (ReferenceEquals(m_layoutListAccessor, request.ListAccessor) && m_layoutHeaderHeight == request.HeaderHeight && m_layoutItemHeight == request.ItemHeight)
            return;
        m_layoutListAccessor = request.ListAccessor;
        m_layoutHeaderHeight = request.HeaderHeight;
        m_layoutItemHeight = request.ItemHeight;
        m_layoutCount = request.ListAccessor?.Count() ?? 0;

        if (m_layoutOffsets.Length < m_layoutCount + 1)
            m_layoutOffsets = new int[m_layoutCount + 1];

        m_layoutOffsets[0] = 0;
        for (int i = 0; i < m_layoutCount; i++)
        {
            GroupListItem? item = request.ListAccessor!.Get(i);
            // Example: header 40, item 60 and a group, item, item list give offsets 0, 40, 100,
            // 160.
            m_layoutOffsets[i + 1] = m_layoutOffsets[i] + (item?.IsGroup == true ? request.HeaderHeight : request.ItemHeight);
        }
    }

    private int FindItemAtPosition(int position, int layoutTotalHeight)
    {
        if (m_layoutCount == 0)
            return 0;

        if (position <= 0)
            return 0;

        if (position >= layoutTotalHeight)
            return m_layoutCount - 1;

        // Finds the smallest index whose next offset exceeds position, which is the item whose
        // span contains it. Example: offsets 0, 50, 100, 150 and position 120 give 2.
        int low = 0;
        int high = m_layoutCount - 1;
        while (low < high)
        {
            int middle = low + (high - low) / 2;
            if (m_layoutOffsets[middle + 1] <= position)
                low = middle + 1;
            else
                high = middle;
        }
        return low;
    }

    private bool IsAlreadyApplied(GaltevanCollectionRenderPlan plan)
    {
        lock (m_renderRequestSync)
        {
            // A plan matching the applied one in accessor, generation and window is not
            // republished unless it needs a scroll correction.
            return m_lastAppliedRenderPlan is { } applied
                   && !plan.ShouldCorrectScroll
                   && ReferenceEquals(applied.Request.ListAccessor, plan.Request.ListAccessor)
                   && applied.Request.Generation == plan.Request.Generation
                   && applied.FirstBoundIndex == plan.FirstBoundIndex
                   && applied.FirstVisibleIndex == plan.FirstVisibleIndex
                   && applied.TargetViewCount == plan.TargetViewCount;
        }
    }

    private void PublishRenderPlan(GaltevanCollectionRenderPlan plan)
    {
        lock (m_renderPlanSync)
        {
            m_pendingRenderPlan = plan;
        }

        ScheduleRenderPlanApply();
    }

    private void ScheduleRenderPlanApply()
    {
        if (Interlocked.Exchange(ref m_isRenderApplyScheduled, 1) == 1)
            return;

        try
        {
            m_scheduler.ScheduleUi(ApplyPendingRenderPlan);
        }
        catch (Exception e)
        {
            Interlocked.Exchange(ref m_isRenderApplyScheduled, 0);
            m_logger?.LogError(e, "[{CollectionName}] Error scheduling collection UI update: {ErrorMessage}", GetCollectionNameForLog(), e.Message);
        }
    }

    private void ApplyPendingRenderPlan()
    {
        try
        {
            GaltevanCollectionRenderPlan plan;
            GaltevanCollectionRenderPlan? previouslyAppliedPlan;

            lock (m_renderPlanSync)
            {
                if (m_pendingRenderPlan == null)
                    return;

                plan = m_pendingRenderPlan.Value;
                // Emptying the slot under the lock means each plan is applied at most once.
                m_pendingRenderPlan = null;
            }

            lock (m_renderRequestSync)
            {
                // Drops plans from before an Invalidate or for an accessor no longer requested.
                if (plan.Request.Generation != Volatile.Read(ref m_renderGeneration) || !ReferenceEquals(plan.Request.ListAccessor, m_requestedRenderRequest.ListAccessor))
                    return;
                previouslyAppliedPlan = m_lastAppliedRenderPlan;
            }

            GaltevanCollectionManipulationService<TView>.UpdateView(plan, previouslyAppliedPlan, m_viewService, m_logger, GetCollectionNameForLog());

            m_viewService.SetContentHeight(plan.ContentHeight);
            m_viewService.UpdatePositions(plan.FirstItemOffset, plan.Request.HeaderHeight, plan.Request.ItemHeight);

            lock (m_renderRequestSync)
            {
                // Recorded only after the views change, so the next UpdateView measures from the
                // window now shown.
                m_lastAppliedRenderPlan = plan;
            }

            TryExecuteLoadCommand(plan.TargetScrollY, plan.Request.Height, plan.Request.ListAccessor);

            // If the plan moved the scroll and the view refuses the new offset, a fresh request is
            // published from where the view actually is.
            if (plan.ShouldCorrectScroll && m_viewService.GetScrolledTo() != plan.TargetScrollY && !m_viewService.ScrollTo(plan.TargetScrollY))
                RetryCurrentViewport(m_viewService.GetScrolledTo());
        }
        catch (Exception e)
        {
            m_logger?.LogError(e, "[{CollectionName}] Error applying collection UI plan: {ErrorMessage}", GetCollectionNameForLog(), e.Message);
        }
        finally
        {
            Interlocked.Exchange(ref m_isRenderApplyScheduled, 0);
            // A plan published during this apply found the flag set and did not queue itself, so
            // it is queued here.
            if (HasPendingRenderPlan())
                ScheduleRenderPlanApply();
        }
    }

    private void TryExecuteLoadCommand(int scrollY, int height, IGroupListAccessor listAccessor)
    {
        if (m_loadCommand == null)
            return;
        int contentHeight = Volatile.Read(ref m_latestContentHeight);
        // Zero content height with items means no plan has been computed yet, so no decision is
        // made.
        if (contentHeight == 0 && listAccessor.Count() > 0)
            return;

        // Example: content 2000, scroll 1550, height 400 leaves 50 below the viewport, under 100,
        // so the command runs.
        if (contentHeight - (scrollY + height) < LOAD_THRESHOLD)
            m_loadCommand.Execute(null);
    }

    private void RetryCurrentViewport(int scrollY)
    {
        GaltevanCollectionRenderInput input;
        lock (m_renderRequestSync)
        {
            // Copies the latest request's sizes and accessor; the retry uses the actual scroll
            // offset with no anchor.
            input = new GaltevanCollectionRenderInput(m_requestedRenderRequest.Height, m_requestedRenderRequest.AdditionalViewCount, m_requestedRenderRequest.HeaderHeight, m_requestedRenderRequest.ItemHeight, m_requestedRenderRequest.ListAccessor);
        }

        UpdateViewport(scrollY, input);
    }

    public GaltevanCollectionRenderPlan GetLastAppliedRenderPlan()
    {
        lock (m_renderRequestSync)
        {
            // Returns a default plan when nothing has been applied.
            return m_lastAppliedRenderPlan ?? default;
        }
    }

    private bool HasPendingRenderPlan()
    {
        lock (m_renderPlanSync)
        {
            return m_pendingRenderPlan != null;
        }
    }

    private string GetCollectionNameForLog()
    {
        return string.IsNullOrWhiteSpace(m_collectionName) ? "Unnamed" : m_collectionName!;
    }
}
