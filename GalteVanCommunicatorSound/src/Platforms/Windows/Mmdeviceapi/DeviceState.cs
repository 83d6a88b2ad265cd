using System;

namespace GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;

/// <summary>DEVICE_STATE_XXX (mmdeviceapi.h): the state mask of IMMDeviceEnumerator::EnumAudioEndpoints.</summary>
[Flags]
internal enum DeviceState : uint
{
    /// <summary>DEVICE_STATE_ACTIVE: the endpoint is present and enabled.</summary>
    Active = 0x00000001
}
