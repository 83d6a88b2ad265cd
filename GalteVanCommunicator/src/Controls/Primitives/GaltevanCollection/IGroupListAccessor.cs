using GalteVan.Communicator.Pages;

namespace GalteVan.Communicator.Controls.Primitives.GaltevanCollection;

/// <summary>
/// Reads a grouped or flat items source as one flat list of group headers and items.
/// </summary>
public interface IGroupListAccessor : IEnumerable<GroupListItem>
{
    GroupListItem Get(int index);

    int Count();

    bool IsGroup(object element);

    int IndexOf(object element);

    object GetGroup(int index);
}
