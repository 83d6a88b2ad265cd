/*
 * Turns taps on a view into a command call that also reports where the view is and how big it is.
 * Attaching adds the behavior's own tap recognizer to the view. A tap builds a
 * ClickWithPositionArgument from the view's absolute position, its current bounds and the bound
 * parameter, then executes ClickCommand with it.
 */
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.Controls.Extensions;

using Point = Microsoft.Maui.Graphics.Point;

using TapGestureRecognizer = Microsoft.Maui.Controls.TapGestureRecognizer;
using View = Microsoft.Maui.Controls.View;

namespace GalteVan.Communicator.Behaviors;

public class ClickWithPositionArgument
{
	public Point AbsolutePosition { get; init; }

	public double Width { get; init; }

	public double Height { get; init; }

	public object Parameter { get; init; }
}

internal class ClickWithPositionBehavior : Behavior<View>
{
	public static readonly BindableProperty ClickCommandProperty
		= BindableProperty.Create(nameof(ClickCommand), typeof(Command<ClickWithPositionArgument>), typeof(ClickWithPositionBehavior),
			propertyChanged: ClickCommandPropertyChanged);

	public static readonly BindableProperty ClickCommandParameterProperty
		= BindableProperty.Create(nameof(ClickCommandParameter), typeof(object), typeof(ClickWithPositionBehavior));

	public ClickWithPositionBehavior()
	{
		// One recognizer is made per behavior and reused, so the same instance can be removed on
		// detach.
		m_tapGestureRecognizer = new TapGestureRecognizer
		{
			Command = new Command(OnClickCommand),
		};
	}

	public Command<ClickWithPositionArgument> ClickCommand
	{
		get { return (Command<ClickWithPositionArgument>)GetValue(ClickCommandProperty); }
		set { SetValue(ClickCommandProperty, value); }
	}

	public object ClickCommandParameter
	{
		get => GetValue(ClickCommandParameterProperty);
		set => SetValue(ClickCommandParameterProperty, value);
	}

	/// <inheritdoc />
	protected override void OnAttachedTo(View view)
	{
		try
		{
			base.OnAttachedTo(view);
			m_view = view;
			view.GestureRecognizers.Add(m_tapGestureRecognizer);
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, "Failed to attach to the View in ClickWithPositionBehavior");
		}
	}

	/// <inheritdoc />
	protected override void OnDetachingFrom(View view)
	{
		try
		{
			base.OnDetachingFrom(view);
			view.GestureRecognizers.Remove(m_tapGestureRecognizer);
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, "Failed to detach from the View in ClickWithPositionBehavior");
		}
	}

	private static void ClickCommandPropertyChanged(BindableObject bindable, object oldValue, object newValue)
	{
	}

	/// <summary>
	/// The tap command's own parameter is ignored; the argument is built from the view's state at
	/// the moment of the tap.
	/// </summary>
	private void OnClickCommand(object obj)
	{
		try
		{
			// A tap before any attach finds no view and does nothing.
			if (m_view is not null)
			{
				var argument = new ClickWithPositionArgument
				{
					AbsolutePosition = m_view.AbsolutePosition(),
					Width = m_view.Bounds.Width,
					Height = m_view.Bounds.Height,
					Parameter = ClickCommandParameter,
				};

				// With no command bound the tap does nothing, and an exception from the command is
				// logged here rather than rethrown.
				ClickCommand?.Execute(argument);
			}
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, "Failed to process click command in ClickWithPositionBehavior");
		}
	}

	private View m_view;
	private TapGestureRecognizer m_tapGestureRecognizer;
}
