using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

/// <summary>
/// Rejects a call, giving the close reason and the maximum latency.
/// </summary>
internal class NetReject : INetMessage
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    public NetReject()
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
    /// Макс. задержка в соединении.
    /// </summary>
    public int MaxLatency { get; set; }

    /// <summary>
    /// Результат завершения звонка.
    /// </summary>
    public EnTelephonyCloseResult CloseResult { get; set; }
}
