using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;

namespace GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

/// <summary>
/// Presence update. The two counts are separate from UserIds and are not checked against its
/// length.
/// </summary>
public class NetUsersStatusUpdate : INetMessage
{
    /// <summary>
    /// Признак полноты текущего обновления.
    /// </summary>
    public bool IsFullUpdate { get; set; }

    /// <summary>
    /// Количество пользователей.
    /// </summary>
    public int UserCount { get; set; }

    /// <summary>
    /// Количество пользователей онлайн.
    /// </summary>
    public int OnlineUserCount { get; set; }

    /// <summary>
    /// Идентификаторы пользователей.
    /// </summary>
    public long[] UserIds { get; set; }

    /// <summary>
    /// UserIds stays null until it is assigned.
    /// </summary>
    public NetUsersStatusUpdate()
    {
    }
}
