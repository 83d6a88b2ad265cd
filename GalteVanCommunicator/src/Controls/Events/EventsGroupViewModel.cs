/*
 * Holds a group of notification item view models in a range-observable collection that starts
 * empty and locks on the caller's synchronization root.
 */
using GalteVan.Communicator.Controls.Notifications;

namespace GalteVan.Communicator.Controls.Events
{
    public class EventsGroupViewModel : Primitives.RangeObservable.RangeObservableCollection<NotificationItemViewModel>
    {
        public EventsGroupViewModel(object synchronizationRoot) : base([], synchronizationRoot)
        {
        }
    }
}
