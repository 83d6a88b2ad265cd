namespace GalteVan.Communicator.BusinessLogic.Models.Events;

/// <summary>
/// Icon shown for an event, by the module it comes from.
/// </summary>
public enum EventIcon
{
    Unknown,
    Forum,
    Calendar,
    Organization,
    Contacts,
    Document,
    Email,
    Task,
    ServiceDesk,
    Administration
}
