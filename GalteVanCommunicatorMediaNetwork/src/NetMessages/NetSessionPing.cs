/*
 * Session ping message whose only content is a 16-byte reserved block, zero-filled when the
 * constructor allocates it.
 */
using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

public class NetSessionPing : INetMessage
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    public NetSessionPing()
    {
        Reserved = new byte[16];
    }

    /// <summary>
    /// Зарезервировано.
    /// </summary>
    public byte[] Reserved { get; private init; }
}
