namespace GalteVan.Communicator.BusinessLogic.UsbPhones;

/// <summary>
/// Whether the USB phone manager runs.
/// </summary>
public enum UsbPhoneState
{
    Stopped,
    Started
}
