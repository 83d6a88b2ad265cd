/*
 * Badge contract for unread-message state and refresh; EmptyApplicationBadgeService implements
 * both as calls that do nothing.
 */
namespace GalteVan.Communicator.BusinessLogic.Services;

public interface IApplicationBadgeService
{
    void SetUnreadMessages(bool hasUnreadMessages);

    void Refresh();
}

internal sealed class EmptyApplicationBadgeService: IApplicationBadgeService
{
    public void SetUnreadMessages(bool hasUnreadMessages)
    {
    }

    public void Refresh()
    {
    }
}
