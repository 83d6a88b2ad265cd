using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

/// <summary>
/// Client-side authorization reply, which also lists the available media server addresses.
/// </summary>
public class NetSessionAuthorizeResponse : INetMessage
{
    /// <summary>
    /// Код результата.
    /// </summary>
    public NetResult ResultCode { get; set; }

    /// <summary>
    /// Результат проверки тестового блока для идентификации.
    /// </summary>
    public byte[] TestEncrypted { get; private init; }

    /// <summary>
    /// Версия коммуникатора.
    /// </summary>
    public ushort CommunicatorVersion { get; set; }
    
    /// <summary>
    /// Операционная система коммуникатора.
    /// </summary>
    public byte OperationSystem { get; set; }

    /// <summary>
    /// Зарезервировано.
    /// </summary>
    public byte[] Reserved { get; private init; }

    /// <summary>
    /// Доступные IP - адреса медиа-сервера.
    /// </summary>
    public List<NetIpAddress> IpAddresses { get; set; }
    
    /// <summary>
    /// The address list starts empty instead of null, so callers can enumerate it without checking.
    /// </summary>
    public NetSessionAuthorizeResponse()
    {
        TestEncrypted = new byte[16];
        Reserved = new byte[13];
        IpAddresses = [];
    }
}
