/*
 * Port and address, both held as uint and each widened to eight bytes by Serializer.
 */
namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

public struct NetIpAddress
{

    public uint Port { get; set; }

    public uint Ip { get; set; }

}
