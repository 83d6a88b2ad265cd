using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

/// <summary>
/// Cancel message; unlike most call messages, it reserves 8 bytes, not 16.
/// </summary>
public class NetCancel : INetMessage
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    public NetCancel()
    {
        // This 8-byte size differs from the 16 bytes used by sibling messages.
        Reserved = new byte[8];
    }

    /// <summary>
    /// Информация о соединении.
    /// </summary>
    public NetConnectionInfo ConnectionInfo { get; set; }

    /// <summary>
    /// Зарезервировано.
    /// </summary>
    public byte[] Reserved { get; private init; }
}
