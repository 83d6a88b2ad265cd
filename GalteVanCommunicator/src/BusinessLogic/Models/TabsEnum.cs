namespace GalteVan.Communicator.BusinessLogic.Models;

/// <summary>
/// The main page's tabs.
/// </summary>
public enum TabsEnum
{
    Contacts,
    Calls,
    Chats,
    Events
}
