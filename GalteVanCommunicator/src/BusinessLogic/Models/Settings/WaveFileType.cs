namespace GalteVan.Communicator.BusinessLogic.Models.Settings;

/// <summary>
/// Sound file chosen for a ringtone or signal in the settings.
/// </summary>
public enum WaveFileType
{
    None,
    Event,
    Ringtone,
    Call,
    ChatMessage,
    Chat,
    Busy,
    Hold
}
