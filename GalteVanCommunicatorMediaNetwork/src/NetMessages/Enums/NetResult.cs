/*
 * One-byte result codes; the value 1 is not defined.
 */
namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;

public enum NetResult : byte
{
    Ok = 0,
    Error = 2,
    SessionNotFound = 3
}
