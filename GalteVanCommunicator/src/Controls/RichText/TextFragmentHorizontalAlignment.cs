namespace GalteVan.Communicator.Controls.RichText;

/// <summary>
/// Where a TextFragment sits on its line: Right pushes it to the right edge of the rich text view.
/// </summary>
public enum TextFragmentHorizontalAlignment
{
	Left,
	Right
}
