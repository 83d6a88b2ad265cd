using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

/// <summary>
/// Transfers the call to another number. NumberString must be non-null for serialization.
/// </summary>
internal class NetTransfer : INetMessage
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    public NetTransfer()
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
    /// Идентификатор запроса.
    /// </summary>
    public long RequestId { get; set; }

    /// <summary>
    /// Номер абонента, на которого нужно перевести.
    /// </summary>
    public string NumberString { get; set; }
}
