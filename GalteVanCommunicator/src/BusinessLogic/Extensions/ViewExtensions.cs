/*
 * Animates a visual element's colour or opacity and exposes each animation as a Task. Each public
 * method hands a transform to a private helper that starts a named animation ticking every 16 ms,
 * with linear easing when none is given. The matching Cancel method aborts the animation by that
 * same name.
 */
using System.Threading.Tasks;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace GalteVan.Communicator.BusinessLogic.Extensions;

public static class ViewExtensions
{
	public static Task<Boolean> ColorToAsync(this VisualElement self, Color fromColor, Color toColor, Action<Color> callback, UInt32 length = 250u, Easing easing = null)
	{
		// Each channel is interpolated linearly, so from (1,0,0,1) to (0,0,1,1) at t = 0.5 gives
		// (0.5,0,0.5,1); the colour is only handed to callback, which must apply it.
		Func<Double, Color> transform = (Double t) => Color.FromRgba(fromColor.Red + t * (toColor.Red - fromColor.Red), fromColor.Green + t * (toColor.Green - fromColor.Green), fromColor.Blue + t * (toColor.Blue - fromColor.Blue), fromColor.Alpha + t * (toColor.Alpha - fromColor.Alpha));
		return self.ColorAnimation("ColorToAsync", transform, callback, length, easing);
	}

	public static void CancelColorToAnimation(this VisualElement self)
	{
		self.AbortAnimation("ColorToAsync");
	}

	private static Task<Boolean> ColorAnimation(this VisualElement element, String name, Func<Double, Color> transform, Action<Color> callback, UInt32 length, Easing easing)
	{
		easing = easing ?? Easing.Linear;
		TaskCompletionSource<Boolean> tcs = new TaskCompletionSource<Boolean>();
		element.Animate(name, transform, callback, 16u, length, easing, delegate(Color v, Boolean c)
		{
			// The task's result is the flag MAUI passes to the finished callback, true when the
			// animation was cancelled rather than completed.
			tcs.SetResult(c);
		});
		return tcs.Task;
	}

	public static Task<Boolean> OpacityTo(this VisualElement self, Double toOpacity, UInt32 length = 250u, Easing easing = null)
	{
		// The start opacity is captured at call time, so the animation always runs from the
		// element's current value.
		Double fromOpacity = self.Opacity;
		Func<Double, Double> transform = (Double t) => fromOpacity + t * (toOpacity - fromOpacity);
		return self.OpacityAnimation("OpacityTo", transform, delegate(Double v)
		{
			self.Opacity = v;
		}, length, easing);
	}

	public static void CancelOpacityToAnimation(this VisualElement self)
	{
		self.AbortAnimation("OpacityTo");
	}

	private static Task<Boolean> OpacityAnimation(this VisualElement element, String name, Func<Double, Double> transform, Action<Double> callback, UInt32 length, Easing easing)
	{
		easing = easing ?? Easing.Linear;
		TaskCompletionSource<Boolean> tcs = new TaskCompletionSource<Boolean>();
		element.Animate(name, transform, callback, 16u, length, easing, delegate(Double v, Boolean c)
		{
			tcs.SetResult(c);
		});
		return tcs.Task;
	}
}
