namespace GalteVan.Communicator.BusinessLogic.Models.Calls;

/// <summary>
/// State of a call on this client. BaseCall sets only Inactive, Active and Finished; a call not yet
/// answered is Inactive, which callers also name Dialing, RingingIn or Connecting.
/// </summary>
public enum CallState
{
    Inactive = 0,
    Dialing = Inactive,
    RingingIn = Inactive,
    Connecting = Inactive,
    Active = 1,
    Finished = 2
}
