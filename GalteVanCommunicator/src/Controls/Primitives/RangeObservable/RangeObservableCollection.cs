/*
 * Extends ObservableCollection so every single-item mutation and every range operation holds a
 * lock on SynchronizationRoot. It adds range insert and remove that raise one Add or Remove
 * notification per run instead of one per item. Update reconciles the contents with a new sequence
 * by id. Matched items are kept and passed to the optional update callback. The rest become
 * contiguous runs collected in a ChangeModel and flushed through InsertRange or RemoveRangeAt. The
 * lock is a Monitor, so these nested calls re-enter it on the same thread.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace GalteVan.Communicator.Controls.Primitives.RangeObservable;

public class RangeObservableCollection<T>
    : ObservableCollection<T>, ISynchronizedCollection
{
  public RangeObservableCollection()
      : base()
  {
    SynchronizationRoot = new();
  }

  public RangeObservableCollection(IEnumerable<T> collection)
      : base(collection)
  {
    SynchronizationRoot = new();
  }

  public RangeObservableCollection(List<T> list)
      : base(list)
  {
    SynchronizationRoot = new();
  }

  /// <summary>
  /// Lets several collections share one lock object; null is rejected.
  /// </summary>
  public RangeObservableCollection(IEnumerable<T> collection, object synchronizationRoot)
      : base(collection) =>
      SynchronizationRoot = synchronizationRoot ?? throw new ArgumentNullException(nameof(synchronizationRoot));

  public object SynchronizationRoot { get; }

  protected override void InsertItem(int index, T item)
  {
    lock (SynchronizationRoot)
    {
      base.InsertItem(index, item);
    }
  }

  protected override void RemoveItem(int index)
  {
    lock (SynchronizationRoot)
    {
      base.RemoveItem(index);
    }
  }

  protected override void SetItem(int index, T item)
  {
    lock (SynchronizationRoot)
    {
      base.SetItem(index, item);
    }
  }

  protected override void MoveItem(int oldIndex, int newIndex)
  {
    lock (SynchronizationRoot)
    {
      base.MoveItem(oldIndex, newIndex);
    }
  }

  protected override void ClearItems()
  {
    lock (SynchronizationRoot)
    {
      base.ClearItems();
    }
  }

  /// <summary>
  /// Writes to the underlying Items list directly, so no per-item events fire. Notifications for
  /// Count, the indexer and one Add carrying the whole batch follow.
  /// </summary>
  public void InsertRange(int index, IList<T> items)
  {
    lock (SynchronizationRoot)
    {
      if (items.Count == 0)
        return;

      var currentIndex = index;
      // As in the base class, this rejects the change while a CollectionChanged handler is running
      // and more than one handler is attached.
      CheckReentrancy();
      foreach (var item in items)
      {
        Items.Insert(currentIndex, item);
        ++currentIndex;
      }
      OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
      OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
      OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, (System.Collections.IList)items, index));
    }
  }

  /// <summary>
  /// Removes up to count items starting at index, and the loop stops at the end of the list. For
  /// example, with 5 items RemoveRangeAt(3, 10) removes 2.
  /// </summary>
  public void RemoveRangeAt(int index, int count)
  {
    var list = new List<T>();
    lock (SynchronizationRoot)
    {
      for (int i = 0; i < count && index < Items.Count; i++)
      {
        list.Add(Items[index]);
        Items.RemoveAt(index);
      }
      OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
      OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
      OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, list, index));
    }
  }

  /// <summary>
  /// Unlike Clear, which raises Reset, this reports every removed item in one Remove notification.
  /// </summary>
  public void ClearByRemove()
  {
    lock (SynchronizationRoot)
    {
      RemoveRangeAt(0, Items.Count);
    }
  }

  public void Update<TId>(IEnumerable<T> newItems, Func<T, TId> getId, Action<T, T>? update = null)
  {
    lock (SynchronizationRoot)
    {
      UpdateSynchronized(newItems, getId, update);
    }
  }

  /// <summary>
  /// Walks the new sequence with a cursor into the current collection. A stale current item is
  /// queued for removal, a new item whose later id is still present is queued for insertion, and a
  /// match flushes the pending run. Example: [A,B,C] to [B,D,C] removes A at 0, then inserts D at
  /// 1, giving [B,D,C].
  /// </summary>
  private void UpdateSynchronized<TId>(IEnumerable<T> newItems, Func<T, TId> getId, Action<T, T>? update)
  {
    // Holds the ids still expected; a current item whose id is absent from this set is stale.
    var newItemsIds = newItems.Select(i => getId(i)).ToHashSet();

    var index = 0;
    var changeModel = new ChangeModel<T>();

    foreach (var newItem in newItems)
    {
      var id = getId(newItem);
      var processed = false;
      while (index < this.Count)
      {
        var itemInCollectionId = getId(this[index]);
        if (itemInCollectionId.Equals(id))
        {
          update?.Invoke(this[index], newItem);

          // Flushing moves index by the run size, so after the increment it points past the
          // matched item.
          ProcessModification(changeModel, ref index);
          ++index;

          processed = true;
          break;
        }
        else
        {
          if (!newItemsIds.Contains(itemInCollectionId))
            AddItemToRemovingModification(ref index, changeModel);
          else
          {
            // The current item is wanted later, so the new item goes in before it. The cursor
            // stays put because the insertion is not applied yet.
            AddItemToAddingModification(ref index, changeModel, newItem);

            processed = true;
            break;
          }
        }
      }

      // When the collection has run out, the new item joins the pending insertion run. Once
      // handled, an id is dropped from the set, so later current items with the same id count as
      // stale.
      if (!processed)
        AddItemToAddingModification(ref index, changeModel, newItem);
      else
        newItemsIds.Remove(id);
    }

    // Flushes the pending run, queues everything left past the cursor as one removal run, then
    // flushes that.
    ProcessModification(changeModel, ref index);
    while (index < this.Count)
      AddItemToRemovingModification(ref index, changeModel);
    ProcessModification(changeModel, ref index);
  }

  /// <summary>
  /// Switching from a removal run flushes it first, so a ChangeModel holds one kind at a time; a
  /// fresh run starts at the cursor.
  /// </summary>
  private void AddItemToAddingModification(ref int collectionIndex, ChangeModel<T> changeModel, T newItem)
  {
    if (changeModel.IsRemoving && changeModel.Items.Count > 0)
      ProcessModification(changeModel, ref collectionIndex);

    if (changeModel.Items.Count == 0)
      changeModel.StartIndex = collectionIndex;

    changeModel.IsRemoving = false;
    changeModel.Items.Add(newItem);
  }

  /// <summary>
  /// Uses the same run switching as above. The cursor advances past the queued item because it
  /// stays in the collection until the flush.
  /// </summary>
  private void AddItemToRemovingModification(ref int collectionIndex, ChangeModel<T> changeModel)
  {
    if (!changeModel.IsRemoving && changeModel.Items.Count > 0)
      ProcessModification(changeModel, ref collectionIndex);

    if (changeModel.Items.Count == 0)
      changeModel.StartIndex = collectionIndex;

    changeModel.IsRemoving = true;
    changeModel.Items.Add(this[collectionIndex]);
    ++collectionIndex;
  }

  /// <summary>
  /// Applies the run and shifts the caller's cursor. A removal pulls it back by the run size
  /// because those items vanish before it; an insertion pushes it forward past the new items.
  /// </summary>
  private void ProcessModification(ChangeModel<T> changeModel, ref int lastProcessedItemIndex)
  {
    if (changeModel.Items.Count == 0)
      return;

    if (changeModel.IsRemoving)
    {
      RemoveRangeAt(changeModel.StartIndex, changeModel.Items.Count);
      lastProcessedItemIndex -= changeModel.Items.Count;
    }
    else
    {
      // A copy is passed because the model's list is cleared right after and would otherwise be
      // the list carried by the Add notification.
      InsertRange(changeModel.StartIndex, changeModel.Items.ToList());
      lastProcessedItemIndex += changeModel.Items.Count;
    }

    changeModel.Items.Clear();
  }
}
