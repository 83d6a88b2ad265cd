/*
 * Classifies USB HID interfaces as phone devices. DeviceSelectors holds the usage page and usage
 * pairs that count as phone interfaces. GetPhoneType matches a UsbPhoneHid first against the
 * Plantronics vendor IDs and then against usage values, giving Plantronics, Skype or Unknown.
 */
using System.Collections.Generic;
using System.Linq;

namespace GalteVan.Communicator.BusinessLogic.UsbPhones;

public static class UsbHelper
{
    private static readonly IReadOnlyList<ushort> m_plantronicsVendors = new ushort[]
    {
        //https://device.report/manufacturer/Plantronics+Inc.
        
        0x047F, // 1151
        0x095D, // 2397
        0x25C1, // 9665
        0x251C  // 9500
    };
    
    static UsbHelper()
    {
        // Only UsagePage and UsageId are set here, so VendorId, ProductId and Id keep their
        // defaults in every selector.
        DeviceSelectors = new List<UsbPhoneHid>
        {
            // telephony
            new UsbPhoneHid
            {
                UsagePage = 0x0B, // telephony device
                UsageId = 0x01 // telephony phone
            },
            
            // telephony
            new UsbPhoneHid
            {
                UsagePage = 0x0B, // telephony device
                UsageId = 0x05 // headset
            },
            
            // vendor
            new UsbPhoneHid
            {
                UsagePage = 0xFF99, // vendor device
                UsageId = 0x01 // telephony phone
            }
        };
    }

    public static IReadOnlyList<UsbPhoneHid> DeviceSelectors { get; }

    /// <summary>
    /// HID usage pages that tell a phone's interfaces apart.
    /// </summary>
    public enum HID_USAGE_PAGE : ushort
    {
        HID_USAGE_PAGE_TELEPHONY = 0x0B
    }

    public static UsbPhoneType GetPhoneType(UsbPhoneHid hid)
    {
        if (hid == null)
            return UsbPhoneType.Unknown;
        
        if (hid.UsagePage == 0x0B || hid.UsagePage == 0xFF99)
        {
            // A hid with UsagePage 0x0B and VendorId 0x047F matches here and returns Plantronics.
            var isPlantronics = m_plantronicsVendors.Any(vendorId => vendorId == hid.VendorId);
            if (isPlantronics)
                return UsbPhoneType.Plantronics;
        }

        // This test runs after the vendor check, so Plantronics interfaces never fall through to
        // Skype. A non-Plantronics hid with UsagePage 0xFF99 and UsageId 0x02 fails both tests and
        // returns Unknown.
        if (hid.UsagePage == 0x0B || (hid.UsagePage == 0xFF99 && hid.UsageId == 0x01))
            return UsbPhoneType.Skype;
        
        return UsbPhoneType.Unknown;
    }
}
