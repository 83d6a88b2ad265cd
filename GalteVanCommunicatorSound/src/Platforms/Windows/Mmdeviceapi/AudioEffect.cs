using System;
using System.Runtime.InteropServices;

namespace GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;

/// <summary>AUDIO_EFFECT_STATE (audioclient.h).</summary>
internal enum AudioEffectState
{
    Off = 0,
    On = 1
}

/// <summary>AUDIO_EFFECT (audioclient.h): one entry of IAudioEffectsManager::GetAudioEffects.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct AudioEffect
{
    /// <summary>The effect type, e.g. AUDIO_EFFECT_TYPE_ACOUSTIC_ECHO_CANCELLATION.</summary>
    public Guid Id;

    /// <summary>canSetState (BOOL): whether SetAudioEffectState may change it.</summary>
    public int CanSetState;

    public AudioEffectState State;
}
