/*
 * Draws the header row for one day in the calls journal. It is a single-cell grid whose height
 * comes from a dynamic resource. The grid holds a centered title label bound to the group's Title,
 * with a one-unit separator line pinned to the bottom. Style, font size and colors are read from
 * application resources through TryGetOrDefault.
 */
using GalteVan.Communicator.BusinessLogic.Extensions;
using Border = Microsoft.Maui.Controls.Border;
using Grid = Microsoft.Maui.Controls.Grid;
using Label = Microsoft.Maui.Controls.Label;
using GridLength = Microsoft.Maui.GridLength;
using GridUnitType = Microsoft.Maui.GridUnitType;
using LayoutOptions = Microsoft.Maui.Controls.LayoutOptions;
using Microsoft.Maui.Graphics;

namespace GalteVan.Communicator.Controls.CallsJournal;

public class CallsJournalGroupView : Grid
{
    public CallsJournalGroupView()
    {
        // A dynamic resource reference makes the header height follow later changes to that
        // resource instead of copying its value once.
        this.SetDynamicResource(HeightRequestProperty, ResourceNames.CallsJournalGroupHeight);

        var label = new Label()
        {
            Style = Application.Current.Resources.TryGetOrDefault<Microsoft.Maui.Controls.Style>(ResourceNames.Default_Label),
            FontSize = Application.Current.Resources.TryGetOrDefault<double>(ResourceNames.TextSmallSize),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            TextColor = Application.Current.Resources.TryGetOrDefault<Color>(ResourceNames.MainGray)
        };
        // The binding path resolves against the BindingContext, which is expected to be a
        // CallsJournalGroupViewModel.
        label.SetBinding(Label.TextProperty, nameof(CallsJournalGroupViewModel.Title));
        Add(label);

        // The line shares the grid's only cell with the label; VerticalOptions End keeps it at the
        // bottom edge below the title.
        var line = new BoxView()
        {
            VerticalOptions = LayoutOptions.End,
            HeightRequest = 1,
            BackgroundColor = Application.Current.Resources.TryGetOrDefault<Color>(ResourceNames.TablesSeparator)
        };
        Add(line);
     }
}
