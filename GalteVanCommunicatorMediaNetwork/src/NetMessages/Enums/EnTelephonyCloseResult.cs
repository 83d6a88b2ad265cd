/*
 * Reasons a call ended, numbered 0 through 14 without gaps; Serializer writes a value as a
 * four-byte int.
 */
namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;

public enum EnTelephonyCloseResult
{
    ByUser = 0,
    Offline = 1,
    NotAble = 2,
    Timeout = 3,
    CalleeReject = 4,
    CallerReject = 5,
    Cancel = 6,
    ConnectionClose = 7,
    Busy = 8,
    OutboundLimit = 9,
    Error = 10,
    NotFound = 11,
    Transferred = 12,
    Decline = 13,
    Voicemail = 14
}
