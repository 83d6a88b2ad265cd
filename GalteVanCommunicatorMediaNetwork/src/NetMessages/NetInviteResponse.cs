using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

/// <summary>
/// Reply to Invite, carrying the result, the call key and the participant list.
/// </summary>
public class NetInviteResponse : INetMessage
{

    /// <summary>
    /// Конструктор.
    /// </summary>
    public NetInviteResponse()
    {
        // The reserved block and the call key both have fixed 16-byte arrays that cannot be
        // replaced after construction.
        Reserved = new byte[16];
        CallKey = new byte[16];
        // ConnectionInfo is a struct, so this only zeroes both ids explicitly.
        ConnectionInfo = new();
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

    /// <summary>
    /// Ключ звонка.
    /// </summary>
    public byte[] CallKey { get; private init; }

    /// <summary>
    /// Количество участников.
    /// </summary>
    public byte ParticipantCount { get; set; }

    /// <summary>
    /// Список участников.
    /// </summary>
    public NetParticipantInfo[] Participants { get; set; }
}
