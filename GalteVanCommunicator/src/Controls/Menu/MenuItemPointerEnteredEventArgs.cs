/*
 * Carries the hovered menu item together with its absolute position and bounds.
 */
namespace GalteVan.Communicator.Controls.Menu;

public class MenuItemPointerEnteredEventArgs
{
    public required MenuItemViewModel MenuItem { get; init; }
    
    public required Point ItemAbsolutePosition { get; init; }

    public required Rect ItemBounds { get; init; }
}
