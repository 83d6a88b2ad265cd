using System;
using System.Collections.Generic;
namespace GalteVan.Communicator.Controls.Chats;
class ChatJournalItemViewModelComparer : IComparer<ChatJournalItemViewModel>
{
    public int Compare(ChatJournalItemViewModel x, ChatJournalItemViewModel y)
    {
        // Same chat always compares equal, so sorted sets treat it as one entry.
        if (x.ChatId == y.ChatId)
        {
            return 0;
        }
        int result = y.SortDate.CompareTo(x.SortDate);
        if (result == 0)
        {
            // Ties on date fall back to ChatId, descending.
            return y.ChatId.CompareTo(x.ChatId);
        }
        return result;
    }
}
