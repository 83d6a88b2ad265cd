/*
 * Immutable render plan that pairs a request with its computed scroll, height and visible-range
 * values.
 */
namespace GalteVan.Communicator.Controls.Primitives.GaltevanCollection;

internal readonly record struct GaltevanCollectionRenderPlan(
	GaltevanCollectionRenderRequest Request,
	int TargetScrollY,
	int ContentHeight,
	int FirstVisibleIndex,
	int AdditionalAboveItemsCount,
	int TargetViewCount,
	int FirstItemOffset,
	bool ShouldCorrectScroll)
{
	/// <summary>
	/// Example: FirstVisibleIndex 10 minus 3 extra items above gives bound index 7.
	/// </summary>
	public int FirstBoundIndex => FirstVisibleIndex - AdditionalAboveItemsCount;
}
