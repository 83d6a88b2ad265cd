namespace GalteVan.Communicator.BusinessLogic.Models.Calls;

/// <summary>
/// Kind of call participant; the values are 002's EnTelephonyParticipant (cast by value), PSTN and Regular fill its gaps.
/// </summary>
public enum ParticipantType
{
    Unknown = 0,
    User = 1,
    PSTN = 2,
    Extended = 3,
    Regular = 4,
    Receptionist = 5,
    Recorder = 6,
    Player = 7
}
