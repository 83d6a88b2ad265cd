/*
 * Shows the current user's photo, name and status message, all bound to a CurrentUserViewModel
 * used as the binding context. The grid has an auto-width photo column and a star text column over
 * two equal rows. The photo spans both rows, while the name and status stack in the second column,
 * and the whole block's visibility follows the view model's IsVisible.
 */
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.Controls.Users;

namespace GalteVan.Communicator.Controls.Headers;

public class CurrentUserView : Grid
{
	/// <summary>
	/// Serves both as the grid's inner padding and as the gap to the right of the photo.
	/// </summary>
	private const int PADDING = 8;

	public CurrentUserView()
	{
		ColumnDefinitions = new ColumnDefinitionCollection
		{
			new ColumnDefinition { Width = GridLength.Auto },
			new ColumnDefinition { Width = GridLength.Star },
		};

		RowDefinitions = new RowDefinitionCollection
		{
			new RowDefinition { Height = GridLength.Star },
			new RowDefinition { Height = GridLength.Star },
		};

		Padding = PADDING;

		this.SetBinding(IsVisibleProperty, static (CurrentUserViewModel viewModel) => viewModel.IsVisible);

		AddUserPhoto();
		AddUserNameLabel();
		AddUserStatusLabel();
	}

	private void AddUserStatusLabel()
	{
		Label userStatusLabel = new()
		{
			Style = Application.Current.Resources.TryGetOrDefault<Style>("Default_Label"),
			LineBreakMode = LineBreakMode.TailTruncation,
			TextColor = Application.Current.Resources.TryGetOrDefault<Color>("MainGray"),
		};
		userStatusLabel.SetBinding(Label.TextProperty, static (CurrentUserViewModel viewModel) => viewModel.Status);

		// Grid.Add takes the column and then the row, so the status sits under the name in the
		// text column.
		this.Add(userStatusLabel, 1, 1);
	}

	private void AddUserNameLabel()
	{
		Label userNameLabel = new()
		{
			Style = Application.Current.Resources.TryGetOrDefault<Style>("Default_Label"),
		};
		userNameLabel.SetBinding(Label.TextProperty, static (CurrentUserViewModel viewModel) => viewModel.Name);

		this.Add(userNameLabel, 1, 0);
	}

	private void AddUserPhoto()
	{
		var currentUserPhoto = new UserPhoto
		{
			HeightRequest = Application.Current.Resources.TryGetOrDefault<double>("UserPhotoBigSize"),
			WidthRequest = Application.Current.Resources.TryGetOrDefault<double>("UserPhotoBigSize"),
			Margin = new Thickness(0, 0, PADDING, 0)

		};
		// The photo control gets the nested photo view model as its own binding context rather
		// than this view model.
		currentUserPhoto.SetBinding(BindingContextProperty, static (CurrentUserViewModel viewModel) => viewModel.UserPhotoViewModel);

		this.Add(currentUserPhoto, 0, 0);
		Grid.SetRowSpan(currentUserPhoto, 2);
	}
}
