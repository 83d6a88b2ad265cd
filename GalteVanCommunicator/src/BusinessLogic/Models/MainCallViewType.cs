namespace GalteVan.Communicator.BusinessLogic.Models;

/// <summary>
/// Layout the main call view shows for the current calls.
/// </summary>
public enum MainCallViewType
{
    None,
    Normal,
    Common,
    Conference,
    Transfer,
    Mobile
}
