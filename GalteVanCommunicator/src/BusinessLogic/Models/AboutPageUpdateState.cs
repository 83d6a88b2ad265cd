namespace GalteVan.Communicator.Pages;

/// <summary>
/// What the about page shows about updates.
/// </summary>
public enum AboutPageUpdateState
{
    None,
    Checking,
    Update
}
