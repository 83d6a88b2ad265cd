/*
 * Wraps a flat list so it reads through the same accessor interface as grouped data: every element
 * becomes a non-header item, and there are no groups, so IsGroup is false and GetGroup is null for
 * any input.
 */
using System.Collections;
using GalteVan.Communicator.Pages;

namespace GalteVan.Communicator.Controls.Primitives.GaltevanCollection;

/// <summary>
/// The accessor for retrieving data in a unified manner from nested and ungrouped collection.
/// </summary>
public class ListAccessor : IGroupListAccessor, IEnumerable<GroupListItem>
{
    public ListAccessor(IList list)
    {
        // A null list gives zero items.
        int count = list != null ? list.Count : 0;

        m_items = new GroupListItem[count];
        for (int itemIndex = 0; itemIndex < count; itemIndex++)
        {
            m_items[itemIndex] = new GroupListItem(false, list[itemIndex]);
        }
    }

    public int Count() => m_items.Length;

    public IEnumerator<GroupListItem> GetEnumerator() => ((IEnumerable<GroupListItem>)m_items).GetEnumerator();

    public bool IsGroup(object element) => false;

    public int IndexOf(object element)
    {
        for (int itemIndex = 0; itemIndex < m_items.Length; itemIndex++)
        {
            // Static Equals compares by value and accepts null, so the first equal item's index is
            // returned.
            if (Equals(m_items[itemIndex].Item, element))
            {
                return itemIndex;
            }
        }

        return -1;
    }

    public GroupListItem Get(int index)
    {
        if (index < 0 || index >= m_items.Length)
        {
            return null;
        }

        return m_items[index];
    }

    public object GetGroup(int index) => null;

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private readonly GroupListItem[] m_items;
}
