using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

/// <summary>
/// Приглашение выполнено (ответ).
/// </summary>
public class NetParticipantAccept : INetMessage
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    public NetParticipantAccept()
    {
        // Reserved is fixed at 16 bytes. IpCount and IpAddresses are not tied to each other here.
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
    /// Идентификатор соединения участника.
    /// </summary>
    public long ParticipantConnectionId { get; set; }

    /// <summary>
    /// Количество IP-адресов.
    /// </summary>
    public byte IpCount { get; set; }

    /// <summary>
    /// Массив IP-адресов.
    /// </summary>
    public NetIpAddress[] IpAddresses { get; set; }
}
