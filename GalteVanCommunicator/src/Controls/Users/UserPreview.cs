/*
 * Lays out a compact user row: a 36 by 36 photo spanning two rows on the left, a header line with
 * name, work-state icon and online marker, and a gray status line underneath. Each child binds to
 * a UserPreviewViewModel in the inherited BindingContext, except that the photo takes that view
 * model's UserPhotoViewModel as its own BindingContext, which the photo's internal ImageSource
 * binding needs. Both text rows share the same left margin so they start beside the photo.
 */
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Extensions;
using Application = Microsoft.Maui.Controls.Application;
using Border = Microsoft.Maui.Controls.Border;

namespace GalteVan.Communicator.Controls.Users;

public class UserPreview : Microsoft.Maui.Controls.Grid
{
    private readonly Microsoft.Maui.Controls.Grid m_headerGrid;

    public UserPreview()
    {
        // Two star rows split the height equally; the photo spans both while header and status
        // take one each.
        RowDefinitions = new RowDefinitionCollection
        {
            new RowDefinition(Microsoft.Maui.GridLength.Star),
            new RowDefinition(Microsoft.Maui.GridLength.Star)
        };

        VerticalOptions = LayoutOptions.Start;

        AddUserPhoto();

        m_headerGrid = CreateHeaderGrid();
        Add(m_headerGrid);

        AddStatusLabel();
    }

    private void AddUserPhoto()
    {
        var userPhoto = new UserPhoto
        {
            WidthRequest = 36,
            HeightRequest = 36,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center
        };

        // OneTime reads UserPhotoViewModel once, so later changes raised for that property are not
        // followed by the photo.
        userPhoto.SetBinding(BindingContextProperty, static (UserPreviewViewModel viewModel) => viewModel.UserPhotoViewModel, mode: Microsoft.Maui.Controls.BindingMode.OneTime);

        Microsoft.Maui.Controls.Grid.SetRowSpan(userPhoto, 2);

        Children.Add(userPhoto);
    }

    private Microsoft.Maui.Controls.Grid CreateHeaderGrid()
    {
        // The name sits in the star column and the work-state icon and online marker in two Auto
        // columns sized to their content.
        var headerGrid = new Microsoft.Maui.Controls.Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(Microsoft.Maui.GridLength.Star),
                new ColumnDefinition(Microsoft.Maui.GridLength.Auto),
                new ColumnDefinition(Microsoft.Maui.GridLength.Auto)
            },
            HorizontalOptions = LayoutOptions.Start,
            Margin = GetTextMargin()
        };

        // TailTruncation keeps a long name on one line, cut at the end, so it cannot push the
        // header into a second line.
        var label = new Microsoft.Maui.Controls.Label
        {
            FontFamily = Application.Current!.Resources.TryGetOrDefault<string>("TextMediumFontFamily"),
            LineBreakMode = Microsoft.Maui.LineBreakMode.TailTruncation,
            VerticalOptions = LayoutOptions.Center
        };

        label.SetBinding(Microsoft.Maui.Controls.Label.TextProperty, static (UserPreviewViewModel viewModel) => viewModel.Name);

        headerGrid.Children.Add(label);

        var workStateIcon = new UserWorkStateIcon
        {
            Margin = new Microsoft.Maui.Thickness(4, 0, 0, 0)
        };

        // Bound the same way as the name, reading WorkState from the UserPreviewViewModel context.
        workStateIcon.SetBinding(UserWorkStateIcon.WorkStateProperty, static (UserPreviewViewModel viewModel) => viewModel.WorkState);
        Microsoft.Maui.Controls.Grid.SetColumn(workStateIcon, 1);

        headerGrid.Children.Add(workStateIcon);

        var onlineMarker = new UserOnlineMarker
        {
            Margin = new Microsoft.Maui.Thickness(4, 0, 0, 0)
        };

        // The marker hides itself whenever IsOnline is false, so this Auto column then takes no
        // visible space.
        onlineMarker.SetBinding(UserOnlineMarker.IsOnlineProperty, static (UserPreviewViewModel viewModel) => viewModel.IsOnline);
        Microsoft.Maui.Controls.Grid.SetColumn(onlineMarker, 2);

        headerGrid.Children.Add(onlineMarker);

        return headerGrid;
    }

    private void AddStatusLabel()
    {
        var statusLabel = new Microsoft.Maui.Controls.Label
        {
            FontSize = GetStatusFontSize(),
            LineBreakMode = Microsoft.Maui.LineBreakMode.TailTruncation,
            Margin = GetTextMargin(),
            TextColor = Application.Current!.Resources.TryGetOrDefault<Microsoft.Maui.Graphics.Color>("MainGray"),
            VerticalOptions = LayoutOptions.Center
        };

        // Row 1 puts the status under the header while the photo still spans both rows.
        statusLabel.SetBinding(Microsoft.Maui.Controls.Label.TextProperty, static (UserPreviewViewModel viewModel) => viewModel.DisplayStatus);
        Microsoft.Maui.Controls.Grid.SetRow(statusLabel, 1);

        Children.Add(statusLabel);
    }

    private static Microsoft.Maui.Thickness GetTextMargin()
    {
        // 44 is the 36 unit photo width plus an 8 unit gap, so the text starts just right of the
        // photo.
        return new Microsoft.Maui.Thickness(44, 0, 0, 0);
    }

    private static double GetStatusFontSize()
    {
        return 13;
    }
}
