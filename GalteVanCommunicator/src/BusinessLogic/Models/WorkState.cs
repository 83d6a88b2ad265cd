namespace GalteVan.Communicator.BusinessLogic.Models;

/// <summary>
/// A user's absence state as the server reports it (work_state).
/// </summary>
public enum WorkState
{
    Unknown = 0,
    Vacation = 1,
    BusinessTrip = 2,
    Ill = 3
}
