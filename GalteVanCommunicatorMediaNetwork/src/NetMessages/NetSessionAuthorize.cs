using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

/// <summary>
/// First session message from the client: user id, a 16-byte test block, and version and OS fields.
/// </summary>
public class NetSessionAuthorize : INetMessage
{
    /// <summary>
    /// Версия протокола обмена сообщениями телефонии.
    /// </summary>
    public ushort ProtocolVersion { get; set; }
    
    /// <summary>
    /// Идентификатор пользователя на сервере.
    /// </summary>
    public long UserId { get; set; }

    /// <summary>
    /// Блок проверки идентификации.
    /// </summary>
    public byte[] Test { get; private init; }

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
    /// The test block is 16 bytes and the reserved block 13. Both arrays are fixed once
    /// constructed.
    /// </summary>
    public NetSessionAuthorize()
    {
        Test = new byte[16];
        Reserved = new byte[13];
    }
}
