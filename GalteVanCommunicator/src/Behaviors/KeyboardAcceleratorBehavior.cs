using System.Windows.Input;
using Microsoft.Maui.Platform;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.Controls.Primitives;
using MauiKeyboardAccelerator = Microsoft.Maui.Controls.KeyboardAccelerator;

namespace GalteVan.Communicator.Behaviors;

public class KeyboardAcceleratorBehavior : Behavior<View>
{
	public static readonly BindableProperty CommandProperty
		= BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(GaltevanEditor));

	public static readonly BindableProperty KeyboardAcceleratorProperty
		= BindableProperty.Create(nameof(KeyboardAccelerator), typeof(MauiKeyboardAccelerator), typeof(GaltevanEditor));

	public KeyboardAcceleratorBehavior()
	{
	}

	public MauiKeyboardAccelerator KeyboardAccelerator
	{
		get { return (MauiKeyboardAccelerator)GetValue(KeyboardAcceleratorProperty); }
		set { SetValue(KeyboardAcceleratorProperty, value); }
	}

	public ICommand Command
	{
		get { return (ICommand)GetValue(CommandProperty); }
		set { SetValue(CommandProperty, value); }
	}

	/// <inheritdoc />
	protected override void OnAttachedTo(View view)
	{
		try
		{
			base.OnAttachedTo(view);
			// Without a platform view the accelerator cannot be added yet, so it waits for
			// HandlerChanged.
			if (view.Handler?.PlatformView is null)
			{
				// Subscribe to the event in case the handler is not initialized and there is no handler.
				view.HandlerChanged += OnHandlerChanged;
			}
			else
			{
				// Initialize the view if we have the handler.
				InitializePlatformView(view);
			}
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, $"Failed to attach to a view in {nameof(KeyboardAcceleratorBehavior)}");
		}
	}

	/// <inheritdoc />
	protected override void OnDetachingFrom(View view)
	{
		try
		{
			// Unsubscribing is harmless even if the subscription was never made.
			view.HandlerChanged -= OnHandlerChanged;
			base.OnDetachingFrom(view);
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, $"Failed to detach from a view in {nameof(KeyboardAcceleratorBehavior)}");
		}
	}

	private void OnHandlerChanged(object sender, System.EventArgs e)
	{
		try
		{
			InitializePlatformView(sender);
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, $"Failed on handler changed in {nameof(KeyboardAcceleratorBehavior)}");
		}
	}

	private void InitializePlatformView(object sender)
	{
#if WINDOWS
		MauiKeyboardAccelerator mauiAccelerator = KeyboardAccelerator;
		if (mauiAccelerator is not null)
		{
			// The platform accelerator is converted once per initialization and replaces the
			// stored one, which the error message reads.
			m_keyboardAccelerator = mauiAccelerator.ToPlatform();

			m_keyboardAccelerator.Invoked += OnKeyboardAcceleratorInvoked;

			// The sender must be the view whose handler now exposes a WinUI element; otherwise the
			// accelerator is created but never added.
			if (sender is View view
				&& view.Handler?.PlatformView is Microsoft.UI.Xaml.UIElement platformView)
			{
				platformView.KeyboardAccelerators.Add(m_keyboardAccelerator);

				// Hidden placement stops the shortcut from showing in tooltips.
				platformView.KeyboardAcceleratorPlacementMode = Microsoft.UI.Xaml.Input.KeyboardAcceleratorPlacementMode.Hidden;
			}
		}
#endif
	}

#if WINDOWS
	private void OnKeyboardAcceleratorInvoked(Microsoft.UI.Xaml.Input.KeyboardAccelerator sender, Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args)
	{
		try
		{
			// The command always receives null as its parameter, and the key press counts as
			// handled even with no command bound.
			Command?.Execute(null);
			args.Handled = true;
		}
		catch (System.Exception ex)
		{
			// The key and modifiers are logged to identify which shortcut failed.
			UILogger.LogError(ex, $"Failed to execute command on keyboard accelerator invoked ({m_keyboardAccelerator?.Key}, {m_keyboardAccelerator.Modifiers}).");
		}
	}

	private Microsoft.UI.Xaml.Input.KeyboardAccelerator m_keyboardAccelerator;
#endif
}
