using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

/// <summary>
/// Accept message for a connection, with 16 reserved bytes.
/// </summary>
internal class NetAccept : INetMessage
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    public NetAccept()
    {
        // The reserved block has a fixed size and its array cannot be replaced after construction.
        Reserved = new byte[16];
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
