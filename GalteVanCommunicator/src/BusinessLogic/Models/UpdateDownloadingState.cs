namespace GalteVan.Communicator.BusinessLogic.Services;

/// <summary>
/// Progress of an update download reported to the about page.
/// </summary>
public enum UpdateDownloadingState
{
    NoUpdates,
    Downloading,
    Downloaded,
    Failed
}
