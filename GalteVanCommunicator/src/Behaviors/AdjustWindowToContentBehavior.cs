/*
 * Resizes a page's window to fit its measured content. Every SizeMeasurement event from the page
 * queues one update on the page's dispatcher, and that update measures the content and writes a
 * new WindowSize only when the whole-number size differs. A version counter, bumped on attach and
 * detach, makes updates queued for an earlier attachment do nothing.
 */
using Microsoft.Maui.Layouts;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.Models.Settings;
using GalteVan.Communicator.Pages;
using Point = Microsoft.Maui.Graphics.Point;

namespace GalteVan.Communicator.Behaviors;

/// <summary>
/// This behavior measures the content of a window and then adjusts the window size to it.
/// </summary>
public class AdjustWindowToContentBehavior : Behavior<WindowPage>
{
	/// <inheritdoc />
	protected override void OnAttachedTo(WindowPage page)
	{
		try
		{
			m_page = page;
			m_attachmentVersion++;
			base.OnAttachedTo(page);
			m_page.SizeMeasurement += PageSizeChanged;
			ScheduleSizeUpdate();
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, $"Failed to attach {nameof(AdjustWindowToContentBehavior)} to {page.GetType().Name}");
		}
	}

	private void PageSizeChanged(object sender, System.EventArgs e)
	{
		ScheduleSizeUpdate();
	}

	private void ScheduleSizeUpdate()
	{
		WindowPage page = m_page;
		// Only one update is queued at a time, so size events that arrive before it runs are
		// folded into it.
		if (page is null || m_isSizeUpdateScheduled)
			return;

		m_isSizeUpdateScheduled = true;
		// The version is captured now so the queued callback can tell whether the page was
		// detached or reattached in between.
		int attachmentVersion = m_attachmentVersion;
		try
		{
			bool wasScheduled = page.Dispatcher.Dispatch(() => UpdateSize(attachmentVersion));
			if (!wasScheduled)
			{
				// Clearing the flag on rejection or failure lets the next size event try again
				// instead of blocking all later updates.
				m_isSizeUpdateScheduled = false;
				UILogger.LogError($"Dispatcher rejected window size update for {page.GetType().Name} in {nameof(AdjustWindowToContentBehavior)}");
			}
		}
		catch (System.Exception ex)
		{
			m_isSizeUpdateScheduled = false;
			UILogger.LogError(ex, $"Failed to schedule window size update for {page.GetType().Name} in {nameof(AdjustWindowToContentBehavior)}");
		}
	}

	private void UpdateSize(int attachmentVersion)
	{
		if (attachmentVersion != m_attachmentVersion)
			return;
		m_isSizeUpdateScheduled = false;

		WindowPage page = m_page;
		try
		{
			// The content is measured against 10000 by 10000 units of space.
			var size = page.MeasureContent(10000, 10000);

			// Casting truncates, so 320.7 by 240.2 becomes 320 by 240.
			int width = (int)size.Width;
			int height = (int)size.Height;

			WindowSize windowSize = page.WindowSize;
			// Both sizes are compared at scale 1, the scale the new WindowSize is built with, so
			// an unchanged size writes nothing.
			if (width == windowSize.GetWidth(1d) && height == windowSize.GetHeight(1d))
				return;

			// The current position is kept, truncated to integers.
			page.WindowSize = new WindowSize(width, height, 1d, (int)page.WindowPosition.X, (int)page.WindowPosition.Y);
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, $"Failed to update window size for {page.GetType().Name} in {nameof(AdjustWindowToContentBehavior)}");
		}
	}

	/// <inheritdoc />
	protected override void OnDetachingFrom(WindowPage page)
	{
		try
		{
			if (m_page is not null)
				m_page.SizeMeasurement -= PageSizeChanged;
			m_page = null;
			m_attachmentVersion++;
			m_isSizeUpdateScheduled = false;
			base.OnDetachingFrom(page);
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, $"Failed to detach {nameof(AdjustWindowToContentBehavior)} from {page.GetType().Name}");
		}
	}

	private WindowPage m_page;
	private bool m_isSizeUpdateScheduled;
	private int m_attachmentVersion;
}
