using System;
using System.Runtime.InteropServices;

namespace GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;

/// <summary>
/// IMMDevice (mmdeviceapi.h): one audio endpoint. OpenPropertyStore is declared only to keep
/// GetId in its vtable slot.
/// </summary>
[ComImport]
[Guid("D666063F-1587-4E43-81F1-B948E807363F")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMMDevice
{
    /// <summary>
    /// Creates a COM object (IAudioClient2, IAudioEndpointVolume...) on the endpoint;
    /// <paramref name="activationParams"/> is a PROPVARIANT* and may be null.
    /// </summary>
    [PreserveSig]
    int Activate(
        [MarshalAs(UnmanagedType.LPStruct)] Guid iid,
        ClsCtx clsCtx,
        IntPtr activationParams,
        [MarshalAs(UnmanagedType.IUnknown)] out object interfacePointer);

    /// <summary>Vtable slot only: HRESULT OpenPropertyStore(DWORD stgmAccess, IPropertyStore** properties).</summary>
    [PreserveSig]
    int OpenPropertyStore(uint storageAccess, out IntPtr properties);

    /// <summary>The endpoint id string, e.g. "{0.0.0.00000000}.{guid}"; the marshaller frees it with CoTaskMemFree.</summary>
    [PreserveSig]
    int GetId([MarshalAs(UnmanagedType.LPWStr)] out string id);
}
