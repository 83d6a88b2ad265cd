namespace GalteVan.Communicator.Sound.Abstractions;

/// <summary>
/// Result of a recorder's or a player's initialization.
/// </summary>
public enum SoundInitResult
{
    Ok = 0,
    NotInitialized = 1,
    Failed = 2,
    DeviceNotFound = 3,
    NoPermissions = 4,
    Initialized = Ok
}
