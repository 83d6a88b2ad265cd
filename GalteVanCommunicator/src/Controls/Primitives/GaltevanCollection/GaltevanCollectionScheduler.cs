/*
 * Singleton that sends work either to the thread pool or to the MAUI main thread, and logs
 * scheduling failures instead of rethrowing them.
 */
using System;
using System.Threading;
using Microsoft.Maui.ApplicationModel;
using GalteVan.Communicator.BusinessLogic.Logging;

namespace GalteVan.Communicator.Controls.Primitives.GaltevanCollection;

internal sealed class GaltevanCollectionScheduler : IGaltevanCollectionScheduler
{
	private GaltevanCollectionScheduler()
	{
	}

	public static GaltevanCollectionScheduler Instance { get; } = new();

	/// <summary>
	/// One cached delegate casts the state back to the queued Action and runs it, so no closure is
	/// allocated per call.
	/// </summary>
	private static readonly WaitCallback s_backgroundCallback = state =>
		((Action)state!)();

	public void ScheduleBackground(Action action)
	{
		try
		{
			// A false return is only logged, and the action then never runs.
			if (!ThreadPool.QueueUserWorkItem(s_backgroundCallback, action))
				UILogger.LogError("Failed to queue user work item in Galtevan collection scheduler");
		}
		catch (Exception ex)
		{
			UILogger.LogError(ex, "Failed to schedule background in Galtevan collection scheduler");
		}
	}

	public void ScheduleUi(Action action)
	{
		try
		{
			MainThread.BeginInvokeOnMainThread(action);
		}
		catch (Exception ex)
		{
			UILogger.LogError(ex, "Failed to schedule UI in Galtevan collection scheduler");
		}
	}
}
