/*
 * Groups opened-chat list items under a single date. Each group is an observable collection titled
 * with its date. The comparer orders groups newest first. Any item leaving a group through a
 * Remove change is disposed.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Specialized;
using GalteVan.Communicator.Controls.Primitives.RangeObservable;

namespace GalteVan.Communicator.Controls.Chats
{
  public class OpenedChatListGroupView : Grid
  {
  }

  internal class OpenedChatListGroupViewModelComparer : IComparer<OpenedChatListGroupViewModel>
  {
    public int Compare(OpenedChatListGroupViewModel x, OpenedChatListGroupViewModel y)
    {
      // The arguments are swapped (y compared with x), which gives descending order: a later date
      // sorts before an earlier one.
      return y.Date.CompareTo(x.Date);
    }
  }

  public class OpenedChatListGroupViewModel : RangeObservableCollection<OpenedChatListItemViewModel>
  {
    private ILogger m_logger;
    public OpenedChatListGroupViewModel(DateOnly date, IEnumerable<OpenedChatListItemViewModel> items, ILogger logger) : base(items)
    {
      Date = date;
      // The title uses day.month.year with two-digit day and month, separated by dots.
      Title = date.ToString("dd.MM.yyyy");
      m_logger = logger;
      // The subscription starts after the base constructor has received the initial items, so this
      // handler sees only later changes.
      CollectionChanged += OnCollectionChanged;
    }

    public string Title { get; }

    public DateOnly Date { get; }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
      try
      {
        // Disposal happens only for the Remove action. A removed item is disposed here, so it must
        // not be re-added or reused afterwards.
        if (e.Action == NotifyCollectionChangedAction.Remove)
        {
          foreach (var item in e.OldItems)
          {
            if (item is OpenedChatListItemViewModel viewModel)
            {
              viewModel.Dispose();
            }
          }
        }
      }
      catch (Exception ex)
      {
        // A failure while disposing is logged with the group title and not rethrown to the code
        // that changed the collection.
        m_logger.LogError(ex, $"Failed on collection changed in opened chat list group view models '{Title}'");
      }
    }
  }
}
