/*
 * Editor subclass that adds no members and keeps the base behaviour.
 */
namespace GalteVan.Communicator.Controls.Primitives;

internal class GaltevanEditor : Editor
{
    public GaltevanEditor()
    {
    }
}
