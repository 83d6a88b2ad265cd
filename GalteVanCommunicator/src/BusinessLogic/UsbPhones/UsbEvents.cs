/*
 * Carries USB phone data: a HID command's type and raw bytes, plus event arguments for a pressed
 * button or a changed phone state.
 */
using System;

namespace GalteVan.Communicator.BusinessLogic.UsbPhones;

public class HidCommand
{
    public HidCommandType CommandType { get; init; }
    
    /// <summary>
    /// Unlike CommandType, which is init-only, the payload can be replaced after construction.
    /// </summary>
    public byte[] Data { get; set; }
}

public class UsbPhoneButtonPressedEventArgs : EventArgs
{
    public UsbPhoneButton Button { get; set; }
}

public class UsbPhoneStateChangedEventArgs : EventArgs
{
    public UsbPhoneState State { get; set; }
}
