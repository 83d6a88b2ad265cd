/*
 * Sizes and list accessor a caller passes to the coordinator to request a render.
 */
using GalteVan.Communicator.Pages;

namespace GalteVan.Communicator.Controls.Primitives.GaltevanCollection;

internal readonly record struct GaltevanCollectionRenderInput(int Height, int AdditionalViewCount, int HeaderHeight, int ItemHeight, IGroupListAccessor ListAccessor);
