/*
 * Brings an observable collection in line with new data through single inserts, adds and removals
 * instead of clearing it. Update makes the collection follow the order of newItems by id; Merge
 * adds items into a comparer-ordered collection and never removes any.
 */
using System.Collections.ObjectModel;

namespace GalteVan.Communicator.BusinessLogic.Extensions;

public static class ObservableCollectionExtensions
{
	public static ObservableCollection<TItem> Update<TItem, TId>(this ObservableCollection<TItem> collection, IEnumerable<TItem> newItems, Func<TItem, TId> getId)
	{
		// Ids of all new items, used to tell stale existing items, which are removed, from ones
		// that appear later, which are kept. newItems is enumerated twice, so both passes must
		// yield the same sequence.
		HashSet<TId> newIds = new HashSet<TId>();
		foreach (TItem newItem in newItems)
		{
			newIds.Add(getId(newItem));
		}
		Int32 index = 0;
		foreach (TItem newItem in newItems)
		{
			Boolean done = false;
			TId id = getId(newItem);
			while (index < collection.Count)
			{
				TId existingId = getId(collection[index]);
				// On a matching id the existing instance stays in place and is not replaced by the
				// new item.
				if (existingId.Equals(id))
				{
					index++;
					done = true;
					break;
				}
				if (!newIds.Contains(existingId))
				{
					collection.RemoveAt(index);
					continue;
				}
				// Example: collection B,A with new items A,B: A is inserted before B giving A,B,A,
				// then B matches, and the leftover A is removed by the trailing loop.
				collection.Insert(index, newItem);
				index++;
				done = true;
				break;
			}
			if (!done)
			{
				collection.Add(newItem);
				index++;
			}
		}
		while (index < collection.Count)
		{
			collection.RemoveAt(index);
		}
		return collection;
	}

	public static ObservableCollection<TItem> Merge<TItem>(this ObservableCollection<TItem> collection, IEnumerable<TItem> newItems, IComparer<TItem> comparer)
	{
		Int32 index = 0;
		foreach (TItem newItem in newItems.OrderBy((TItem i) => i, comparer))
		{
			Boolean done = false;
			// The forward-only walk relies on the collection already being in comparer order; a
			// new item comparing equal to an existing one is skipped.
			while (index < collection.Count)
			{
				TItem existingItem = collection[index];
				Int32 comparerResult = comparer.Compare(existingItem, newItem);
				if (comparerResult < 0)
				{
					index++;
					continue;
				}
				if (comparerResult == 0)
				{
					index++;
					done = true;
					break;
				}
				collection.Insert(index, newItem);
				index++;
				done = true;
				break;
			}
			if (!done)
			{
				collection.Add(newItem);
				index++;
			}
		}
		return collection;
	}
}
