using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

/// <summary>
/// Reply to Accept, carrying the media server's access addresses.
/// </summary>
internal class NetAcceptResponse : INetMessage
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    public NetAcceptResponse()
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
    /// Не используется.
    /// </summary>
    public long NotUsed { get; set; }

    /// <summary>
    /// Количество адресов в списке.
    /// </summary>
    public byte IpCount { get; set; }

    /// <summary>
    /// Список адресов доступа к медиа-серверу.
    /// </summary>
    public NetIpAddress[] IpAddresses { get; set; }
}
