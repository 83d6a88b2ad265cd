/*
 * Code-behind for one calls journal row. A tap starts a call through the bound item's
 * StartCallCommand, and a right tap opens its context menu at the tap position. Pointer enter and
 * exit switch the row's hover background.
 */
using System;
using Application = Microsoft.Maui.Controls.Application;
using Rectangle = Microsoft.Maui.Controls.Shapes.Rectangle;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Logging;

namespace GalteVan.Communicator.Controls.CallsJournal;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class CallsJournalItemView : Grid
{
    public CallsJournalItemView()
    {
        InitializeComponent();
    }

    private void OnRightButtonClicked(object sender, TappedEventArgs e)
    {
        var viewModel = BindingContext as CallsJournalItemViewModel;
        if (viewModel is not null)
        {
            try
            {
                // The position is taken relative to the window's page so the menu is placed in
                // page coordinates. When there is no position, no menu is opened.
                Point? point = e.GetPosition(Window.Page);
                if (point.HasValue)
                {
                    viewModel.OpenContextMenu(point);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged through UILogger rather than left to escape the event
                // handler.
                UILogger.LogError(ex, $"Error processing right click in calls journal ({e})");
            }
        }
    }

    private void OnPointerEntered(object sender, PointerEventArgs e)
    {
        // The hover color comes from the MainSelectedArea resource; if that key is missing, the
        // background stays unchanged.
        if (Application.Current.Resources.TryGetValue(ResourceNames.MainSelectedArea, out object value))
        {
            BackgroundColor = value as Color;
        }
    }

    private void OnPointerExited(object sender, PointerEventArgs e)
    {
        // Exiting always resets to white, not to whatever color the row had before hovering.
        BackgroundColor = Colors.White;
    }

    private void OnClick(object sender, TappedEventArgs e)
    {
        var viewModel = BindingContext as CallsJournalItemViewModel;
        // The item's Id is passed as the command parameter. If the BindingContext is not a
        // CallsJournalItemViewModel, the tap does nothing.
        viewModel?.StartCallCommand.Execute(viewModel.Id);
    }
}
