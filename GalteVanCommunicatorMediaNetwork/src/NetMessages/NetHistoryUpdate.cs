using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

/// <summary>
/// История обновлена.
/// </summary>
public class NetHistoryUpdate : INetMessage
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    public NetHistoryUpdate()
    {
        // Reserved is fixed at 8 bytes. The constructor leaves DateTime and CallId at their
        // defaults.
        Reserved = new byte[8];
    }

    /// <summary>
    /// Время обновления истории.
    /// </summary>
    public DateTime DateTime { get; set; }

    /// <summary>
    /// Идентификатор звонка.
    /// </summary>
    public long CallId { get; set; }

    /// <summary>
    /// Зарезервировано.
    /// </summary>
    public byte[] Reserved { get; private init; }
}
