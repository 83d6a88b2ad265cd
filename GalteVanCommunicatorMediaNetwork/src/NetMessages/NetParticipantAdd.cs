using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

/// <summary>
/// Добавить участника (запрос серверу).
/// </summary>
public class NetParticipantAdd : INetMessage
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    public NetParticipantAdd()
    {
        // Reserved is fixed at 16 bytes. NumberString starts as null and must be set before
        // writing, since null strings fail serialization.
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
    /// Идентификатор запроса.
    /// </summary>
    public long RequestId { get; set; }

    /// <summary>
    /// Номер добавляемого участника.
    /// </summary>
    public string NumberString { get; set; }
}
