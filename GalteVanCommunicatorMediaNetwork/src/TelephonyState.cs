/*
 * Telephony connection states; ConnectionFailed is an alias of Unavailable, so the two compare
 * equal.
 */
namespace GalteVan.Communicator.MediaNetwork;

public enum TelephonyState
{
    Created,
    Connected,
    Connecting,
    Unavailable,
    AccessDenied,
    ConnectionCancelled,
    Disconnected,
    ConnectionFailed = Unavailable
}
