namespace GalteVan.Communicator.BusinessLogic.Helpers;

/// <summary>
/// Power mode of a monitor as DDC/CI reports it (VCP 0xD6).
/// </summary>
public enum MonitorPowerMode
{
    Unknown = 0,
    On = 1,
    Standby = 2,
    Suspend = 3,
    Off = 4
}
