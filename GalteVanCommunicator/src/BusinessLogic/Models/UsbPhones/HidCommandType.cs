namespace GalteVan.Communicator.BusinessLogic.UsbPhones;

/// <summary>
/// Kind of HID report a command is sent as.
/// </summary>
public enum HidCommandType
{
    Output,
    Feature
}
