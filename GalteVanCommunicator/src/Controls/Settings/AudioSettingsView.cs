/*
 * Adds three toggle rows, built in code, to a XAML-defined audio settings view, and binds its USB
 * phone picker once an AudioSettingsViewModel becomes the binding context. Each row is a
 * horizontal layout whose tap flips a boolean on the view model. A disabled checkbox in the row
 * shows that value through a one-way binding, so the tap handler is the only writer. Rows are
 * appended after InitializeComponent in the constructor's call order.
 */
namespace GalteVan.Communicator.Controls.Settings;

using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using System;
using GalteVan.Communicator.BusinessLogic;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class AudioSettingsView
{
	public AudioSettingsView()
	{
		// This must run first so the XAML content exists and the code-built rows are added after
		// it.
		InitializeComponent();

		// Add DeepNoiseSuppression checkbox
		AddDeepNoiseSuppressionCheckbox();

		// Add WASAPI checkbox
		AddWasapiCheckbox();
		// Rows appear in call order: noise suppression, WASAPI, then shared mode.
		AddPhoneSharedModeCheckbox();
	}

	protected override void OnBindingContextChanged()
	{
		try
		{
			base.OnBindingContextChanged();

			// Only this view model type gets the picker bindings, and any other context leaves the
			// picker untouched. Exceptions are logged, not rethrown, so a failed binding does not
			// break the page.
			if (BindingContext is AudioSettingsViewModel)
			{
				// Each phone's Name property becomes the item text.
				this.usbPhonePicker.ItemDisplayMemberPath = "Name";

				this.usbPhonePicker.SetBinding(SafePicker.ItemsSourceProperty, static (AudioSettingsViewModel viewModel) => viewModel.UsbPhones);
				this.usbPhonePicker.SetBinding(SafePicker.SelectedItemProperty, static (AudioSettingsViewModel viewModel) => viewModel.SelectedUsbPhone);
			}
		}
		catch (Exception exc)
		{
			BusinessLogic.Logging.UILogger.LogError(exc, "Failed on binding context change in AudioSettingsView");
		}
	}

	private void AddDeepNoiseSuppressionCheckbox()
	{
		var deepNoiseSuppressionLayout = new HorizontalStackLayout
		{
			Margin = new Thickness(0, 20, 0, 0)
		};

		// Create a TapGestureRecognizer to handle clicks on the entire layout
		var tapGestureRecognizer = new TapGestureRecognizer();
		// The view model is read at tap time, not at creation, so taps work once a context arrives
		// later. Taps with no matching context are ignored.
		tapGestureRecognizer.Tapped += (s, e) =>
		{
			if (BindingContext is AudioSettingsViewModel viewModel)
			{
				viewModel.UseDeepNoiseSuppression = !viewModel.UseDeepNoiseSuppression;
			}
		};
		deepNoiseSuppressionLayout.GestureRecognizers.Add(tapGestureRecognizer);

		// The checkbox stays disabled so that clicking it cannot toggle a second value alongside
		// the layout's tap.
		var deepNoiseSuppressionCheckBox = new CheckBox
		{
			IsEnabled = false // Disable the checkbox as the layout is now clickable
		};
		// One-way binding means the checkbox only mirrors UseDeepNoiseSuppression and never writes
		// it back.
		deepNoiseSuppressionCheckBox.SetBinding(CheckBox.IsCheckedProperty, static (AudioSettingsViewModel viewModel) => viewModel.UseDeepNoiseSuppression, BindingMode.OneWay);

		deepNoiseSuppressionLayout.Add(deepNoiseSuppressionCheckBox);

		var deepNoiseSuppressionLabel = new Label
		{
			Text = "Use Deep Noise Suppression",
			VerticalOptions = LayoutOptions.Center,
			Margin = new Thickness(8, 0, 0, 0)
		};

		deepNoiseSuppressionLayout.Add(deepNoiseSuppressionLabel);

		Add(deepNoiseSuppressionLayout);
	}
	/// <summary>
	/// This follows the same pattern as the noise suppression row, toggling UsePhoneSharedMode.
	/// </summary>
	private void AddPhoneSharedModeCheckbox()
	{
		var phoneSharedModeLayout = new HorizontalStackLayout
		{
			Margin = new Thickness(0, 20, 0, 0)
		};

		// Create a TapGestureRecognizer to handle clicks on the entire layout
		var tapGestureRecognizer = new TapGestureRecognizer();
		tapGestureRecognizer.Tapped += (s, e) =>
		{
			if (BindingContext is AudioSettingsViewModel viewModel)
			{
				viewModel.UsePhoneSharedMode = !viewModel.UsePhoneSharedMode;
			}
		};
		phoneSharedModeLayout.GestureRecognizers.Add(tapGestureRecognizer);

		var usePhoneSharedModeCheckbox = new CheckBox
		{
			IsEnabled = false // Disable the checkbox as the layout is now clickable
		};
		usePhoneSharedModeCheckbox.SetBinding(CheckBox.IsCheckedProperty, static (AudioSettingsViewModel viewModel) => viewModel.UsePhoneSharedMode, BindingMode.OneWay);

		phoneSharedModeLayout.Add(usePhoneSharedModeCheckbox);

		var phoneSharedModeLabel = new Label
		{
			Text = "Use phone in shared mode",
			VerticalOptions = LayoutOptions.Center,
			Margin = new Thickness(8, 0, 0, 0)
		};

		phoneSharedModeLayout.Add(phoneSharedModeLabel);

		Add(phoneSharedModeLayout);
	}

	/// <summary>
	/// This follows the same pattern, toggling UseWasapi.
	/// </summary>
	private void AddWasapiCheckbox()
	{
		var wasapiLayout = new HorizontalStackLayout
		{
			Margin = new Thickness(0, 20, 0, 0)
		};

		// Create a TapGestureRecognizer to handle clicks on the entire layout
		var tapGestureRecognizer = new TapGestureRecognizer();
		tapGestureRecognizer.Tapped += (s, e) =>
		{
			if (BindingContext is AudioSettingsViewModel viewModel)
			{
				viewModel.UseWasapi = !viewModel.UseWasapi;
			}
		};
		wasapiLayout.GestureRecognizers.Add(tapGestureRecognizer);

		var wasapiCheckBox = new CheckBox
		{
			IsEnabled = false // Disable the checkbox as the layout is now clickable
		};
		wasapiCheckBox.SetBinding(CheckBox.IsCheckedProperty, static (AudioSettingsViewModel viewModel) => viewModel.UseWasapi, BindingMode.OneWay);

		wasapiLayout.Add(wasapiCheckBox);

		var wasapiLabel = new Label
		{
			Text = "Use WASAPI audio",
			VerticalOptions = LayoutOptions.Center,
			Margin = new Thickness(8, 0, 0, 0)
		};

		wasapiLayout.Add(wasapiLabel);

		// The row is appended to this view's own children.
		Add(wasapiLayout);
	}
}
