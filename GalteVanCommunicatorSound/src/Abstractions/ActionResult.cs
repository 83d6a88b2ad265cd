namespace GalteVan.Communicator.Sound.Abstractions;

/// <summary>
/// Result of a sound action (start, stop, add an input...).
/// </summary>
public enum ActionResult
{
    Ok = 0,
    NotInitialized = 1,
    Failed = 2,
    OK = Ok,
    Success = Ok,
    Error = Failed
}
