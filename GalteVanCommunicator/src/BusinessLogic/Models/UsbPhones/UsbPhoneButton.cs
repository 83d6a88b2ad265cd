namespace GalteVan.Communicator.BusinessLogic.UsbPhones;

/// <summary>
/// Button or hook event a USB phone reports.
/// </summary>
public enum UsbPhoneButton
{
    Unknown,
    B0,
    B1,
    B2,
    B3,
    B4,
    B5,
    B6,
    B7,
    B8,
    B9,
    Star,
    Pound,
    Clear,
    Dial,
    Redial,
    Flash,
    Mute,
    Speaker,
    HookOn,
    HookOff,
    Onhook,
    Offhook,
    Receiver,
    NoReceiver
}
