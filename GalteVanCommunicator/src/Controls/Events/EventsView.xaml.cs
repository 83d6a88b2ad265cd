/*
 * Code-behind for a content view whose constructor only builds the layout declared in its XAML.
 */
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.Controls.Notifications;
using GalteVan.Communicator.Controls.Primitives;
using GalteVan.Communicator.Controls.Primitives.RangeObservable;

namespace GalteVan.Communicator.Controls.Events;

public partial class EventsView: ContentView
{
  public EventsView()
  {
    // Elements named in the XAML exist only after this call.
    InitializeComponent();
  }
}
