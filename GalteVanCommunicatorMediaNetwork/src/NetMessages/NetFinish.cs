using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

/// <summary>
/// Ends a call, with the close reason and the call duration; it reserves 8 bytes.
/// </summary>
public class NetFinish : INetMessage
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    public NetFinish()
    {
        // Reserved is fixed at 8 bytes.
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

    /// <summary>
    /// Результат завершения звонка.
    /// </summary>
    public EnTelephonyCloseResult CloseResult { get; set; }

    /// <summary>
    /// Длительность звонка.
    /// </summary>
    public long CallDuration { get; set; }
}
