/*
 * Sorts day groups newest first by comparing y's date to x's, which reverses the natural date
 * order.
 */
using System.Collections.Generic;

namespace GalteVan.Communicator.Controls.CallsJournal;

class CallsJournalGroupViewModelComparer : IComparer<CallsJournalGroupViewModel>
{
    public int Compare(CallsJournalGroupViewModel x, CallsJournalGroupViewModel y)
    {
        return y.Date.CompareTo(x.Date);
    }
}
