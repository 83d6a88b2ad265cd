/*
 * Immutable render input: version counters, scroll position, optional anchor index, viewport and
 * item sizes, and list accessor.
 */
using System;

namespace GalteVan.Communicator.Controls.Primitives.GaltevanCollection;

internal readonly record struct GaltevanCollectionRenderRequest(
	long Version,
	long Generation,
	int ScrollY,
	int? AnchoredFirstVisibleIndex,
	int Height,
	int AdditionalViewCount,
	int HeaderHeight,
	int ItemHeight,
	IGroupListAccessor ListAccessor);
