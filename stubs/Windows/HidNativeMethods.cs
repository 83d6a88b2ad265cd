// Stands in for the Windows API (kernel32's CreateFile and CloseHandle, hid.dll's HidD_SetFeature and
// HidD_SetOutputReport, which HidHandleCommandService declares under #if WINDOWS) on net10.0, doing only what
// HidHandleCommandService needs: a handle is an attached HID interface opened as a HidDevice for reading and
// writing, and the reports go to it. With no such device attached, CreateFile fails with ERROR_FILE_NOT_FOUND.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.HumanInterfaceDevice;
using Windows.Foundation;
using Windows.Storage;

namespace GalteVan.Communicator.Platforms.Windows.UsbPhones.Devices;

internal static class HidNativeMethods
{
    private const int ERROR_FILE_NOT_FOUND = 2;
    private const int ERROR_INVALID_HANDLE = 6;
    private const int ERROR_GEN_FAILURE = 31;

    private static readonly ConcurrentDictionary<nint, HidDevice> m_devices = new();
    private static int m_lastHandle;

    public static nint CreateFile(string fileName, uint desiredAccess, uint shareMode, nint securityAttributes,
        uint creationDisposition, uint flagsAndAttributes, nint templateFile)
    {
        var device = HidDevice.FromIdAsync(fileName, FileAccessMode.ReadWrite).AsTask().GetAwaiter().GetResult();
        if (device == null)
        {
            Marshal.SetLastPInvokeError(ERROR_FILE_NOT_FOUND);
            return -1;
        }
        var handle = (nint)Interlocked.Increment(ref m_lastHandle);
        m_devices[handle] = device;
        return handle;
    }

    public static bool CloseHandle(nint handle)
    {
        if (!m_devices.TryRemove(handle, out var device))
        {
            Marshal.SetLastPInvokeError(ERROR_INVALID_HANDLE);
            return false;
        }
        device.Dispose();
        return true;
    }

    public static bool HidD_SetFeature(nint hidDeviceObject, byte[] reportBuffer, int reportBufferLength) =>
        Send(hidDeviceObject, device => device.SendFeatureReportAsync(new HidFeatureReport { Data = reportBuffer[..reportBufferLength].AsBuffer() }));

    public static bool HidD_SetOutputReport(nint hidDeviceObject, byte[] reportBuffer, int reportBufferLength) =>
        Send(hidDeviceObject, device => device.SendOutputReportAsync(new HidOutputReport { Data = reportBuffer[..reportBufferLength].AsBuffer() }));

    private static bool Send(nint handle, Func<HidDevice, IAsyncOperation<uint>> send)
    {
        if (!m_devices.TryGetValue(handle, out var device))
        {
            Marshal.SetLastPInvokeError(ERROR_INVALID_HANDLE);
            return false;
        }
        try
        {
            send(device).AsTask().GetAwaiter().GetResult();
            return true;
        }
        catch (Exception)
        {
            Marshal.SetLastPInvokeError(ERROR_GEN_FAILURE);
            return false;
        }
    }
}
