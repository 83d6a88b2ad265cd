/*
 * Brings a list of realized views in line with a render plan's window of list positions, reusing
 * views where it can. UpdateView treats the views as covering positions that start at the previous
 * plan's first bound index. When there is no previous plan, the accessor object changed, or the
 * old and new windows do not overlap, it first rebinds the existing views in place at the new
 * start. It then trims views above and below the target window, then appends and prepends items to
 * fill it, passing the current start index through each step. Each step catches and logs its own
 * exceptions, so the later steps still run.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using GalteVan.Communicator.Pages;

namespace GalteVan.Communicator.Controls.Primitives.GaltevanCollection;

internal static class GaltevanCollectionManipulationService<TView> where TView : IView
{
    public static void UpdateView(GaltevanCollectionRenderPlan plan, GaltevanCollectionRenderPlan? previouslyAppliedPlan, IGaltevanCollectionViewService<TView> viewService, ILogger? logger, string collectionName)
    {
        try
        {
            int firstBoundIndex = plan.FirstBoundIndex;
            // Without a previous plan the start is taken as equal to the target, so the range
            // checks see no offset.
            int currentFirstBoundIndex = previouslyAppliedPlan?.FirstBoundIndex ?? firstBoundIndex;

            // The two range tests catch windows that do not overlap. Example: old start 100 with
            // 20 views and new start 300 gives 300 > 120, so the views are rebound in place rather
            // than removed and recreated one by one.
            if (previouslyAppliedPlan == null
                || !ReferenceEquals(previouslyAppliedPlan.Value.Request.ListAccessor, plan.Request.ListAccessor)
                || firstBoundIndex + plan.TargetViewCount < currentFirstBoundIndex
                || firstBoundIndex > currentFirstBoundIndex + viewService.Views.Count)
            {
                if (Rebind(firstBoundIndex, plan.TargetViewCount, plan.Request.ListAccessor, viewService, logger, collectionName))
                {
                    // Only a successful rebind moves the start; on failure the trim and fill steps
                    // work from the old start.
                    currentFirstBoundIndex = firstBoundIndex;
                }
            }

            // Top trimming runs first because it advances currentFirstBoundIndex, which the later
            // steps all measure from.
            RemoveUnnecessaryTop(firstBoundIndex, ref currentFirstBoundIndex, viewService, logger, collectionName);
            RemoveUnnecessaryBottom(firstBoundIndex, plan.TargetViewCount, currentFirstBoundIndex, viewService, logger, collectionName);
            // Appending leaves the start unchanged, so FillDown takes it by value while FillUp,
            // which prepends, updates it.
            FillDown(firstBoundIndex, plan.TargetViewCount, currentFirstBoundIndex, plan.Request.ListAccessor, viewService, logger, collectionName);
            FillUp(firstBoundIndex, ref currentFirstBoundIndex, plan.Request.ListAccessor, viewService, logger, collectionName);
        }
        catch (Exception e)
        {
            logger?.LogError(e, "[{CollectionName}] Error updating view firstVisibleItemIndex={FirstVisibleItemIndex}, additionalAboveItemCount={AdditionalAboveItemCount}, totalViewCount={TotalViewCount}: {ErrorMessage}", collectionName, plan.FirstVisibleIndex, plan.AdditionalAboveItemsCount, plan.TargetViewCount, e.Message);
        }
    }

    private static bool Rebind(int firstBoundIndex, int targetCount, IGroupListAccessor listAccessor, IGaltevanCollectionViewService<TView> viewService, ILogger? logger, string collectionName)
    {
        try
        {
            // Rebinds only as many views as exist, as the plan needs and as the list still has
            // past the start. Example: 10 views, target 8, 100 items, start 95 gives min(8,
            // min(10, 5)) = 5; the leftover views are cut by the bottom trim.
            int rebindCount = Math.Min(targetCount, Math.Min(viewService.Views.Count, listAccessor.Count() - firstBoundIndex));

            for (int i = 0; i < rebindCount; i++)
            {
                GroupListItem item = listAccessor.Get(firstBoundIndex + i);
                ViewContainer<TView> container = viewService.Views[i];
                // A header view cannot show a normal item or the reverse, so a view of the wrong
                // kind is replaced at the same index.
                if (item.IsGroup == container.IsHeader)
                {
                    viewService.SetBindingContext(container, item.Item);
                }
                else
                {
                    viewService.RemoveViewAt(i);
                    viewService.InsertViewAt(i, item.IsGroup, item.Item);
                }
            }

            return true;
        }
        catch (Exception e)
        {
            logger?.LogError(e, "[{CollectionName}] Error rebinding view firstBoundIndex={FirstBoundIndex}, targetCount={TargetCount}: {ErrorMessage}", collectionName, firstBoundIndex, targetCount, e.Message);
            return false;
        }
    }

    private static void RemoveUnnecessaryBottom(int firstBoundIndex, int targetCount, int currentFirstBoundIndex, IGaltevanCollectionViewService<TView> viewService, ILogger? logger, string collectionName)
    {
        try
        {
            // Counts how far the current window's end passes the target end, capped at the view
            // count; zero or negative removes nothing. Example: start 50, 10 views, target 50 to
            // 58 removes 60 - 58 = 2.
            int removeCount = Math.Min(currentFirstBoundIndex + viewService.Views.Count - (firstBoundIndex + targetCount), viewService.Views.Count);

            for (int i = 0; i < removeCount; i++)
                viewService.RemoveViewAt(viewService.Views.Count - 1);
        }
        catch (Exception e)
        {
            logger?.LogError(e, "[{CollectionName}] Error removing unnecessary bottom firstBoundIndex={FirstBoundIndex}, targetCount={TargetCount}: {ErrorMessage}", collectionName, firstBoundIndex, targetCount, e.Message);
        }
    }

    private static void RemoveUnnecessaryTop(int firstBoundIndex, ref int currentFirstBoundIndex, IGaltevanCollectionViewService<TView> viewService, ILogger? logger, string collectionName)
    {
        try
        {
            // Counts views before the new start; a target above the current window gives a
            // negative count and removes nothing. Example: current 10, target 13, 20 views removes
            // 3.
            int removeCount = Math.Min(firstBoundIndex - currentFirstBoundIndex, viewService.Views.Count);

            for (int i = 0; i < removeCount; i++)
            {
                viewService.RemoveViewAt(0);
                // Each removal at index 0 moves the window start one position down the list.
                currentFirstBoundIndex++;
            }
        }
        catch (Exception e)
        {
            logger?.LogError(e, "[{CollectionName}] Error removing unnecessary top firstBoundIndex={FirstBoundIndex}: {ErrorMessage}", collectionName, firstBoundIndex, e.Message);
        }
    }

    private static void FillDown(int firstBoundIndex, int targetCount, int currentFirstBoundIndex, IGroupListAccessor listAccessor, IGaltevanCollectionViewService<TView> viewService, ILogger? logger, string collectionName)
    {
        try
        {
            // Appends up to the target end but not past the list's end. Example: start 13 with 17
            // views ends at 30; target end 35 and 32 items give min(5, 2) = 2.
            int fillCount = Math.Min((firstBoundIndex + targetCount) - (currentFirstBoundIndex + viewService.Views.Count), listAccessor.Count() - (currentFirstBoundIndex + viewService.Views.Count));

            for (int i = 0; i < fillCount; i++)
            {
                // Views.Count grows with each insert, so this reads the position just after the
                // last view.
                GroupListItem item = listAccessor.Get(currentFirstBoundIndex + viewService.Views.Count);
                viewService.InsertViewAt(viewService.Views.Count, item.IsGroup, item.Item);
            }
        }
        catch (Exception e)
        {
            logger?.LogError(e, "[{CollectionName}] Error filling down firstBoundIndex={FirstBoundIndex}, targetCount={TargetCount}: {ErrorMessage}", collectionName, firstBoundIndex, targetCount, e.Message);
        }
    }

    private static void FillUp(int firstBoundIndex, ref int currentFirstBoundIndex, IGroupListAccessor listAccessor, IGaltevanCollectionViewService<TView> viewService, ILogger? logger, string collectionName)
    {
        try
        {
            // Prepends back to the target start, capped by the current start so positions stay at
            // zero or above.
            int fillCount = Math.Min(currentFirstBoundIndex - firstBoundIndex, currentFirstBoundIndex);

            for (int i = 0; i < fillCount; i++)
            {
                // Items are taken from just above the current start and inserted at index 0, so
                // the views stay in list order.
                GroupListItem item = listAccessor.Get(currentFirstBoundIndex - 1);
                viewService.InsertViewAt(0, item.IsGroup, item.Item);
                currentFirstBoundIndex--;
            }
        }
        catch (Exception e)
        {
            logger?.LogError(e, "[{CollectionName}] Error filling up firstBoundIndex={FirstBoundIndex}: {ErrorMessage}", collectionName, firstBoundIndex, e.Message);
        }
    }
}
