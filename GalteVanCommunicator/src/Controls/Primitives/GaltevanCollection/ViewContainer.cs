/*
 * Pairs a header-or-item flag with an optional view and a pending binding context.
 */
using Microsoft.Maui;

namespace GalteVan.Communicator.Controls.Primitives.GaltevanCollection;

public class ViewContainer<TView> where TView : IView
{
  public bool IsHeader { get; init; }

  public TView? VisualElement { get; set; }

  public object? BindingContext { get; set; }
}
