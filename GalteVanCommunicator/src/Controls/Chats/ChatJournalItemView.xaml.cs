/*
 * Hover, tap and right-tap handling for a chat journal row, forwarding actions to its bound
 * ChatJournalItemViewModel.
 */
using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.Controls.Chats;

public partial class ChatJournalItemView : Grid
{
  public ChatJournalItemView()
  {
    this.InitializeComponent();
  }

  private void OnRightButtonClicked(object sender, TappedEventArgs e)
  {
    if (this.BindingContext is not ChatJournalItemViewModel viewModel)
      return;

    try
    {
      // Position is taken relative to the window's page; any failure is logged, not rethrown.
      var position = e.GetPosition(this.Window.Page);
      if (position != null)
        viewModel.OpenContextMenu(position);
    }
    catch (Exception ex)
    {
      viewModel.Logger?.LogError(ex, $"Error processing right click in chat journal ({e}): {ex.Message}");
    }
  }

  private void OnPointerEntered(object sender, PointerEventArgs e)
  {
    // Hover color comes from the app resource MainSelectedArea; a value that is not a Color sets
    // the background to null.
    if (App.Current.Resources.TryGetValue("MainSelectedArea", out var color))
      this.BackgroundColor = color as Color;
  }

  private void OnPointerExited(object sender, PointerEventArgs e)
  {
    // Resets to white, not to whatever background was set before hovering.
    this.BackgroundColor = Colors.White;
  }

  private void OnClick(object sender, TappedEventArgs e)
  {
    if (this.BindingContext is not ChatJournalItemViewModel viewModel)
      return;

    // Passes the chat id as the command parameter.
    viewModel.OpenChatCommand.Execute(viewModel.ChatId);
  }
}
