namespace GalteVan.Communicator.Controls.CallsJournal;

/// <summary>
/// The direction and outcome icon of a calls journal row.
/// </summary>
public enum IconType
{
    IncomingFinished,
    IncomingRejected,
    IncomingError,
    OutgoingFinished,
    OutgoingRejected,
    OutgoingTimeout,
    OutgoingError
}
