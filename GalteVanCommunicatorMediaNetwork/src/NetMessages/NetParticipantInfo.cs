using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

/// <summary>
/// Participant record inside invite responses and updates. Its five strings make its size variable.
/// </summary>
public class NetParticipantInfo : INetMessage
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    public NetParticipantInfo()
    {
        // Reserved is fixed at 16 bytes. The strings start as null and have to be set before
        // serialization, because the writer rejects null.
        Reserved = new byte[16];
    }

    /// <summary>
    /// Длина структуры.
    /// </summary>
    public ushort Length { get; set; }

    /// <summary>
    /// Зарезервировано.
    /// </summary>
    public byte[] Reserved { get; private init; }

    /// <summary>
    /// Идентификатор соединения (в рамках звонка).
    /// </summary>
    public long ConnectionId { get; set; }

    /// <summary>
    /// Статус соединения.
    /// </summary>
    public NetConnState State { get; set; }

    /// <summary>
    /// Звук выключен для абонента.
    /// </summary>
    public bool AudioOff { get; set; }

    /// <summary>
    /// Тип участника.
    /// </summary>
    public EnTelephonyParticipant Type { get; set; }

    /// <summary>
    /// Идентификатор модуля участника.
    /// </summary>
    public int ModuleId { get; set; }

    /// <summary>
    /// Идентификатор участника.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Идентификатор модуля перенаправленного участника.
    /// </summary>
    public int ModuleIdExt { get; set; }

    /// <summary>
    /// Идентификатор перенаправленного участника.
    /// </summary>
    public long IdExt { get; set; }

    /// <summary>
    /// Идентификатор группы приглашения.
    /// </summary>
    public int InviteGroup { get; set; }

    /// <summary>
    /// Имя участника.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Номер участника.
    /// </summary>
    public string Number { get; set; }

    /// <summary>
    /// Адрес участника.
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// Имя перенаправленного участника.
    /// </summary>
    public string NameExt { get; set; }

    /// <summary>
    /// Адрес перенаправленного участника.
    /// </summary>
    public string UrlExt { get; set; }
}
