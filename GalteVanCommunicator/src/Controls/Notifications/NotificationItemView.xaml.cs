/*
 * A notification row that takes the app's "MainSelectedArea" resource as its background while the
 * pointer is over it and goes back to white when the pointer leaves. A tap runs the view model's
 * clicked command with its event item, and each handler logs and swallows its exceptions.
 */
using GalteVan.Communicator.BusinessLogic.Logging;

namespace GalteVan.Communicator.Controls.Notifications
{
	public partial class NotificationItemView : Grid
	{
		public NotificationItemView()
		{
			InitializeComponent();
		}

		void OnPointerEntered(object sender, PointerEventArgs e)
		{
			try
			{
				// If the resource is missing, the background is left unchanged; a value that is
				// not a Color clears it to null.
				if (Application.Current.Resources.TryGetValue("MainSelectedArea", out var color))
				{
					BackgroundColor = color as Color;
				}
			}
			catch (Exception ex)
			{
				UILogger.LogError(ex, "Failed on pointer enter in NotificationItemView");
			}
		}

		void OnPointerExited(object sender, PointerEventArgs e)
		{
			try
			{
				BackgroundColor = Colors.White;
			}
			catch (Exception ex)
			{
				UILogger.LogError(ex, "Failed on pointer exited in NotificationItemView");
			}
		}

		void OnClick(object sender, TappedEventArgs e)
		{
			try
			{
				// A tap does nothing unless the binding context is a NotificationItemViewModel.
				if (BindingContext is NotificationItemViewModel viewModel)
				{
					viewModel.ClickedCommand.Execute(viewModel.EventItem);
				}
			}
			catch (Exception ex)
			{
				UILogger.LogError(ex, "Failed on click in NotificationItemView");
			}
		}
	}
}
