namespace GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;

/// <summary>ERole (mmdeviceapi.h): the role whose default endpoint is asked for.</summary>
internal enum ERole
{
    /// <summary>eConsole: games, system sounds, ringtones.</summary>
    Console = 0,

    /// <summary>eCommunications: voice calls.</summary>
    Communications = 2
}
