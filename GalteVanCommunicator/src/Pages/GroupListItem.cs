/*
 * Pairs one entry of a grouped list with a flag telling whether that entry is a group header or an
 * ordinary item.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using GalteVan.Communicator.BusinessLogic;
using GalteVan.Communicator.BusinessLogic.Logging;

namespace GalteVan.Communicator.Pages;

public record GroupListItem(bool IsGroup, object Item);
