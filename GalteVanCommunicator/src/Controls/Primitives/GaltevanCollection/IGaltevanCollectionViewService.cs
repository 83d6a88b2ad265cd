using Microsoft.Maui;

namespace GalteVan.Communicator.Controls.Primitives.GaltevanCollection;

/// <summary>
/// The realized row views of a GaltevanCollectionView and its scroll state, as the render coordinator drives them.
/// </summary>
public interface IGaltevanCollectionViewService<TView> where TView : IView
{
  IReadOnlyList<ViewContainer<TView>> Views { get; }

  event Action<int>? HeightChanged;

  event Action<int>? ScrolledTo;

  int GetScrolledTo();

  bool ScrollTo(int scrollTo);

  void SetBindingContext(ViewContainer<TView> viewContainer, object? bindingContext);

  void RemoveViewAt(int index);

  void InsertViewAt(int index, bool isHeader, object? bindingContext);

  void SetContentHeight(int height);

  void UpdatePositions(int firstItemOffset, int headerHeight, int itemHeight);
}
