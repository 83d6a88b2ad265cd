/*
 * Holds a rich-text click's point, bounds and the inline fragment that was hit.
 */
using Microsoft.Maui.Graphics;

namespace GalteVan.Communicator.Controls.RichText;

public class ClickArgs
{
	public Point Point { get; init; }
	public Rect Bounds { get; init; }
	public IBaseInlineFragment InlineFragment { get; init; }
}
