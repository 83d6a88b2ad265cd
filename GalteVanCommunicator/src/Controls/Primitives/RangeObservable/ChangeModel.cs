/*
 * Holds one pending contiguous run of insertions or removals, starting at StartIndex, during a
 * diff.
 */
namespace GalteVan.Communicator.Controls.Primitives.RangeObservable;

internal class ChangeModel<T>
{
  public ChangeModel()
  {
    Items = new List<T>();
  }

  public int StartIndex { get; set; }

  public List<T> Items { get; }

  public bool IsRemoving { get; set; }
}
