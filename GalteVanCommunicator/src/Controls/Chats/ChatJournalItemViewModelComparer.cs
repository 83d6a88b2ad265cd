/*
 * Orders chat journal items by descending SortDate, with ties broken by descending ChatId, so
 * later entries come first.
 */
using System;
using System.Collections.Generic;
namespace GalteVan.Communicator.Controls.Chats;
class ChatJournalItemViewModelComparer : IComparer<ChatJournalItemViewModel>
{
    public int Compare(ChatJournalItemViewModel x, ChatJournalItemViewModel y)
    {
        // Same chat with the same sort date compares equal.
        if (x.ChatId == y.ChatId && x.SortDate.CompareTo(y.SortDate) == 0)
        {
            return 0;
        }
        int result = y.SortDate.CompareTo(x.SortDate);
        if (result == 0)
        {
            // Equal dates but different chats: the higher ChatId sorts first.
            return y.ChatId.CompareTo(x.ChatId);
        }
        return result;
    }
}
