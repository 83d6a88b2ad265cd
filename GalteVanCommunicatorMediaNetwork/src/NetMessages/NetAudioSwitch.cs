using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

/// <summary>
/// Switches audio on or off for one connection.
/// </summary>
internal class NetAudioSwitch : INetMessage
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    public NetAudioSwitch()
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
    /// Признак отключения аудио.
    /// </summary>
    public bool IsAudioOff { get; set; }
}
