/*
 * Describes one detected USB phone: its identity, name and type, its telephony and vendor HID
 * interfaces, and its audio capture and render endpoint IDs. UsbPhoneHid holds the vendor, product
 * and usage values that UsbHelper compares.
 */
using System;
using System.Collections.Generic;

namespace GalteVan.Communicator.BusinessLogic.UsbPhones;

public class UsbPhoneInfo
{
    private Guid m_containerId;
    
    public UsbPhoneInfo()
    {}
    
    public UsbPhoneInfo(string id)
    {
        Id = id;
    }
    
    /// <summary>
    /// Id is set only by the string constructor or by the ContainerId initializer.
    /// </summary>
    public string Id { get; private set; }
    
    public string Name { get; init; }
    
    public UsbPhoneType Type { get; init; }
    
    public Guid ContainerId
    {
        get => m_containerId;
        init
        {
            // Initializers run after the constructor, so new UsbPhoneInfo("x") { ContainerId = g }
            // ends with Id equal to g.ToString(), not "x".
            m_containerId = value;
            Id = value.ToString();
        }
    }

    public UsbPhoneHid TelephonyHid { get; set; }
    
    public UsbPhoneHid VendorHid { get; set; }
    
    public IReadOnlyList<string> AudioCaptureIDs { get; set; }
    
    public IReadOnlyList<string> AudioRenderIDs { get; set; }
}

public class UsbPhoneHid
{
    public string Id { get; init; }

    public ushort VendorId { get; init; }
    
    public ushort ProductId { get; init; }

    public ushort UsagePage { get; init; }
    
    public ushort UsageId { get; init; }
}
