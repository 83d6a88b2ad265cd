using System.Collections;
using GalteVan.Communicator.Pages;

namespace GalteVan.Communicator.Controls.Primitives.GaltevanCollection;

#nullable enable

/// <summary>
/// Provides methods for enumerating over <see cref="GroupListItem"/> items with 2 list levels. It works unified for nested and not nested lists.
/// </summary>
public class GroupListEnumerator : IEnumerator<GroupListItem?>
{
    /// <summary>
    /// A null list is replaced with an empty sequence so MoveNext simply returns false.
    /// </summary>
    public GroupListEnumerator(IList? list)
    {
        m_list = list ?? Array.Empty<object>();
    }

    /// <summary>
    /// Before the first MoveNext and after the end, reading Current on the outer enumerator follows
    /// that enumerator's own rules.
    /// </summary>
    public GroupListItem? Current
    {
        get
        {
            if (m_groupEnumerator == null)
            {
                // A non-IList element of the outer list is reported as a group header.
                return new GroupListItem(true, m_enumerator.Current);
            }

            return new GroupListItem(false, m_groupEnumerator.Current);
        }
    }

    object? IEnumerator.Current => Current;

    public void Dispose()
    {
        TryDisposeEnumerator(m_enumerator);
        TryDisposeEnumerator(m_groupEnumerator);
    }

    /// <summary>
    /// Order for each element: first the element itself as a header, then, if it is an IList, its
    /// members, then the next outer element.
    /// </summary>
    public bool MoveNext()
    {
        if (m_groupEnumerator != null)
        {
            // Inside a group list enumeration:
            if (m_groupEnumerator.MoveNext())
            {
                return true;
            }

            // Move from the group list enumeration to next group in the main list enumeration:
            TryDisposeEnumerator(m_groupEnumerator);
            m_groupEnumerator = null;
            // Leaving a group advances the outer list, so the next call returns the following
            // header.
            return m_enumerator!.MoveNext();
        }
        else if (m_enumerator == null)
        {
            m_enumerator = m_list.GetEnumerator();
            return m_enumerator.MoveNext();
        }

        // Setup grouped items enumeration:
        if (m_enumerator.Current is IList list)
        {
            m_groupEnumerator = list.GetEnumerator();
            if (m_groupEnumerator.MoveNext())
            {
                return true;
            }

            // The group collection is empty, move to next group in the main list enumeration:
            TryDisposeEnumerator(m_groupEnumerator);
            m_groupEnumerator = null;
            return m_enumerator.MoveNext();
        }
        // Not grouped list:
        else
        {
            return m_enumerator.MoveNext();
        }
    }

    public void Reset()
    {
        TryDisposeEnumerator(m_groupEnumerator);
        m_groupEnumerator = null;
        TryDisposeEnumerator(m_enumerator);
        m_enumerator = null;
    }

    /// <summary>
    /// Non-generic enumerators need not be disposable, so disposal is attempted only when they are.
    /// </summary>
    private void TryDisposeEnumerator(IEnumerator enumerator)
    {
        if (enumerator is IDisposable disposable)
        {
            disposable.Dispose();
        }
    }

    private IList? m_list;
    private IEnumerator? m_enumerator;
    private IEnumerator? m_groupEnumerator;
}
