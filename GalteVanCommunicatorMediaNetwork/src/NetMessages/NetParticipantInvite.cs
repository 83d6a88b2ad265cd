using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

/// <summary>
/// Пригласить участника (запрос клиенту).
/// </summary>
public class NetParticipantInvite : INetMessage
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    public NetParticipantInvite()
    {
        // Reserved and the call encryption key are both fixed 16-byte arrays.
        Reserved = new byte[16];
        CallCryptoKey = new byte[16];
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
    /// Ключ шифрования звонка.
    /// </summary>
    public byte[] CallCryptoKey { get; private init; }

    /// <summary>
    /// Идентификатор группы приглашения.
    /// </summary>
    public int InviteGroup { get; set; }

    /// <summary>
    /// Количество участников.
    /// </summary>
    public byte ParticipantsCount { get; set; }

    /// <summary>
    /// Список участников.
    /// </summary>
    public NetParticipantInfo[] Participants { get; set; }
}
