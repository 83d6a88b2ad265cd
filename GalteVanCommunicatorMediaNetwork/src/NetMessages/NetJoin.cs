using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

/// <summary>
/// Joins this connection with another call, either silently or by ringing the other side.
/// </summary>
internal class NetJoin : INetMessage
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    public NetJoin()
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
    /// Идентификатор объединяемого соединения.
    /// </summary>
    public long JoinCallId { get; set; }

    /// <summary>
    /// Объединять молча (переключения без спроса) или звать.
    /// </summary>
    public bool IsTransferMode { get; set; }
}
