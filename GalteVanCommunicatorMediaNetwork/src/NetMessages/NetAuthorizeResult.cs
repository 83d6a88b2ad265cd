/*
 * One-byte authorization result codes with the same values as NetResult.
 */
namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

public enum NetAuthorizeResult : byte
{
    Ok = 0,
    Error = 2,
    SessionNotFound = 3
}
