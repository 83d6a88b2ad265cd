using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

public class NetTransferResponse : INetMessage
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    public NetTransferResponse()
    {
        // Reserved is fixed at 16 bytes. The reply carries both a result code and a close reason.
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
    /// Результат операции.
    /// </summary>
    public NetResult Code { get; set; }

    /// <summary>
    /// Код результата.
    /// </summary>
    public EnTelephonyCloseResult CloseResult { get; set; }
}
