using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

/// <summary>
/// Sends a keypad digit pressed by a participant.
/// </summary>
public class NetParticipantDtmf : INetMessage
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    public NetParticipantDtmf()
    {
        // Reserved is fixed at 16 bytes.
        Reserved = new byte[16];
    }

    /// <summary>
    /// Информация о соединении.
    /// </summary>
    public NetConnectionInfo ConnectionInfo { get; set; }

    /// <summary>
    /// Клавиша
    /// </summary>
    public char Key { get; set; }

    /// <summary>
    /// Fixed 16-byte reserved block, set only in the constructor.
    /// </summary>
    public byte[] Reserved { get; private init; }
}
