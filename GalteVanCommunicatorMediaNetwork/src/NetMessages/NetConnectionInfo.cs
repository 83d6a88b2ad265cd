/*
 * Pair of call and connection ids, which Serializer writes as 16 bytes.
 */
namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

public struct NetConnectionInfo
{
    public long CallId { get; set; }

    public long ConnectionId { get; set; }
}
