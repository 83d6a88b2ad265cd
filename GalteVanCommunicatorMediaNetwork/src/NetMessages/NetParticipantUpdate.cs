using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

/// <summary>
/// Обновить информацию об участнике (alert).
/// </summary>
public class NetParticipantUpdate : INetMessage
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    public NetParticipantUpdate()
    {
        // Reserved is fixed at 16 bytes. Participant starts as null and must be set before use.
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
    /// Информация об участнике.
    /// </summary>
    public NetParticipantInfo Participant { get; set; }
}
