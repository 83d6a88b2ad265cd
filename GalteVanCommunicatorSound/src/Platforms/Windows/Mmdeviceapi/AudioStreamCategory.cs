namespace GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;

/// <summary>
/// AUDIO_STREAM_CATEGORY (audiosessiontypes.h), set through IAudioClient2::SetClientProperties
/// before Initialize. Capture streams accept only Communications, Speech and Other.
/// </summary>
internal enum AudioStreamCategory
{
    /// <summary>AudioCategory_Communications: real-time communications (VoIP); selects the communications processing mode.</summary>
    Communications = 3,

    /// <summary>AudioCategory_Speech.</summary>
    Speech = 9,

    /// <summary>AudioCategory_Media: audio without dialog.</summary>
    Media = 11
}
