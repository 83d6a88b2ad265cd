using System;
using System.Runtime.InteropServices;

namespace GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;

/// <summary>
/// IAudioEffectsManager (audioclient.h, Windows build 22000), obtained with
/// IAudioClient::GetService. The vtable order is the header's (Register, Unregister,
/// GetAudioEffects, SetAudioEffectState); the two notification methods only hold their slots and
/// SetAudioEffectState is not declared.
/// </summary>
[ComImport]
[Guid("4460B3AE-4B44-4527-8676-7548A8ACD260")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAudioEffectsManager
{
    /// <summary>Vtable slot only: RegisterAudioEffectsChangedNotificationCallback(IAudioEffectsChangedNotificationClient*).</summary>
    [PreserveSig]
    int RegisterAudioEffectsChangedNotificationCallback(IntPtr client);

    /// <summary>Vtable slot only: UnregisterAudioEffectsChangedNotificationCallback(IAudioEffectsChangedNotificationClient*).</summary>
    [PreserveSig]
    int UnregisterAudioEffectsChangedNotificationCallback(IntPtr client);

    /// <summary>
    /// <paramref name="effects"/> is a CoTaskMem array of <paramref name="count"/>
    /// <see cref="AudioEffect"/> entries that the caller frees with CoTaskMemFree.
    /// </summary>
    [PreserveSig]
    int GetAudioEffects(out IntPtr effects, out uint count);
}
