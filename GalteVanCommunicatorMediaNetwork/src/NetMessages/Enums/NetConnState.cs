/*
 * Connection lifecycle states; New is the zero default value.
 */
namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;

public enum NetConnState
{
    New = 0,
    Active = 1,
    Closed = 2
}
