namespace GalteVan.Communicator.BusinessLogic.Models.CallsJournal;

/// <summary>
/// How a journal call ended (close_result); the values are 002's EnTelephonyCloseResult.
/// </summary>
public enum CallClosedResult
{
    ByUser = 0,
    Offline = 1,
    Timeout = 3,
    CalleeReject = 4,
    CallerReject = 5,
    ConnectionClose = 7,
    Busy = 8,
    OutboundLimit = 9,
    Transferred = 12,
    VoiceMail = 14
}
