using System.Runtime.InteropServices;

namespace GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;

/// <summary>AudioClientProperties (audioclient.h), the Windows 8.1 layout with Options (16 bytes).</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct AudioClientProperties
{
    /// <summary>cbSize: the size of this structure in bytes.</summary>
    public uint Size;

    /// <summary>bIsOffload (BOOL): 0, the stream is not hardware-offloaded.</summary>
    public int IsOffload;

    /// <summary>eCategory.</summary>
    public AudioStreamCategory Category;

    /// <summary>Options (AUDCLNT_STREAMOPTIONS): 0 = AUDCLNT_STREAMOPTIONS_NONE.</summary>
    public uint Options;
}
