/*
 * Orders chat journal groups by descending Date, comparing y's Date against x's.
 */
using System;
using System.Collections.Generic;

namespace GalteVan.Communicator.Controls.Chats;

class ChatJournalGroupViewModelComparer : IComparer<ChatJournalGroupViewModel>
{
    public int Compare(ChatJournalGroupViewModel x, ChatJournalGroupViewModel y) => y.Date.CompareTo(x.Date);
}
