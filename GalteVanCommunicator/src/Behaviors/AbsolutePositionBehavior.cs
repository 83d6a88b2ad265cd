using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.Controls.Extensions;
using GalteVan.Communicator.Controls.Models;

namespace GalteVan.Communicator.Behaviors;

/// <summary>
/// Places the view it is attached to at AbsolutePosition (page coordinates) by translating it, and keeps
/// it inside the window: a view that would leave the right edge goes to the left of Bounds (the anchor
/// it opens from) when those are set, else it is pushed back from the edge.
/// </summary>
public class AbsolutePositionBehavior : Behavior<View>
{
	public static readonly BindableProperty AbsolutePositionProperty
		= BindableProperty.Create(nameof(AbsolutePosition), typeof(NullablePoint), typeof(AbsolutePositionBehavior),
			propertyChanged: (b, o, n) => ((AbsolutePositionBehavior)b).UpdatePosition());

	public static readonly BindableProperty BoundsProperty
		= BindableProperty.Create(nameof(Bounds), typeof(Rect), typeof(AbsolutePositionBehavior),
			propertyChanged: (b, o, n) => ((AbsolutePositionBehavior)b).UpdatePosition());

	public NullablePoint AbsolutePosition
	{
		get => (NullablePoint)GetValue(AbsolutePositionProperty);
		set => SetValue(AbsolutePositionProperty, value);
	}

	public Rect Bounds
	{
		get => (Rect)GetValue(BoundsProperty);
		set => SetValue(BoundsProperty, value);
	}

	/// <inheritdoc />
	protected override void OnAttachedTo(View view)
	{
		try
		{
			base.OnAttachedTo(view);
			m_view = view;
			// The size is known only after layout, so the position is checked again on each size change.
			view.SizeChanged += OnViewSizeChanged;
			UpdatePosition();
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, $"Failed to attach to a view in {nameof(AbsolutePositionBehavior)}");
		}
	}

	/// <inheritdoc />
	protected override void OnDetachingFrom(View view)
	{
		try
		{
			view.SizeChanged -= OnViewSizeChanged;
			m_view = null;
			base.OnDetachingFrom(view);
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, $"Failed to detach from a view in {nameof(AbsolutePositionBehavior)}");
		}
	}

	private void OnViewSizeChanged(object sender, System.EventArgs e)
	{
		UpdatePosition();
	}

	private void UpdatePosition()
	{
		View view = m_view;
		NullablePoint position = AbsolutePosition;
		// A position without coordinates leaves the view where it is.
		if (view is null || position.X is null || position.Y is null)
			return;

		try
		{
			double x = position.X.Value;
			double y = position.Y.Value;
			double windowWidth = view.WindowWidth();
			double windowHeight = view.WindowHeight();

			if (view.Width > 0 && x + view.Width > windowWidth)
				x = Bounds != default ? x - Bounds.Width - view.Width : windowWidth - view.Width;
			if (view.Height > 0 && y + view.Height > windowHeight)
				y = windowHeight - view.Height;

			Point origin = view.AbsolutePosition();
			view.TranslationX = Math.Max(x, 0) - origin.X;
			view.TranslationY = Math.Max(y, 0) - origin.Y;
		}
		catch (System.Exception ex)
		{
			UILogger.LogError(ex, $"Failed to update the position to {position} in {nameof(AbsolutePositionBehavior)}");
		}
	}

	private View m_view;
}
