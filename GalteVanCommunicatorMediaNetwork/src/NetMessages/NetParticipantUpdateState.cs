using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

/// <summary>
/// Обновить состояние существующего участника.
/// </summary>
public class NetParticipantUpdateState : INetMessage
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    public NetParticipantUpdateState()
    {
        // Reserved is fixed at 16 bytes. This message changes state and audio for a single
        // participant connection.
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
    /// Новый статус.
    /// </summary>
    public NetConnState State { get; set; }

    /// <summary>
    /// Признак отключения звука.
    /// </summary>
    public bool IsAudioOff { get; set; }
}
