/*
 * Draws the header of one date group in the chat journal: a small gray centered label bound to the
 * group's Title, with a one-pixel separator along the bottom edge. Its height follows the
 * "ChatJournalGroupHeight" dynamic resource, so the header updates if that resource changes at
 * runtime.
 */
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Extensions;

namespace GalteVan.Communicator.Controls.Chats;

public class ChatJournalGroupView : Grid
{
  #region Constructors

  public ChatJournalGroupView()
  {
    SetDynamicResource(HeightRequestProperty, "ChatJournalGroupHeight");
    var label = new Label
    {
      Style = Application.Current.Resources.TryGetOrDefault<Style>("Default_Label"),
      FontSize = Application.Current.Resources.TryGetOrDefault<double>("TextSmallSize"),
      HorizontalOptions = LayoutOptions.Center,
      VerticalOptions = LayoutOptions.Center,
      TextColor = Application.Current.Resources.TryGetOrDefault<Microsoft.Maui.Graphics.Color>("MainGray")
    };
    // A plain path binding, so the binding context must expose Title, as ChatJournalGroupViewModel
    // does.
    label.SetBinding(Label.TextProperty, nameof(ChatJournalGroupViewModel.Title));
    Add(label);

    var separator = new BoxView
    {
      VerticalOptions = LayoutOptions.End,
      HeightRequest = 1,
      BackgroundColor = Application.Current.Resources.TryGetOrDefault<Microsoft.Maui.Graphics.Color>("TablesSeparator")
    };
    Add(separator);
  }

  #endregion
}
