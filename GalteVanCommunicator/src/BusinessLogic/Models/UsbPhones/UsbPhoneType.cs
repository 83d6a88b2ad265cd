namespace GalteVan.Communicator.BusinessLogic.UsbPhones;

/// <summary>
/// Make of a USB phone.
/// </summary>
public enum UsbPhoneType
{
    None,
    Unknown,
    Skype,
    Plantronics
}
