namespace GalteVan.Communicator.BusinessLogic.Execution;

/// <summary>
/// Link scheme the application was opened with (twx: or tel:).
/// </summary>
public enum ApplicationOpenLinkSchema
{
    None,
    GalteVan,
    Telephone
}
