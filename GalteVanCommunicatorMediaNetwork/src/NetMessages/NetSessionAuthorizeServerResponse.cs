using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

/// <summary>
/// Server authorization reply carrying the ping timing, both values in seconds.
/// </summary>
public class NetSessionAuthorizeServerResponse : INetMessage
{
    /// <summary>
    /// Код результата.
    /// </summary>
    public NetResult ResultCode { get; set; }

    /// <summary>
    /// Результат проверки тестового блока.
    /// </summary>
    public byte[] TestCrypted { get; private init; }

    /// <summary>
    /// Таймаут ожидания ответа на запрос о состоянии соединения, сек.
    /// </summary>
    public uint PingTimeout { get; set; }

    /// <summary>
    /// Период опроса состояния соединения, сек.
    /// </summary>
    public uint PingReceiveTimeout { get; set; }

    /// <summary>
    /// Зарезервировано.
    /// </summary>
    public byte[] Reserved { get; private init; }
    
    /// <summary>
    /// The test block and the reserved block are each fixed at 16 bytes.
    /// </summary>
    public NetSessionAuthorizeServerResponse()
    {
        TestCrypted = new byte[16];
        Reserved = new byte[16];
    }
}
