using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

/// <summary>
/// Chooses between direct peer-to-peer transfer and relay through the server.
/// </summary>
internal class NetConnectionType: INetMessage
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    public NetConnectionType()
    {
        // Reserved is fixed at 16 bytes.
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

    /// <summary>
    /// Признак передачи данных напрямую (false - через сервер).
    /// </summary>
    public bool IsP2PMode { get; set; }
}
