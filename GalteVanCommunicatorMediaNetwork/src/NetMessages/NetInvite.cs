using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

/// <summary>
/// Starts a call to a number. It reserves 15 bytes, where most other messages reserve 16.
/// </summary>
internal class NetInvite : INetMessage
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    public NetInvite()
    {
        // The 15-byte size is unique among these messages, so keep it as is.
        Reserved = new byte[15];
    }

    /// <summary>
    /// Идентификатор запроса.
    /// </summary>
    public long RequestId { get; set; }

    /// <summary>
    /// Номер вызываемого абонента.
    /// </summary>
    public string NumberString { get; set; }

    /// <summary>
    /// Режим конференции.
    /// </summary>
    public byte ConferenceMode { get; set; }

    /// <summary>
    /// Зарезервировано.
    /// </summary>
    public byte[] Reserved { get; private init; }
}
