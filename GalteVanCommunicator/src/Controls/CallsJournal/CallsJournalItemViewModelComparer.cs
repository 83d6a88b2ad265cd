/*
 * Orders journal row view models by descending Id, so a row with Id 9 sorts before one with Id 4.
 */
namespace GalteVan.Communicator.Controls.CallsJournal
{
    internal class CallsJournalItemViewModelComparer : IComparer<CallsJournalItemViewModel>
    {
        public int Compare(CallsJournalItemViewModel? x, CallsJournalItemViewModel? y)
        {
            return y!.Id.CompareTo(x!.Id);
        }
    }
}
