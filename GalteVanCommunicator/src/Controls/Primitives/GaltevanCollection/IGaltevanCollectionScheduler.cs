namespace GalteVan.Communicator.Controls.Primitives.GaltevanCollection;

/// <summary>
/// Runs the collection's render work: layout calculations in the background, view changes on the UI thread.
/// </summary>
internal interface IGaltevanCollectionScheduler
{
	void ScheduleBackground(Action action);

	void ScheduleUi(Action action);
}
