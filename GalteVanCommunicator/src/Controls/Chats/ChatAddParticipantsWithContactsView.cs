/*
 * Builds a white two-row grid: the add-participants panel sits in an auto-height top row and the
 * contacts list fills the rest. Each child takes one sub-view-model of the grid's own binding
 * context. A one-pixel separator spans both rows and moves between the left and right edge as the
 * participants view-model's IsCreateMode changes.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.Controls.Contacts;
using Microsoft.Maui.Graphics;

namespace GalteVan.Communicator.Controls.Chats;

public class ChatAddParticipantsWithContactsView : Grid
{
  #region Constructors

  public ChatAddParticipantsWithContactsView()
  {
      RowDefinitions = new RowDefinitionCollection
      {
        new RowDefinition(GridLength.Auto),
        new RowDefinition(GridLength.Star)
      };
      BackgroundColor = Colors.White;

      // The 1-unit left margin keeps the panel clear of the separator when the separator sits at
      // the Start edge.
      ChatAddParticipantsView = new ChatAddParticipantsView
      {
        Margin = new Thickness(1, 0, 0, 0)
      };
      // The binding path is relative to the inherited BindingContext, so the grid's context must
      // expose a property with this name.
      ChatAddParticipantsView.SetBinding(BindingContextProperty,
        new Binding(nameof(ChatAddParticipantsWithContactsViewModel.ChatAddParticipantsViewModel))
      );
      Add(ChatAddParticipantsView);

      var contactsListView = new ContactsListView();
      contactsListView.SetBinding(BindingContextProperty,
        new Binding(nameof(ChatAddParticipantsWithContactsViewModel.ContactsListViewModel))
      );
      // Column 0, row 1, the star row, so the list takes all the height the top panel leaves.
      this.Add(contactsListView, 0, 1);

      var separator = new ContentView
      {
        BackgroundColor = Application.Current.Resources.TryGetOrDefault<Color>("TablesSeparator"),
        VerticalOptions = LayoutOptions.Fill,
        WidthRequest = 1,
        HorizontalOptions = LayoutOptions.Start,
        Triggers =
        {
          new DataTrigger(typeof(ContentView))
          {
            // IsCreateMode true puts the line on the right edge (End). The second trigger pins it
            // to Start for false.
            Binding = new Binding(nameof(ChatAddParticipantsWithContactsViewModel.ChatAddParticipantsViewModel) + "." + nameof(ChatAddParticipantsViewModel.IsCreateMode)),
            Value = true,
            Setters =
            {
              new Setter
              {
                Property = HorizontalOptionsProperty,
                Value = LayoutOptions.End
              }
            }
          },
          new DataTrigger(typeof(ContentView))
          {
            Binding = new Binding(nameof(ChatAddParticipantsWithContactsViewModel.ChatAddParticipantsViewModel) + "." + nameof(ChatAddParticipantsViewModel.IsCreateMode)),
            Value = false,
            Setters =
            {
              new Setter
              {
                Property = HorizontalOptionsProperty,
                Value = LayoutOptions.Start
              }
            }
          },
        }
      };

      Add(separator);
      // Added without row or column it lands in row 0, column 0. The row span stretches it over
      // both rows.
      Grid.SetRowSpan(separator, 2);
  }

  #endregion

  #region Properties

  public ChatAddParticipantsView ChatAddParticipantsView { get; }

  #endregion
}
