/*
 * Numeric codes that tag telephony messages, grouped into connection, session, call, participant
 * and special kinds; Undefined is the zero default.
 */
namespace GalteVan.Communicator.MediaNetwork.Telephony;

internal enum TelephonyMessageType
{
    Undefined = 0,

    // Connection messages
    AuthInit = 1,
    AuthAnswer = 2,
    VoiceData = 3,

    // Session messages
    SessionPing = 4,
    /// <summary>
    /// SessionAuthorize has two separate response codes, 6 and 7.
    /// </summary>
    SessionAuthorize = 5,
    SessionAuthorizeResponse = 6,
    SessionAuthorizeServerResponse = 7,
    SessionClose = 8,

    // Call messages
    Invite = 9,
    InviteResponse = 10,
    Accept = 11,
    AcceptResponse = 12,
    Reject = 13,
    Finish = 14,
    Transfer = 15,
    TransferResponse = 16,
    Join = 17,
    JoinResponse = 18,
    AudioSwitch = 19,
    Upgrade = 20,
    Cancel = 41,

    // Participant messages
    ParticipantInvite = 21,
    ParticipantInviteResponse = 22,
    ParticipantAdd = 23,
    ParticipantAddResponse = 24,
    ParticipantAccept = 25,
    ParticipantUpdate = 26,
    ParticipantUpdateState = 27,
    ParticipantDtmf = 28,

    // Special messages
    ConnectionType = 29,
    ConnectionTypeChange = 30,

    UsersStatusUpdate = 31,

    /// <summary>
    /// Codes 32 through 39 are not assigned; numbering starts again at 40.
    /// </summary>
    HistoryUpdate = 40,

    P2PLeaderRequest = 41,

    P2PLeaderRequestResponse = 42,

    P2PActive = 43,

    P2PActiveResponse = 44
}
