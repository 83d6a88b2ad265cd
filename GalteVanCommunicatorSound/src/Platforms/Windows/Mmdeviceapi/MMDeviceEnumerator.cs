using System.Runtime.InteropServices;

namespace GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;

/// <summary>
/// The MMDeviceEnumerator coclass seen through its default interface, so
/// <c>new MMDeviceEnumerator()</c> creates the COM object (CoCreateInstance) and yields an
/// <see cref="IMMDeviceEnumerator"/>.
/// </summary>
[ComImport]
[Guid("A95664D2-9614-4F35-A746-DE8DB63617E6")]
[CoClass(typeof(MMDeviceEnumeratorComObject))]
internal interface MMDeviceEnumerator : IMMDeviceEnumerator
{
}

/// <summary>CLSID_MMDeviceEnumerator (mmdeviceapi.h).</summary>
[ComImport]
[Guid("BCDE0395-E52F-467C-8E3D-C4579291692E")]
internal class MMDeviceEnumeratorComObject
{
}
