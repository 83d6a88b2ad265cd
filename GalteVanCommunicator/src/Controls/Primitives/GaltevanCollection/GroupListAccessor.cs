/*
 * Flattens a list of groups into one item array: each group becomes a header item, followed by its
 * children when the group is itself an IList. Lookups by flat index, by group position and by
 * element all read arrays filled once in the constructor, so later changes to the source lists do
 * not show up here.
 */
using System.Collections;
using System.Linq;
using GalteVan.Communicator.Pages;

namespace GalteVan.Communicator.Controls.Primitives.GaltevanCollection;

/// <summary>
/// The accessor for retrieving data in a unified manner from nested and ungrouped collection.
/// </summary>
internal class GroupListAccessor : IGroupListAccessor, IEnumerable<GroupListItem>
{
    public GroupListAccessor(IList lists)
    {
        // A null list yields no groups and an empty item array.
        int groupCount = lists != null ? lists.Count : 0;
        m_groups = new object[groupCount];
        m_groupIndexes = new int[groupCount];
        List<GroupListItem> items = new List<GroupListItem>();
        for (int groupIndex = 0; groupIndex < groupCount; groupIndex++)
        {
            object group = lists[groupIndex];
            m_groups[groupIndex] = group;
            // Records the flat index of each header; e.g. group A with two children, then group B,
            // gives items A, a1, a2, B and header indexes [0, 3].
            m_groupIndexes[groupIndex] = items.Count;
            items.Add(new GroupListItem(true, group));

            //  Expanded group:
            if (group is IList groupItems)
            {
                int itemCount = groupItems.Count;
                for (int itemIndex = 0; itemIndex < itemCount; itemIndex++)
                {
                    items.Add(new GroupListItem(false, groupItems[itemIndex]));
                }
            }
        }
        m_items = items.ToArray();
    }

    public GroupListItem Get(int index)
    {
        if (index < 0 || index >= m_items.Length)
        {
            return null;
        }

        return m_items[index];
    }

    public int Count() => m_items.Length;

    public bool IsGroup(object element) => Array.IndexOf(m_groups, element) >= 0;

    public IEnumerator<GroupListItem> GetEnumerator() => ((IEnumerable<GroupListItem>)m_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => m_items.GetEnumerator();

    public int IndexOf(object element)
    {
        for (int groupIndex = 0; groupIndex < m_groups.Length; groupIndex++)
        {
            object group = m_groups[groupIndex];
            // Groups are matched by reference, so a child element or a distinct but equal object
            // returns -1.
            if (group == element)
            {
                return m_groupIndexes[groupIndex];
            }
        }

        return -1;
    }

    /// <summary>
    /// Takes a group position, not a flat index; an out-of-range value throws.
    /// </summary>
    public object GetGroup(int index) => m_groups[index];

    private readonly object[] m_groups;
    private readonly int[] m_groupIndexes;
    private readonly GroupListItem[] m_items;
}
