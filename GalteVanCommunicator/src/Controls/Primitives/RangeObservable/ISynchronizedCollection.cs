namespace GalteVan.Communicator.Controls.Primitives.RangeObservable;

/// <summary>
/// A collection whose edits run under a lock on SynchronizationRoot; readers on other threads take the same lock.
/// </summary>
public interface ISynchronizedCollection
{
  object SynchronizationRoot { get; }
}
