/*
 * Builds one row of an opened-chats list entirely in code. The outer grid puts one or two user
 * photos in an auto-sized left column spanning both rows, and two nested strips on the right: a
 * title row with a close button on top, and an organization view, the last message and a
 * new-message dot below. Nearly every visual binds to OpenedChatListItemViewModel through the
 * inherited BindingContext, and the photo and organization views each take a sub-view-model as
 * their own BindingContext. Tap and pointer gestures forward to view-model commands, and any
 * exception they throw is logged and swallowed.
 */
using System;
using Microsoft.Extensions.Primitives;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.Controls.Primitives;
using GalteVan.Communicator.Controls.Users;

namespace GalteVan.Communicator.Controls.Chats;

public class OpenedChatListItem : Grid
{
    /// <summary>
    /// Nested grid in column 1, row 0: its star column holds the title sub-grid and its auto column
    /// holds the close button.
    /// </summary>
    private readonly Grid m_topGrid;

    /// <summary>
    /// Nested grid in column 1, row 1, with auto, star and auto columns for the organization view,
    /// last message and new-message dot.
    /// </summary>
    private readonly Grid m_bottomGrid;

    public OpenedChatListItem()
    {
        // Any exception is logged and not rethrown, so a failing step leaves the item with only
        // the parts added before it.
        try
        {
            base.ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition() { Width = GridLength.Auto }, new ColumnDefinition() { Width = GridLength.Star } };
            // With HeightRequest 54 and Padding 8, the content height is 54 - 8 - 8 = 38, split
            // into two star rows of 19 each; 38 is also the main photo's size when it is shown
            // alone.
            base.RowDefinitions = new RowDefinitionCollection { new RowDefinition() { Height = GridLength.Star }, new RowDefinition() { Height = GridLength.Star } };

            m_topGrid = new Grid { ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition() { Width = GridLength.Star }, new ColumnDefinition() { Width = GridLength.Auto } } };
            this.Add(m_topGrid, column: 1, row: 0);

