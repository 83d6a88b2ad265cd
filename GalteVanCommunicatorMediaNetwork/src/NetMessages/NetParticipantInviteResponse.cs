using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

/// <summary>
/// Ответ подтверждения о создании группы участников (Приглашение нового участника в существующее соединение).
/// </summary>
public class NetParticipantInviteResponse : INetMessage
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    public NetParticipantInviteResponse()
    {
        // Acknowledges the participant group with only the connection info and reserved bytes.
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
}
