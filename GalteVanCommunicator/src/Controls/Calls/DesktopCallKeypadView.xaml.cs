/*
 * Code-behind for a desktop call keypad: becoming visible queues a deferred focus of the number
 * entry, and the close and call icons forward to the bound view model's commands. Each handler
 * catches and logs its own exceptions.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Logging;
using Application = Microsoft.Maui.Controls.Application;

namespace GalteVan.Communicator.Controls.Calls;

public partial class DesktopCallKeypadView
{
	public DesktopCallKeypadView()
	{
		InitializeComponent();
	}

	private void FocusEntry()
	{
		try
		{
			// This runs later on the main thread, so a failure here is logged rather than thrown
			// to the caller.
			numberEntry.Focus();
		}
		catch (Exception error)
		{
			UILogger.LogError(error, "Failed on focus entry in DesktopCallKeypadView");
		}
	}

	protected override void OnPropertyChanged(string propertyName = null)
	{
		try
		{
			base.OnPropertyChanged(propertyName);
			// Only the change to visible matters; hiding does nothing here.
			if (propertyName == nameof(IsVisible) && IsVisible)
			{
				var window = Application.Current.Windows.FirstOrDefault();
				// With no window, handler or registered Jobs, this yields null and focus is
				// skipped.
				var jobs = window?.Handler?.MauiContext.Services.GetService<Jobs>();
				// Focusing is posted to the main thread instead of being done inline, and tracked
				// under the key "DesktopCallKeypadView.FocusEntry".
				jobs?.Add(nameof(DesktopCallKeypadView) + '.' + nameof(FocusEntry), Task.Run(() => MainThread.BeginInvokeOnMainThread(FocusEntry)));
			}
		}
		catch (Exception error)
		{
			UILogger.LogError(error, $"Failed property '{propertyName}' change in {nameof(DesktopCallKeypadView)}");
		}
	}

	private void OnCloseIconClicked(object sender, EventArgs e)
	{
		try
		{
			// Any other binding context makes the click do nothing.
			if (this.BindingContext is CallKeypadViewModel viewModel)
				viewModel.HideCommand.Execute(null);
		}
		catch (Exception error)
		{
			UILogger.LogError(error, "Failed on close icon clicked in desktop call keypad view");
		}
	}

	private void OnCallIconClicked(object sender, EventArgs e)
	{
		try
		{
			if (this.BindingContext is CallKeypadViewModel viewModel)
				viewModel.CallCommand.Execute(null);
		}
		catch (Exception error)
		{
			UILogger.LogError(error, "Failed on call icon clicked in desktop call keypad view");
		}
	}
}
