namespace GalteVan.Communicator.Controls.Events;

/// <summary>
/// The icon at the right of a notification row.
/// </summary>
public enum RightIconType
{
    None,
    Timeout,
    Favorite
}
