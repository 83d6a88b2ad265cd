/*
 * Builds the desktop chat header in code as a grid with a title row, a public-chat header row and
 * a participant/action row, plus a popup menu layer. Most bindings are compiled lambdas over a
 * ChatHeaderViewModel expected as BindingContext; commands bind OneTime and visibility binds
 * OneWay. The menu opens through OnOpenMenuClicked, which passes the button centre to
 * ChatMenuViewModel.OpenMenu, and the menu layer then follows that view model's IsMenuOpened and
 * MenuPosition. The constructor runs the Add methods in order and logs any failure instead of
 * throwing.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using GalteVan.Communicator.Behaviors;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.Controls.BackgroundFrames;
using GalteVan.Communicator.Controls.Chats;
using GalteVan.Communicator.Controls.Extensions;
using GalteVan.Communicator.Controls.Menu;
using GalteVan.Communicator.Controls.Primitives;

namespace GalteVan.Communicator.Controls.Chats
{
	public class DesktopChatHeaderView : Grid
	{
		public DesktopChatHeaderView()
		{
			try
			{
				// Three auto-height rows hold the title, the public-chat header and the
				// participants. The menu layer, added last, sets no row and so sits in row 0 after
				// the other children.
				RowDefinitions =
				[
					new RowDefinition() { Height = GridLength.Auto },
					new RowDefinition() { Height = GridLength.Auto },
					new RowDefinition() { Height = GridLength.Auto },
				];

				Margin = new Thickness(8, 6, 4, 6);

				AddTitleLine();
				AddPublicChatHeader();
				AddParticipantLine();
				AddChatMenu();
			}
			catch (Exception ex)
			{
				// An exception leaves the header partly built, since the remaining Add calls are
				// skipped.
				UILogger.LogError(ex, "Failed to construct desktop chat header view");
			}
		}

		private void AddTitleLine()
		{
			// The star column gives the topic all the width left after the date and link, so only
			// the topic is cut short with TailTruncation.
			var grid = new Grid
			{
				ColumnDefinitions =
				[
					new ColumnDefinition { Width = GridLength.Star },
					new ColumnDefinition { Width = GridLength.Auto },
					new ColumnDefinition { Width = GridLength.Auto }
				],
				HeightRequest = 18,
				Margin = new Thickness(0, 0, 4, 0)
			};

			var label = new Label
			{
				FontFamily = Application.Current.Resources.TryGetOrDefault<string>("TextNormalFontfamily"),
				FontSize = Application.Current.Resources.TryGetOrDefault<double>("TextSubtitleSize"),
				LineBreakMode = LineBreakMode.TailTruncation,
				VerticalOptions = LayoutOptions.Center
			};
			label.SetBinding(Label.TextProperty, static (ChatHeaderViewModel viewModel) => viewModel.Topic);

			grid.Add(label);

			var dateLabel = new Label
			{
				FontFamily = Application.Current.Resources.TryGetOrDefault<string>("TextNormalFontfamily"),
				FontSize = Application.Current.Resources.TryGetOrDefault<double>("TextNormalSize"),
				Margin = new Thickness(8, 0, 0, 0),
				VerticalOptions = LayoutOptions.Center
			};
			dateLabel.SetBinding(Label.TextProperty, static (ChatHeaderViewModel viewModel) => viewModel.DateString);

			Grid.SetColumn(dateLabel, 1);
			grid.Add(dateLabel);

			var chatLinkLabel = new Label
			{
				FontFamily = Application.Current.Resources.TryGetOrDefault<string>("TextNormalFontfamily"),
				FontSize = Application.Current.Resources.TryGetOrDefault<double>("TextNormalSize"),
				Margin = new Thickness(8, 0, 0, 0),
				TextColor = Application.Current.Resources.TryGetOrDefault<Color>("MainBlue"),
				VerticalOptions = LayoutOptions.Center
			};
			chatLinkLabel.SetBinding(Label.TextProperty, static (ChatHeaderViewModel viewModel) => viewModel.ChatLinkText);
			var chatLinkTapGestureRecognizer = new TapGestureRecognizer();
			// With OneTime, the command is read only when the binding context is applied, so a
			// later change to OpenChatLink on the same view model is not picked up.
			chatLinkTapGestureRecognizer.SetBinding(
				TapGestureRecognizer.CommandProperty,
				static (ChatHeaderViewModel viewModel) => viewModel.OpenChatLink,
				BindingMode.OneTime);
			chatLinkLabel.GestureRecognizers.Add(chatLinkTapGestureRecognizer);

			Grid.SetColumn(chatLinkLabel, 2);
			grid.Add(chatLinkLabel);

			// No row is set, so the title line takes row 0.
			Children.Add(grid);
		}

		private void AddPublicChatHeader()
		{
			var publicChatHeaderView = new PublicChatHeaderView();
			// The nested view gets PublicChatHeaderViewModel as its own context, read once when
			// this header's context is applied.
			publicChatHeaderView.SetBinding(
				BindableObject.BindingContextProperty,
				static (ChatHeaderViewModel viewModel) => viewModel.PublicChatHeaderViewModel,
				BindingMode.OneTime);

			// Row 1, between the title line and the participant line.
			Grid.SetRow(publicChatHeaderView, 1);
			Children.Add(publicChatHeaderView);
		}

		private void AddParticipantLine()
		{
			// Columns in order: add icon, participant list (star width, truncated), complete icon,
			// Complete label and the more button.
			var grid = new Grid
			{
				ColumnDefinitions =
				[
					new ColumnDefinition { Width = GridLength.Auto },
					new ColumnDefinition { Width = GridLength.Star },
					new ColumnDefinition { Width = GridLength.Auto },
					new ColumnDefinition { Width = GridLength.Auto },
					new ColumnDefinition { Width = GridLength.Auto }
				],
				Margin = new Thickness(0, 2, 0, 0)
			};

			// The -4 left margin shifts the icon 4 units to the left.
			var imageAddParticipant = new GaltevanImageButton
			{
				Margin = new Thickness(-4, 0, 0, 0),
				Style = Application.Current.Resources.TryGetOrDefault<Style>("GaltevanImageButton_Base"),
				Source = "add_participant.svg"
			};
			imageAddParticipant.SetBinding(
				GaltevanImageButton.CommandProperty,
				static (ChatHeaderViewModel viewModel) => viewModel.OpenAddParticipantsViewCommand,
				BindingMode.OneTime);
			imageAddParticipant.SetBinding(
				IsVisibleProperty,
				static (ChatHeaderViewModel viewModel) => viewModel.IsEnabled,
				BindingMode.OneWay);

			grid.Add(imageAddParticipant);

			var labelParticipant = new Label
			{
				FontFamily = Application.Current.Resources.TryGetOrDefault<string>("TextNormalFontfamily"),
				FontSize = Application.Current.Resources.TryGetOrDefault<double>("TextNormalSize"),
				LineBreakMode = LineBreakMode.TailTruncation,
				VerticalOptions = LayoutOptions.Center
			};
			labelParticipant.SetBinding(Label.TextProperty, static (ChatHeaderViewModel viewModel) => viewModel.UsersString);
			// Tapping the participant text runs the same command as the add icon.
			var participantTapGestureRecognizer = new TapGestureRecognizer();
			participantTapGestureRecognizer.SetBinding(
				TapGestureRecognizer.CommandProperty,
				static (ChatHeaderViewModel viewModel) => viewModel.OpenAddParticipantsViewCommand,
				BindingMode.OneTime);
			labelParticipant.GestureRecognizers.Add(participantTapGestureRecognizer);

			Grid.SetColumn(labelParticipant, 1);
			grid.Add(labelParticipant);

			var imageCompleted = new GaltevanImageButton()
			{
				Style = Application.Current.Resources.TryGetOrDefault<Style>("GaltevanImageButton_Base"),
				Source = "complete.svg"
			};
			imageCompleted.SetBinding(
				GaltevanImageButton.CommandProperty,
				static (ChatHeaderViewModel viewModel) => viewModel.CompleteChatCommand,
				BindingMode.OneTime);
			imageCompleted.SetBinding(
				IsVisibleProperty,
				static (ChatHeaderViewModel viewModel) => viewModel.IsEnabled,
				BindingMode.OneWay);

			Grid.SetColumn(imageCompleted, 2);
			grid.Add(imageCompleted);

			var labelCompleted = new Label
			{
				FontFamily = Application.Current.Resources.TryGetOrDefault<string>("TextNormalFontfamily"),
				FontSize = Application.Current.Resources.TryGetOrDefault<double>("TextNormalSize"),
				LineBreakMode = LineBreakMode.TailTruncation,
				Margin = new Thickness(0, 0, 4, 0),
				Text = "Complete",
				TextColor = Application.Current.Resources.TryGetOrDefault<Color>("MainBlue"),
				VerticalOptions = LayoutOptions.Center
			};

			// The add icon, complete icon and Complete label all hide when IsEnabled is false. The
			// more button has no visibility binding and stays shown.
			labelCompleted.SetBinding(
				IsVisibleProperty,
				static (ChatHeaderViewModel viewModel) => viewModel.IsEnabled,
				BindingMode.OneWay);

			var completeTapGestureRecognizer = new TapGestureRecognizer();
			completeTapGestureRecognizer.SetBinding(
				TapGestureRecognizer.CommandProperty,
				static (ChatHeaderViewModel viewModel) => viewModel.CompleteChatCommand,
				BindingMode.OneTime);
			labelCompleted.GestureRecognizers.Add(completeTapGestureRecognizer);

			Grid.SetColumn(labelCompleted, 3);
			grid.Add(labelCompleted);

			var imageShowChatMenu = new GaltevanImageButton
			{
				Style = Application.Current.Resources.TryGetOrDefault<Style>("GaltevanImageButton_Base"),
				Source = "more.svg"
			};
			// Uses a Clicked handler, which can read the button's size and absolute position to
			// place the menu.
			imageShowChatMenu.Clicked += OnOpenMenuClicked;
			
			Grid.SetColumn(imageShowChatMenu, 4);
			grid.Add(imageShowChatMenu);

			Grid.SetRow(grid, 2);

			Children.Add(grid);
		}
		
		private void AddChatMenu()
		{
			// The layer is shown while IsMenuOpened is true, and its clicks run the menu's
			// BackgroundClickedCommand.
			var menuFrame = new ClickableLayoutSource();
			menuFrame.SetBinding(
				ClickableLayoutSource.IsShownProperty, 
				static (ChatHeaderViewModel viewModel) => viewModel.ChatMenuViewModel.IsMenuOpened);
			menuFrame.SetBinding(
				ClickableLayoutSource.ClickedCommandProperty, 
				static (ChatHeaderViewModel viewModel) => viewModel.ChatMenuViewModel.BackgroundClickedCommand, 
				BindingMode.OneTime);
			
			var menuView = new MenuView();
			// With this view as the source, the menu's context follows this header's
			// BindingContext and becomes null when that context is not a ChatHeaderViewModel.
			menuView.SetBinding(
				BindableObject.BindingContextProperty,
				static (DesktopChatHeaderView view) => (view.BindingContext as ChatHeaderViewModel)?.ChatMenuViewModel,
				source: this);
			
			menuFrame.Content = menuView;
			
			var behavior = new AbsolutePositionBehavior();
			// The behavior's context copies this view's BindingContext, so the next binding
			// resolves MenuPosition against the same view model.
			behavior.SetBinding(
				BindableObject.BindingContextProperty,
				static (DesktopChatHeaderView view) => view.BindingContext,
				BindingMode.OneWay,
				source: this);
			// The nullable lambda lets the path yield null when there is no context. A null value
			// goes through the DefaultForNullConverter resource with NullablePoint(null, null) as
			// its parameter.
			behavior.SetBinding(
				AbsolutePositionBehavior.AbsolutePositionProperty,
				static (ChatHeaderViewModel? viewModel) => viewModel?.ChatMenuViewModel.MenuPosition,
				BindingMode.OneWay,
				converter: Application.Current.Resources.TryGetOrDefault<IValueConverter>("DefaultForNullConverter"),
				converterParameter: new Controls.Models.NullablePoint(null, null));
			// The behavior is attached to the menu view, not to the clickable layer around it.
			menuView.Behaviors.Add(behavior);
			
			Children.Add(menuFrame);
		}

		/// <summary>
		/// Opens the menu at the center of the pressed button, e.g. a button at (100, 40) sized 24
		/// by 24 gives (112, 52). The click is ignored without a ChatHeaderViewModel context or a
		/// GaltevanImageButton sender.
		/// </summary>
		private void OnOpenMenuClicked(object? sender, EventArgs e)
		{
			try
			{
				if (BindingContext is not ChatHeaderViewModel viewModel)
				{
					return;
				}
				
				if (sender is not GaltevanImageButton button)
				{
					return;
				}
				
				var imageAbsolutePosition = button.AbsolutePosition();
				var imageAbsolutePositionCenter = new Point(
					imageAbsolutePosition.X + button.Width / 2,
					imageAbsolutePosition.Y + button.Height / 2);
				viewModel.ChatMenuViewModel.OpenMenu(imageAbsolutePositionCenter);
			}
			catch (Exception exception)
			{
				// Failures are logged here, so the exception does not leave the click handler.
				UILogger.LogError(exception, "Failed on open menu click in DesktopChatHeaderView");
			}
		}
	}
}
