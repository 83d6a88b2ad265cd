using System.Runtime.InteropServices;

namespace GalteVan.Communicator.Sound.Platforms.Windows.Helpers;

/// <summary>
/// The COM interface (MemoryBuffer.h) behind every Windows.Foundation.IMemoryBufferReference. It
/// gives the raw bytes of a locked AudioBuffer while the reference stays open; callers get it with
/// <c>reference.As&lt;IMemoryBufferByteAccess&gt;()</c>.
/// </summary>
[ComImport]
[Guid("5B0D3235-4DBA-4D44-865E-8F1D0E4FD04D")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal unsafe interface IMemoryBufferByteAccess
{
    /// <summary>
    /// HRESULT GetBuffer(BYTE** value, UINT32* capacity). A failed HRESULT is thrown as an
    /// exception, so a returned pointer is always valid for <paramref name="capacity"/> bytes.
    /// </summary>
    void GetBuffer(out byte* buffer, out uint capacity);
}
