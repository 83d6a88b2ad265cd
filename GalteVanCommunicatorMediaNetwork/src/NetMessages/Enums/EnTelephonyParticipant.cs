/*
 * Participant kinds; the values 2 and 4 are not defined.
 */
namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;

public enum EnTelephonyParticipant
{
    Unknown = 0,
    User = 1,
    Extended = 3,
    Receptionist = 5,
    Recorder = 6,
    Player = 7
}
