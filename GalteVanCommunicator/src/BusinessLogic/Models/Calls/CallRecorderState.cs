namespace GalteVan.Communicator.BusinessLogic.Models.Calls;

/// <summary>
/// State of a call recording.
/// </summary>
public enum CallRecorderState
{
    NotStarted,
    Active,
    Paused,
    Finished
}