            m_bottomGrid = new Grid { ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition() { Width = GridLength.Auto }, new ColumnDefinition() { Width = GridLength.Star }, new ColumnDefinition() { Width = GridLength.Auto } } };
            this.Add(m_bottomGrid, column: 1, row: 1);

            HeightRequest = 54;
            Padding = new Thickness(8);

            AddGestures();
            AddIsLightedTriggers();
            // Both photos go in column 0 and span both rows. The main photo is added after the
            // second one, so it is drawn on top where they overlap.
            AddSecondPhoto();
            AddPhoto();
            AddTitle();
            AddNewMessageMarkerImage();
            AddCloseImageButton();
            AddLastMessageLabel();
        }
        catch (Exception exception)
        {
            UILogger.LogError(exception, "Failed to construct opened chat list item");
        }
    }

    private void AddTitle()
    {
        // Sub-grid for the name and its status icons, aligned to the start so the icons sit right
        // after a short name instead of at the far edge.
        Grid topGrid = new()
        {
            ColumnDefinitions =
            [
                new(GridLength.Star),
                new(GridLength.Auto),
                new(GridLength.Auto),
                new(GridLength.Auto)
            ],
            HorizontalOptions = LayoutOptions.Start
        };

        // The name's text color comes from the ChatStatus triggers: black for Waiting, Inactive
        // and Active, gray for Unprocessed and Closed.
        Label receiverNameLabel = new()
        {
            FontFamily = Application.Current!.Resources.TryGetOrDefault<string>("TextMediumFontFamily"),
            HorizontalOptions = LayoutOptions.Start,
            LineBreakMode = LineBreakMode.TailTruncation,
            VerticalOptions = LayoutOptions.Center,
            Style = Application.Current!.Resources.TryGetOrDefault<Style>("Default_Label"),
            Triggers =
            {
                GetTrigger(ChatStatus.Waiting, "MainBlack"),
                GetTrigger(ChatStatus.Inactive, "MainBlack"),
                GetTrigger(ChatStatus.Active, "MainBlack"),
                GetTrigger(ChatStatus.Unprocessed, "MainGray"),
                GetTrigger(ChatStatus.Closed, "MainGray")
            }
        };
        receiverNameLabel.SetBinding(Label.TextProperty, static (OpenedChatListItemViewModel viewModel) => viewModel.Title);

        UserWorkStateIcon workStateIcon = new()
        {
            Margin = new Thickness(4, 0, 0, 0)
        };
        workStateIcon.SetBinding(UserWorkStateIcon.WorkStateProperty, static (OpenedChatListItemViewModel viewModel) => viewModel.WorkState);

        // The star icon is shown only when IsPublicAssigned is true.
        Image publicChatImage = new()
        {
            Source = "favorite.svg",
            Style = Application.Current!.Resources.TryGetOrDefault<Style>("Icon_Base"),
            Margin = new Thickness(0, 0, 4, 0)
        };
        publicChatImage.SetBinding(IsVisibleProperty, static (OpenedChatListItemViewModel viewModel) => viewModel.IsPublicAssigned);

        UserOnlineMarker isOnlineMarker = new()
        {
            Margin = new Thickness(4, 0, 0, 0)
        };
        isOnlineMarker.SetBinding(UserOnlineMarker.IsOnlineProperty, static (OpenedChatListItemViewModel viewModel) => viewModel.IsOnline);

        topGrid.Add(receiverNameLabel);
        topGrid.Add(workStateIcon, column: 1);
        topGrid.Add(publicChatImage, column: 2);
        topGrid.Add(isOnlineMarker, column: 3);

        m_topGrid.Add(topGrid);
    }

    /// <summary>
    /// Builds a trigger that passes ChatStatus through IsEqualValueConverter, with chatStatus as
    /// the parameter, and fires when the converter returns true. For example, a chat whose status
    /// is Closed matches only the Closed trigger and gets MainGray.
    /// </summary>
    private DataTrigger GetTrigger(ChatStatus chatStatus, string colorName)
    {
        return new DataTrigger(typeof(Label))
        {
            Binding = Binding.Create(static (OpenedChatListItemViewModel viewModel) => viewModel.ChatStatus, converter: Application.Current!.Resources.TryGetOrDefault<IValueConverter>("IsEqualValueConverter"), converterParameter: chatStatus),
            Value = true,
            Setters =
            {
                new Setter()
                {
                    // If the color key is missing from the application resources, the setter's
                    // value is null.
                    Property = Label.TextColorProperty,
                    Value = Application.Current!.Resources.TryGetValue(colorName, out object value) ? value : null
                }
            }
        };
    }

    /// <summary>
    /// The second photo is 26×26, top-aligned, with a 12-unit left margin. Together with the main
    /// photo's 12-unit top margin in its shrunken state, the two photos form a staggered pair.
    /// </summary>
    private void AddSecondPhoto()
    {
        UserPhoto secondUserPhoto = new()
        {
            HeightRequest = 26,
            WidthRequest = 26,
            Margin = new Thickness(12, 0, 8, 0),
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.End
        };
        // This replaces the photo's own BindingContext with the sub-view-model, so any later plain
        // binding on this element would resolve against that sub-view-model.
        secondUserPhoto.SetBinding(BindingContextProperty, static (OpenedChatListItemViewModel viewModel) => viewModel.SecondUserPhotoViewModel);
        // Because of the BindingContext swap above, visibility is bound with source: this and read
        // through the row's BindingContext. The null-conditional yields null when that context is
        // another type, and the null goes to DefaultForNullConverter with false as its parameter.
        secondUserPhoto.SetBinding(IsVisibleProperty, static (OpenedChatListItem view) => (view.BindingContext as OpenedChatListItemViewModel)?.IsSecondUserPhotoVisible, source: this, converter: Application.Current!.Resources.TryGetOrDefault<IValueConverter>("DefaultForNullConverter")!, converterParameter: false);

        Add(secondUserPhoto);
        // Spans both rows so the photo column covers the full 38-unit content height.
        Grid.SetRowSpan(secondUserPhoto, 2);
    }

    private void AddPhoto()
    {
        UserPhoto userPhoto = new()
        {
            Margin = new Thickness(0, 0, 8, 0),
            HorizontalOptions = LayoutOptions.Start,
            Triggers =
            {
                new DataTrigger(typeof(UserPhoto))
                {
                    Binding = Binding.Create(static (OpenedChatListItem view) => (view.BindingContext as OpenedChatListItemViewModel)?.IsSecondUserPhotoVisible, converter: Application.Current!.Resources.TryGetOrDefault<IValueConverter>("DefaultForNullConverter")!, converterParameter: false, source: this),
                    Value = false,
                    Setters =
                    {
                        new Setter() { Property = HeightRequestProperty, Value = 38 },
                        new Setter() { Property = WidthRequestProperty, Value = 38 },
                    }
                },
                new DataTrigger(typeof(UserPhoto))
                {
                    Binding = Binding.Create(static (OpenedChatListItem view) => (view.BindingContext as OpenedChatListItemViewModel)?.IsSecondUserPhotoVisible, converter: Application.Current!.Resources.TryGetOrDefault<IValueConverter>("DefaultForNullConverter")!, converterParameter: false, source: this),
                    Value = true,
                    Setters =
                    {
                        new Setter() { Property = HeightRequestProperty, Value = 26 },
                        new Setter() { Property = WidthRequestProperty, Value = 26 },
                        new Setter() { Property = MarginProperty, Value = new Thickness(0, 12, 8, 0) },
                    }
                }
            }
        };

        userPhoto.SetBinding(BindingContextProperty, static (OpenedChatListItemViewModel viewModel) => viewModel.UserPhotoViewModel);

        Add(userPhoto);
        Grid.SetRowSpan(userPhoto, 2);
    }

    /// <summary>
    /// The row background is MainSelectedArea while IsLighted is true and White while it is false.
    /// If the binding produces neither value, for example with no view model, neither trigger
    /// applies.
    /// </summary>
    private void AddIsLightedTriggers()
    {
        Triggers.Add(new DataTrigger(typeof(Grid))
        {
            Binding = Binding.Create(static (OpenedChatListItemViewModel viewModel) => viewModel.IsLighted),
            Value = true,
            Setters =
            {
                new Setter()
                {
                    Property = BackgroundColorProperty,
                    Value = Application.Current!.Resources.TryGetOrDefault<Color>("MainSelectedArea")
                }
            }
        });
        Triggers.Add(new DataTrigger(typeof(Grid))
        {
            Binding = Binding.Create(static (OpenedChatListItemViewModel viewModel) => viewModel.IsLighted),
            Value = false,
            Setters =
            {
                new Setter()
                {
                    Property = BackgroundColorProperty,
                    Value = Application.Current!.Resources.TryGetOrDefault<Color>("White")
                }
            }
        });
    }

    private void AddNewMessageMarkerImage()
    {
        // The 6×6 size with a corner radius of 3 makes the marker a circle. Its color is a fixed
        // RGB value, not a resource.
        Border newMessagesBorder = new()
        {
            HeightRequest = 6,
            WidthRequest = 6,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(3) },
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            BackgroundColor = new Color(22, 103, 192),
            Margin = 0,
            Padding = 0,
            StrokeThickness = 0
        };
        // The dot is shown only while HasNewMessages is true.
        newMessagesBorder.SetBinding(IsVisibleProperty, static (OpenedChatListItemViewModel viewModel) => viewModel.HasNewMessages);

        m_bottomGrid.Add(newMessagesBorder, column: 2);
    }

    private void AddCloseImageButton()
    {
        // The negative margins pull the button 4 units into the row's padding on the top and
        // sides.
        GaltevanImageButton closeChatButton = new()
        {
            Source = "chat_close.svg",
            Style = Application.Current!.Resources.TryGetOrDefault<Style>("GaltevanImageButton_Base"),
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.End,
            Margin = new Thickness(-4, -4, -4, 0)
        };
        // The button is shown only while the view model reports the row as hovered. Clicking it
        // runs CloseChatCommand with ActiveChat as the parameter.
        closeChatButton.SetBinding(IsVisibleProperty, static (OpenedChatListItemViewModel viewModel) => viewModel.IsHovered);
        closeChatButton.SetBinding(GaltevanImageButton.CommandProperty, static (OpenedChatListItemViewModel viewModel) => viewModel.CloseChatCommand);
        closeChatButton.SetBinding(GaltevanImageButton.CommandParameterProperty, static (OpenedChatListItemViewModel viewModel) => viewModel.ActiveChat);

        m_topGrid.Add(closeChatButton, column: 1);
    }

    private void AddLastMessageLabel()
    {
        // The organization view sits in the auto column before the message text. It gets its own
        // sub-view-model as BindingContext and is limited to one line.
        ChatOrganizationView chatOrganizationView = new()
        {
            FontSize = Application.Current!.Resources.TryGetOrDefault<double>("TextNormalSmallerSize"),
            MaxLines = 1,
            Style = Application.Current!.Resources.TryGetOrDefault<Style>("Default_Label"),
            Margin = new Thickness(0, 0, 4, 0),
            VerticalOptions = LayoutOptions.Center
        };
        chatOrganizationView.SetBinding(BindingContextProperty, static (OpenedChatListItemViewModel viewModel) => viewModel.ChatOrganizationViewModel);

        m_bottomGrid.Add(chatOrganizationView);

        // The last message fills the star column and is cut with an ellipsis on one line, so the
        // dot in column 2 stays visible.
        Label lastMessageLabel = new()
        {
            FontSize = Application.Current!.Resources.TryGetOrDefault<double>("TextNormalSmallerSize"),
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1,
            Style = Application.Current!.Resources.TryGetOrDefault<Style>("Default_Label"),
            TextColor = Application.Current.Resources.TryGetOrDefault<Color>("MainGray"),
            VerticalOptions = LayoutOptions.Center
        };
        lastMessageLabel.SetBinding(Label.TextProperty, static (OpenedChatListItemViewModel viewModel) => viewModel.LastMessage);

        m_bottomGrid.Add(lastMessageLabel, column: 1);
    }

    private void OnPointerEntered(object sender, PointerEventArgs e)
    {
        // Runs only when the BindingContext is the expected view model. The command is executed
        // directly with a null parameter, and a null command is skipped.
        if (BindingContext is OpenedChatListItemViewModel viewModel)
        {
            try
            {
                viewModel.PointerEnteredCommand?.Execute(null);
            }
            catch (Exception exception)
            {
                UILogger.LogError(exception, "Failed on pointer entered in opened chat list item");
            }
        }
    }

    private void OnPointerExited(object sender, PointerEventArgs e)
    {
        if (BindingContext is OpenedChatListItemViewModel viewModel)
        {
            try
            {
                viewModel.PointerExitedCommand?.Execute(null);
            }
            catch (Exception exception)
            {
                UILogger.LogError(exception, "Failed on pointer exited in opened chat list item");
            }
        }
    }

    /// <summary>
    /// The tap recognizer drives chat opening. The pointer recognizer supplies the enter and exit
    /// events behind the hover commands.
    /// </summary>
    private void AddGestures()
    {
        TapGestureRecognizer tapGesture = new();
        tapGesture.Tapped += OnTapped;

        GestureRecognizers.Add(tapGesture);

        PointerGestureRecognizer pointerOverlap = new();
        pointerOverlap.PointerEntered += OnPointerEntered;
        pointerOverlap.PointerExited += OnPointerExited;

        GestureRecognizers.Add(pointerOverlap);
    }

    private void OnTapped(object sender, TappedEventArgs e)
    {
        if (BindingContext is OpenedChatListItemViewModel viewModel)
        {
            try
            {
                // ActiveChat is passed to both CanExecute and Execute. If the command is null, the
                // comparison with true is false, so nothing runs.
                if (viewModel.OpenChatCommand?.CanExecute(viewModel.ActiveChat) == true)
                {
                    viewModel.OpenChatCommand?.Execute(viewModel.ActiveChat);
                }
            }
            catch (Exception exception)
            {
                UILogger.LogError(exception, "Failed on tapped in opened chat list item");
            }
        }
    }
}
