namespace GalteVan.Communicator.BusinessLogic.Services;

/// <summary>
/// Sound that RingtoneService plays: a call ringtone or a signal.
/// </summary>
public enum RingtoneType
{
    IncomingCallRingtone,
    WaitAnswerRingtone,
    CallBusyRingtone,
    CallHoldRingtone,
    ChatMessageSignal,
    ChatSignal,
    EventSignal
}
