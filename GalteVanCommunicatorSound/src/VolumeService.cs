/*
 * Reads the master volume of an active audio render endpoint through the Windows Core Audio COM
 * interfaces. GetVolume enumerates the active render endpoints and takes the first one whose id
 * occurs inside the requested id. It activates that endpoint's volume interface, reads the scalar
 * level, and releases the COM objects it holds before returning.
 */
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;
using System.Runtime.InteropServices;

namespace GalteVan.Communicator.Sound;

public class VolumeService
{
    private readonly ILogger m_logger;

    /// <summary>
    /// Returns null when no endpoint matches or a COM call throws, and 0 when the activated object
    /// is not an IAudioEndpointVolume.
    /// </summary>
    public float? GetVolume(string deviceId)
    {
        float? volume = null;

        IMMDevice? mmDevice = null;
        IAudioEndpointVolume? endpointVolume = null;
        IMMDeviceEnumerator? deviceEnumerator = null;
        
        try
        {
            deviceEnumerator = new MMDeviceEnumerator();

            deviceEnumerator.EnumAudioEndpoints(EDataFlow.Render, DeviceState.Active, out var mmDevices);
            mmDevices.GetCount(out int deviceCount);

            string id = "";
            bool found = false;
            for (int i = 0; i < deviceCount; i++)
            {
                mmDevices.Item(i, out mmDevice);
                mmDevice.GetId(out id);
                // This is a substring test, so a caller id that merely contains the endpoint id
                // still matches.
                if (deviceId.Contains(id))
                {
                    found = true;
                    break;
                }
            }

            // If no id matched, mmDevice holds the last enumerated endpoint, but no volume is
            // read and null is returned.
            if (found && mmDevice != null)
            {
                mmDevice.Activate(typeof(IAudioEndpointVolume).GUID, 0, IntPtr.Zero,
                    out var endpointVolumeObj);
                endpointVolume = endpointVolumeObj as IAudioEndpointVolume; 
                float currentVolume = 0;
                if (endpointVolume != null)
                {
                    endpointVolume.GetMasterVolumeLevelScalar(out currentVolume);
                }
                volume = currentVolume;
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Error getting volume for {0}", deviceId);
        }
        
        // These releases run after the catch, so they also happen when a COM call threw.
        if (endpointVolume != null)
        {
            Marshal.ReleaseComObject(endpointVolume);
        }

        if (mmDevice != null)
        {
            Marshal.ReleaseComObject(mmDevice);
        }
        
        if (deviceEnumerator != null)
        {
            Marshal.ReleaseComObject(deviceEnumerator);
        }

        return volume;
    }
    
    public VolumeService(ILogger<VolumeService>? logger)
    {
        m_logger = logger;
    }
}
